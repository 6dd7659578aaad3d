/*
 * Renames the paired virtual recording endpoint and then confirms the rename by probing again.
 * EnsureAsync takes the probe and writer as delegates. EnsureWindowsAsync supplies the real probe
 * and WriteEndpointName, and returns an unsupported-platform result on other systems. Before any
 * write, the route is checked against a fresh analysis, and a microphone already named returns
 * ready without writing. After the write, up to five probes spaced 150 ms apart look for the new
 * name on the same endpoint pair.
 */
using NAudio.CoreAudioApi;

namespace ZenviVel.Audio;

/// <summary>
/// ErrorCode carries the HResult of a failed write.
/// </summary>
internal sealed record VirtualMicrophoneNamingResult(string Status, string Message, bool DriverAvailable,
    string CaptureName, bool Verified, int? ErrorCode = null);

internal static class VirtualMicrophoneNaming
{
    internal const string CaptureName = "ZenviVel";
    internal static Task<VirtualMicrophoneNamingResult> EnsureWindowsAsync(CancellationToken token = default)
        => OperatingSystem.IsWindows()
            ? EnsureAsync(AudioDeviceDiscovery.Probe, WriteEndpointName, token)
            : Task.FromResult(new VirtualMicrophoneNamingResult("unsupported-platform",
                "Virtual microphone naming requires Windows.", false, "", false));

    internal static async Task<VirtualMicrophoneNamingResult> EnsureAsync(
        Func<AudioSetupProbe> probe,
        Action<string, string> write,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var observed = probe();
        var route = observed.VirtualRoute;
        if (route is null)
            return new VirtualMicrophoneNamingResult("needs_attention", observed.Message,
                false, "", false);
        // Re-analysing the same endpoint list must give the same pair; on a mismatch nothing is
        // written.
        var fresh = AudioDeviceDiscovery.Analyze(observed.Endpoints).VirtualRoute;
        if (fresh?.CaptureId != route.CaptureId || fresh.RenderId != route.RenderId)
            return new VirtualMicrophoneNamingResult("needs_attention",
                "The unique base VB-CABLE endpoint pair could not be verified. No device was renamed.",
                false, route.CaptureName, false);
        if (observed.VirtualMicrophoneNamed)
            return Ready(route.CaptureName);
        Exception? failure = null;
        // A write failure is kept rather than thrown, so the probes below still report what
        // Windows shows, and its message and HResult go into the result.
        try { write(route.CaptureId, CaptureName); }
        catch (Exception exception) { failure = exception; }
        // There are at most five probes, and the 150 ms delay runs only between them, so an
        // unconfirmed rename costs about 600 ms of waiting. The loop stops early after a write
        // failure, since one probe shows whether the name took anyway, or once the capture id
        // changes.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            token.ThrowIfCancellationRequested();
            observed = probe();
            var refreshed = observed.VirtualRoute;
            if (refreshed is not null &&
                refreshed.CaptureId == route.CaptureId &&
                refreshed.RenderId == route.RenderId &&
                observed.VirtualMicrophoneNamed)
                return Ready(refreshed.CaptureName);
            if (failure is not null) break;
            if (observed.VirtualRoute?.CaptureId != route.CaptureId) break;
            if (attempt < 4) await Task.Delay(150, token);
        }
        // An empty name means the route is gone, which selects the "no longer available" text.
        var observedName = observed.VirtualRoute?.CaptureName ?? "";
        var cause = failure is null
            ? "Windows did not confirm the new endpoint name." : failure.Message;
        var currentName = observedName.Length == 0
            ? "The paired recording endpoint is no longer available."
            : "Windows currently reports " + observedName + ". Use that input name in your calling app. " +
              "You can rename it in Windows Sound settings.";
        // DriverAvailable here reflects the last probe rather than the write outcome.
        return new VirtualMicrophoneNamingResult("needs_attention",
            "ZenviVel could not verify its requested microphone name. " +
            currentName + " " + cause,
            observed.VirtualDeviceAvailable, observedName, false, failure?.HResult);
    }

    private static VirtualMicrophoneNamingResult Ready(string name) => new("ready",
        $"Windows reports the recording endpoint as {name}. " +
        $"Reopen calling apps to refresh cached microphone lists, then select {name}.",
        true, name, true);

    private static void WriteEndpointName(string endpointId, string name)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Endpoint naming requires Windows.");
        var observed = AudioDeviceDiscovery.Probe();
        // The code probes again just before writing, so the id must still be the current route's
        // capture side and a base cable endpoint.
        if (observed.VirtualRoute?.CaptureId != endpointId || !observed.Endpoints.Any(endpoint =>
            endpoint.Id == endpointId && endpoint.Direction == "capture" &&
            AudioDeviceDiscovery.IsBaseCable(endpoint)))
            throw new InvalidOperationException("The verified base VB-CABLE route changed before naming. Retry setup.");
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(endpointId);
        // The live device is also checked for capture flow, Active state and base-cable identity,
        // because it is opened separately from the probe.
        if (device.DataFlow != DataFlow.Capture ||
            device.State != DeviceState.Active ||
            !AudioDeviceDiscovery.IsBaseCable(AudioDeviceDiscovery.Describe(device)))
            throw new InvalidOperationException("The recording endpoint changed before naming.");
        WindowsAudioEndpointName.Write(endpointId, name);
    }
}
