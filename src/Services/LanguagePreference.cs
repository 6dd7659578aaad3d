namespace ZenviVel.Services;

internal static class LanguagePreference
{
    internal static string Resolve(string setting) => throw new NotImplementedException();
    internal static bool FollowsSystem(string setting) => throw new NotImplementedException();
}
