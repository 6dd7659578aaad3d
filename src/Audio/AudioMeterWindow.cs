/*
 * Helpers for the live audio meter. AudioMeterWindow sums squared samples from paired input and
 * output buffers and returns their RMS on each read. AudioMeterPolicy decides when metering runs,
 * and AudioRouteRecovery remembers the last route it tried to configure.
 */
namespace ZenviVel.Audio;

internal sealed class AudioMeterWindow
{
    private double inputEnergy, outputEnergy;
    private int samples;
    public void Add(ReadOnlySpan<float> input, ReadOnlySpan<float> output)
    {
        if (input.Length != output.Length) throw new ArgumentException("Meter buffers must have the same length.");
        for (int i = 0; i < input.Length; i++)
        {
            // Non-finite samples count as silence and values are clamped to [-1, 1], which keeps
            // the RMS at or below 1.
            double inputSample = float.IsFinite(input[i]) ? Math.Clamp(input[i], -1f, 1f) : 0d;
            double outputSample = float.IsFinite(output[i]) ? Math.Clamp(output[i], -1f, 1f) : 0d;
            inputEnergy += inputSample * inputSample;
            outputEnergy += outputSample * outputSample;
        }
        samples += input.Length;
    }
    public (double Input, double Output) ReadAndReset()
    {
        // RMS since the last reset; samples 0.5 and -0.5 give sqrt(0.5 / 2) = 0.5. With no
        // samples, both values are 0.
        var values = samples == 0 ? (0d, 0d) : (Math.Sqrt(inputEnergy / samples), Math.Sqrt(outputEnergy / samples));
        inputEnergy = outputEnergy = 0;
        samples = 0;
        return values;
    }
}
internal static class AudioMeterPolicy
{
    public static bool IsActive(bool entitled, bool voiceProcessing,
        bool testMode, bool streamReady)
    {
        return entitled && (voiceProcessing || testMode) && streamReady;
    }
}
internal sealed class AudioRouteRecovery
{
    private VirtualAudioRoute? attempted;
    /// <summary>
    /// Compares ids only. Null against null is no change, while a different route or a route
    /// turning null counts as one.
    /// </summary>
    public bool RouteChanged(VirtualAudioRoute? observed) =>
        attempted?.RenderId != observed?.RenderId ||
        attempted?.CaptureId != observed?.CaptureId;
    public Task AttemptAsync(VirtualAudioRoute route, Func<Task> configure)
    {
        // Stored before configure runs, so a configure that fails still counts as attempted until
        // Reset.
        attempted = route;
        return configure();
    }
    public void Reset()
    {
        attempted = null;
    }
}
