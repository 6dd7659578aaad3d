/*
 * Reads the Windows audio endpoints through NAudio and decides whether exactly one base VB-Audio
 * Virtual Cable playback and recording pair is active next to the physical microphones. Probe
 * lists every endpoint in every state and turns each one into an AudioEndpointInfo with Describe.
 * It then passes that list and the default communications capture id to Analyze. Analyze uses only
 * its arguments, so it can be driven with hand-built endpoint lists. It picks out the physical
 * microphones and pairs the cable render and capture endpoints by adapter. It returns an
 * AudioSetupProbe whose State and Message describe the outcome, and whose computed properties
 * check the route again against the same endpoint list.
 */
namespace ZenviVel.Audio;

using NAudio.CoreAudioApi;
public record AudioSetupProbe(bool VirtualDeviceAvailable, VirtualAudioRoute? VirtualRoute, IReadOnlyList<AudioDeviceInfo> Microphones, string State, string Message, IReadOnlyList<AudioEndpointInfo> Endpoints)
{
    public VirtualAudioRouteHealth? RouteHealth { get; init; }
    public bool VirtualRouteReady => VirtualRoute is not null && RouteHealth?.Ready == true;
    public bool BaseCableDetected => Endpoints.Any(AudioDeviceDiscovery.IsBaseCable);
    /// <summary>
    /// True only when the route's capture endpoint is still listed as a base cable, its current
    /// name matches the name stored in the route exactly, and that name is "ZenviVel" or "ZenviVel
    /// (adapter name)" ignoring case; for example "ZenviVel (VB-Audio Virtual Cable)" passes.
    /// </summary>
    public bool VirtualMicrophoneNamed => VirtualRoute is { } route &&
        Endpoints.FirstOrDefault(e => e.Id == route.CaptureId && AudioDeviceDiscovery.IsBaseCable(e)) is { } capture &&
        capture.Name == route.CaptureName &&
        (route.CaptureName == "ZenviVel" ||
         route.CaptureName.Equals($"ZenviVel ({capture.AdapterName})", StringComparison.OrdinalIgnoreCase));
}
internal static class AudioDeviceDiscovery
{
    private const string BaseAdapter = "VB-Audio Virtual Cable";
    private static readonly PropertyKey ContainerKey = new(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);
    /// <summary>
    /// Only the first argument is trimmed, so callers pass the device-reported value first and a
    /// literal second.
    /// </summary>
    private static bool Equal(string a, string b) => string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A missing value or a failed read gives an empty string, so one bad property never stops the
    /// whole endpoint from being described.
    /// </summary>
    private static string Property(MMDevice device, PropertyKey key) { try { return device.Properties[key]?.Value?.ToString()?.Trim() ?? ""; } catch { return ""; } }
    private static T? TryRead<T>(Func<T> read) where T : struct { try { return read(); } catch { return null; } }
    internal static AudioEndpointInfo Describe(MMDevice device)
    {
        var endpoint = new AudioEndpointInfo(device.ID, device.FriendlyName,
            device.DataFlow == DataFlow.Capture ? "capture" : "render", device.State.ToString(),
            Property(device, PropertyKeys.PKEY_Device_DeviceDesc),
            Property(device, PropertyKeys.PKEY_DeviceInterface_FriendlyName),
            Property(device, PropertyKeys.PKEY_Device_ControllerDeviceId),
            Property(device, ContainerKey));
        // Mute and volume are read only for active endpoints, and each read that throws leaves its
        // property null instead of failing Describe.
        return device.State != DeviceState.Active ? endpoint : endpoint with
        {
            Muted = TryRead(() => device.AudioEndpointVolume.Mute),
            VolumeScalar = TryRead(() => device.AudioEndpointVolume.MasterVolumeLevelScalar)
        };
    }
    /// <summary>
    /// The adapter name is matched by substring and the description by prefix, so any endpoint
    /// whose adapter name contains "Virtual Audio" is also kept out of the microphone list.
    /// </summary>
    internal static bool IsVirtual(AudioEndpointInfo endpoint) =>
        endpoint.AdapterName.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase) ||
        endpoint.AdapterName.Contains("Voicemeeter", StringComparison.OrdinalIgnoreCase) ||
        endpoint.AdapterName.Contains("Virtual Audio", StringComparison.OrdinalIgnoreCase) ||
        endpoint.DeviceDescription.StartsWith("CABLE ", StringComparison.OrdinalIgnoreCase) ||
        endpoint.DeviceDescription.StartsWith("CABLE-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Requires the adapter name to be exactly the base cable's. The render side must be described
    /// as "CABLE Input", and the capture side as "CABLE Output" or "ZenviVel".
    /// </summary>
    internal static bool IsBaseCable(AudioEndpointInfo endpoint) => Equal(endpoint.AdapterName, BaseAdapter) && (
        (endpoint.Direction == "render" && Equal(endpoint.DeviceDescription, "CABLE Input")) ||
        (endpoint.Direction == "capture" && (Equal(endpoint.DeviceDescription, "CABLE Output") || Equal(endpoint.DeviceDescription, "ZenviVel"))));

    private static bool Active(AudioEndpointInfo endpoint) => Equal(endpoint.State, DeviceState.Active.ToString());
    private static bool SameAdapter(AudioEndpointInfo render, AudioEndpointInfo capture)
    {
        // Controller ids decide when both sides have one. Otherwise the pair counts as the same
        // adapter unless both container ids parse as non-empty GUIDs that differ. For example,
        // both controller ids empty and the render container "" gives true.
        static bool ValidContainer(string value) => Guid.TryParse(value, out var id) && id != Guid.Empty;
        return render.ControllerId.Length != 0 && capture.ControllerId.Length != 0
            ? Equal(render.ControllerId, capture.ControllerId)
            : !ValidContainer(render.ContainerId) || !ValidContainer(capture.ContainerId) ||
              Guid.Parse(render.ContainerId) == Guid.Parse(capture.ContainerId);
    }
    internal static AudioSetupProbe Analyze(IReadOnlyList<AudioEndpointInfo> endpoints, string? defaultCaptureId = null)
    {
        // Active, non-virtual capture endpoints, sorted by name ignoring case and then by id, so
        // the order stays stable when names repeat.
        var microphones = endpoints
            .Where(e => e.Direction == "capture" && Active(e) && !IsVirtual(e))
            .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Id, StringComparer.Ordinal)
            .ToArray();
        // If the default id is null or not among the microphones (for example, it is a virtual
        // device), the first sorted microphone is marked default; an empty list marks none.
        var selectedDefault = microphones.FirstOrDefault(e => e.Id == defaultCaptureId)?.Id ?? microphones.FirstOrDefault()?.Id;
        var devices = microphones.Select(e => new AudioDeviceInfo(e.Id, e.Name, e.Id == selectedDefault)).ToArray();
        var cables = endpoints.Where(IsBaseCable).ToArray();
        var renders = cables.Where(e => e.Direction == "render" && Active(e)).ToArray();
        var captures = cables.Where(e => e.Direction == "capture" && Active(e)).ToArray();
        // Every active cable render is crossed with every active cable capture and kept if
        // SameAdapter holds. Two cables on distinct controllers give 2 pairs out of 4
        // combinations, and a route is built only from exactly one pair.
        var pairs = renders.SelectMany(render => captures, (render, capture) => new { render, capture })
            .Where(pair => SameAdapter(pair.render, pair.capture))
            .Select(pair => (pair.render, pair.capture)).ToArray();
        var route = pairs.Length == 1 ? new VirtualAudioRoute(pairs[0].render.Id, pairs[0].capture.Id, pairs[0].capture.Name) : null;
        string state; string message;
        var health = route is null ? null : VirtualAudioRouteHealth.Inspect(route, endpoints);
        if (route is not null)
        {
            // A healthy route with no physical microphone reports microphone-missing, while an
            // unhealthy route passes through its health state and message.
            state = health!.Ready ? (devices.Length == 0 ? "microphone-missing" : "ready") : health.State;
            message = !health.Ready ? health.Message
                : devices.Length == 0 ? "VB-CABLE is ready. Connect or enable a physical microphone in Windows Sound settings."
                : $"Audio devices are ready. Select {route.CaptureName} as the microphone in your call app.";
        }
        else if (pairs.Length > 1) { state = "virtual-device-ambiguous"; message = "More than one base VB-CABLE route is active. Disable the duplicate base cable in Windows Sound settings, then retry."; }
        else if (cables.Length > 0) { state = "virtual-device-incomplete"; message = "VB-CABLE is installed but its matching playback and recording devices are not both active. Restart Windows, then enable its playback and recording devices in Sound settings."; }
        else { state = "virtual-device-missing"; message = "The base VB-CABLE playback and recording devices are missing. Run ZenviVel Setup to install VB-CABLE, then restart Windows if requested."; }
        // VirtualDeviceAvailable is true whenever a route was found, even when its health is not
        // Ready; VirtualRouteReady also needs Ready.
        return new AudioSetupProbe(route is not null, route, devices, state, message, endpoints) { RouteHealth = health };
    }

    internal static AudioSetupProbe Probe()
    {
        // Returns before NAudio is touched on other platforms.
        if (!OperatingSystem.IsWindows()) return new(false, null, Array.Empty<AudioDeviceInfo>(),
            "unsupported-platform", "Windows audio diagnostics require Windows.", Array.Empty<AudioEndpointInfo>());
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            string? defaultId = null;
            // Having no default communications capture device is ignored, and Analyze then falls
            // back to the first microphone.
            try
            {
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                defaultId = defaultDevice.ID;
            }
            catch { }
            var endpoints = new List<AudioEndpointInfo>();
            // Disabled and unplugged endpoints are included so Analyze can tell an incomplete
            // cable install apart from a missing one.
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.All))
            {
                // Each device is disposed after it is described, and a device that throws is
                // skipped.
                using (device) { try { endpoints.Add(Describe(device)); } catch { } }
            }
            return Analyze(endpoints, defaultId);
        }
        catch (Exception ex)
        {
            // Any enumeration failure becomes audio-unavailable, with the exception message added
            // to the hint.
            return new(false, null, Array.Empty<AudioDeviceInfo>(), "audio-unavailable", "Windows audio devices could not be read. Check the Windows Audio service and retry. " + ex.Message, Array.Empty<AudioEndpointInfo>());
        }
    }
}
