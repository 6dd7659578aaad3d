/*
 * Chooses which microphone id to open and what a picker shows, using the microphone list of a
 * setup probe and a saved preference. An empty preferred id means following the system default,
 * and ResolveInputId, DisplayDevices and AvailabilityError all rely on that. AvailabilityError
 * combines the resolved input with the probe's state into one message, which is empty when nothing
 * blocks.
 */
namespace ZenviVel.Audio;

internal static class AudioInputSelectionPolicy
{
    public static AudioDeviceInfo? Selection(string preferredId,
        IEnumerable<AudioDeviceInfo> devices) =>
        devices.FirstOrDefault(device => device.Id == preferredId);
    public static string ResolveInputId(string preferredId,
        IEnumerable<AudioDeviceInfo> devices)
    {
        var candidates = devices.Where(device => device.IsAvailable);
        // A saved preference never falls back: if that id is absent or unavailable, the result is
        // empty rather than another device.
        if (preferredId.Length > 0)
        {
            return Selection(preferredId, candidates)?.Id ?? "";
        }
        // Without a preference, the available default with a non-empty id is picked first, then
        // the first available device with an id, else "".
        return candidates.FirstOrDefault(device => device.IsDefault &&
                   device.Id.Length > 0)?.Id ??
               candidates.FirstOrDefault(device => device.Id.Length > 0)?.Id ?? "";
    }
    public static AudioDeviceInfo[] DisplayDevices(string preferredId,
        string savedName,
        IReadOnlyList<AudioDeviceInfo> physicalDevices,
        string systemDefaultName,
        string unnamedSelection)
    {
        // The empty-id entry stands for the system default and comes first. A saved device missing
        // from the list is appended as unavailable, labeled unnamedSelection when savedName is
        // blank.
        IEnumerable<AudioDeviceInfo> devices = physicalDevices.Prepend(new("", systemDefaultName));
        if (preferredId.Length > 0 && Selection(preferredId, physicalDevices) is null)
        {
            devices = devices.Append(new(preferredId,
                string.IsNullOrWhiteSpace(savedName) ? unnamedSelection : savedName) { IsAvailable = false });
        }
        return devices.ToArray();
    }
    public static string AvailabilityError(string preferredId, AudioSetupProbe? probe)
    {
        if (probe is null) return "";
        // Probe-level failures come first. Other states, such as virtual-device-missing, fall
        // through to the microphone checks and then the virtual device check.
        if (probe.State is "unsupported-platform" or "audio-unavailable" or
            "virtual-device-ambiguous" or "virtual-device-incomplete")
        {
            return probe.Message;
        }
        if (preferredId.Length > 0 &&
            ResolveInputId(preferredId, probe.Microphones).Length == 0)
        {
            return "Microphone disconnected.";
        }
        if (!probe.Microphones.Any(device => device.IsAvailable && device.Id.Length > 0))
        {
            return "Connect a microphone.";
        }
        if (!probe.VirtualDeviceAvailable)
        {
            return "Virtual microphone unavailable. Open Settings.";
        }
        return "";
    }
}
