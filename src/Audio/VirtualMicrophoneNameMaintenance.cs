/*
 * Limits how often a repair of the virtual microphone's name is tried. Each call rebuilds the
 * route from the observed endpoints and gives up unless it matches the observed route. A new
 * render/capture pair, or a microphone already named, resets the backoff. Otherwise attempts are
 * spaced by a delay that starts at 15 seconds and doubles up to 300, and only one call runs at a
 * time.
 */
namespace ZenviVel.Audio;

internal sealed class VirtualMicrophoneNameMaintenance(Func<long>? clock = null)
{
    /// <summary>
    /// Times are in milliseconds, matching the * 1000L scaling below.
    /// </summary>
    private readonly Func<long> clock = clock ?? (() => Environment.TickCount64);
    private string? routeId;
    private long nextAttempt;
    private int busy;
    private int delaySeconds = 15;
    internal async Task<VirtualMicrophoneNamingResult?> TryRepairAsync(
        AudioSetupProbe observed,
        Func<CancellationToken, Task<VirtualMicrophoneNamingResult>> repair,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // A concurrent call returns null instead of waiting; busy is cleared in finally even if
        // repair throws.
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return null;
        try
        {
            var route = AudioDeviceDiscovery.Analyze(observed.Endpoints).VirtualRoute;
            if (route is null ||
                route.CaptureId != observed.VirtualRoute?.CaptureId ||
                route.RenderId != observed.VirtualRoute?.RenderId) return null;
            var current = route.RenderId + "\n" + route.CaptureId;
            if (routeId != current)
            {
                routeId = current;
                nextAttempt = long.MinValue;
                delaySeconds = 15;
            }
            if (observed.VirtualMicrophoneNamed)
            {
                nextAttempt = long.MinValue;
                delaySeconds = 15;
                return null;
            }
            var now = clock();
            if (now < nextAttempt) return null;
            // Example: an attempt at now=1000 schedules the next at 16000 and raises the delay to
            // 30; the delays then run 30, 60, 120, 240, then stay at 300.
            nextAttempt = now + delaySeconds * 1000L;
            delaySeconds = Math.Min(300, delaySeconds * 2);
            var result = await repair(token);
            // This one error code pushes nextAttempt to long.MaxValue, so no retry happens until
            // the route changes or the name is seen as correct.
            if (result.ErrorCode == -2147024891)
                nextAttempt = long.MaxValue;
            return result;
        }
        finally { Volatile.Write(ref busy, 0); }
    }
}
