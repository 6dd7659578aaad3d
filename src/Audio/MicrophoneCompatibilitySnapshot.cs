namespace ZenviVel.Audio;

/// <summary>Immutable observation of the selected microphone endpoint and its form factor.</summary>
public sealed record MicrophoneCompatibilitySnapshot(
    string State,
    bool EndpointAvailable,
    uint? FormFactor,
    string FormFactorLabel,
    string Message)
{
    /// <summary>
    /// Counts as a microphone only when the endpoint is available and the form factor is exactly 4;
    /// null never matches.
    /// </summary>
    public bool ReportsMicrophone => EndpointAvailable && FormFactor == 4;
    public bool CanChange => false; // ZenviVel never changes a global Windows communications effect.
}
