namespace ZenviVel.Audio;

internal static class WindowsAudioEndpointName
{
    internal static void Write(string endpointId, string name) => throw new NotImplementedException();
}
