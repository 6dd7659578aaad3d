namespace ZenviVel.Audio;

public record AudioConfiguration(string InputDeviceId, bool Enabled, bool TestMode, string PerformanceMode,
    bool CompatibilityMode, bool StudioVoice, string StudioVoiceProfile)
{
    /// <summary>The input device and compatibility mode choose the capture device and buffer latency; every other switch is read per hop.</summary>
    public bool ReusesStream(AudioConfiguration next) =>
        InputDeviceId == next.InputDeviceId && CompatibilityMode == next.CompatibilityMode;
}
