/*
 * Checks the virtual cable's two endpoints against the listed Windows endpoints and reports the
 * first problem found, in the order not active, muted, zero volume.
 */
namespace ZenviVel.Audio;

/// <summary>Whether the virtual cable's playback and recording endpoints can carry audio.</summary>
public sealed record VirtualAudioRouteHealth(bool Ready, string State, string Message)
{
    public static VirtualAudioRouteHealth Inspect(VirtualAudioRoute route, IReadOnlyList<AudioEndpointInfo> endpoints)
    {
        // An endpoint missing from the list has a null state and so counts as not active.
        var pair = new[] { (Id: route.RenderId, Role: "playback"), (Id: route.CaptureId, Role: "recording") }
            .Select(side => (Endpoint: endpoints.FirstOrDefault(e => e.Id == side.Id), side.Role)).ToArray();
        if (pair.Any(side => side.Endpoint?.State != "Active"))
            return new(false, "route-blocked", "The VB-CABLE playback and recording devices are not both active. Enable them in Windows Sound settings, then retry.");
        // Names each blocked side joined by "and", or returns an empty string when neither is;
        // both endpoints are non-null here because they passed the active check.
        string Blocked(Func<AudioEndpointInfo, bool> blocked) => string.Join(" and ",
            pair.Where(side => blocked(side.Endpoint!)).Select(side => $"{side.Endpoint!.Name} ({side.Role})"));
        // A Muted value that is not true does not block.
        var muted = Blocked(e => e.Muted == true);
        if (muted.Length > 0)
            return new(false, "route-blocked", $"Windows has muted {muted}. Unmute VB-CABLE in Windows Sound settings, then retry.");
        var silent = Blocked(e => e.VolumeScalar <= 0f);
        return silent.Length > 0
            ? new(false, "route-blocked", $"Windows has set {silent} to zero volume. Raise the VB-CABLE volume in Windows Sound settings, then retry.")
            : new(true, "ready", "The VB-CABLE route is ready.");
    }

    /// <summary>
    /// A route that no longer matches the observed one is reported as changed before its endpoints
    /// are inspected.
    /// </summary>
    public static VirtualAudioRouteHealth ForRunningRoute(VirtualAudioRoute route, AudioSetupProbe observed) =>
        SameEndpoints(route, observed.VirtualRoute)
            ? Inspect(route, observed.Endpoints)
            : new(false, "route-changed", "The VB-CABLE playback and recording devices changed. Retry to use the current virtual cable.");

    /// <summary>
    /// Routes are never the same when either is null.
    /// </summary>
    public static bool SameEndpoints(VirtualAudioRoute? a, VirtualAudioRoute? b) =>
        a is not null && b is not null && a.RenderId == b.RenderId && a.CaptureId == b.CaptureId;
}
