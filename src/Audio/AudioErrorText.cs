namespace ZenviVel.Audio;

internal static class AudioErrorText
{
    internal static string Display(string message, string language, bool monitor) => throw new NotImplementedException();
}
