namespace ZenviVel.Audio;

internal static class WindowsMicrophoneCompatibility
{
    internal static MicrophoneCompatibilitySnapshot Probe(AudioSetupProbe probe) => throw new NotImplementedException();
}
