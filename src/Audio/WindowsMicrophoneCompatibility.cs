/*
 * Reports the Windows form factor of the microphone chosen in saved settings as a state, a flag,
 * the numeric value, its label and a message; the flag is false on another platform, with no
 * microphone, or when reading fails.
 */
using NAudio.CoreAudioApi;
using ZenviVel.Services;

namespace ZenviVel.Audio;

/// <summary>Reads the form factor Windows reports for the selected microphone; ZenviVel never changes Windows effects.</summary>
internal static class WindowsMicrophoneCompatibility
{
    private static readonly string[] Labels = ["Remote network device", "Speakers", "Line level", "Headphones", "Microphone",
        "Headset", "Handset", "Digital passthrough", "S/PDIF", "Digital display audio", "Unknown"];

    internal static MicrophoneCompatibilitySnapshot Probe(AudioSetupProbe probe)
    {
        if (!OperatingSystem.IsWindows())
            return new("unsupported-platform", false, null, "", "Windows audio diagnostics require Windows.");
        // The saved input id is resolved against the probed microphones; an empty result means no
        // usable microphone.
        var id = AudioInputSelectionPolicy.ResolveInputId(SettingsStore.Load().InputDeviceId, probe.Microphones);
        if (id.Length == 0)
            return new("microphone-missing", false, null, "", "No available physical microphone is selected.");
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(id);
            if (device.Properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor].Value is not uint formFactor)
                return new("unreadable", true, null, "", $"Windows reports no form factor for {device.FriendlyName}.");
            // The form factor indexes Labels directly, values above 10 fall back to Unknown, and 4
            // is the microphone form factor.
            var label = Labels[Math.Min(formFactor, 10)];
            return new(formFactor == 4 ? "microphone" : "other-form-factor", true, formFactor, label,
                $"Windows reports {device.FriendlyName} as {label}. ZenviVel only reads this and never changes Windows audio effects.");
        }
        catch (Exception error)
        {
            // Any failure opening the device or reading its properties becomes an unreadable
            // result carrying the error text.
            return new("unreadable", false, null, "", "The microphone's form factor could not be read. " + error.Message);
        }
    }
}
