/*
 * Writes a new device description for a Windows audio endpoint through the Core Audio property
 * store.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace ZenviVel.Audio;

/// <summary>Renames a capture endpoint through its device description; Windows allows this to administrators only.</summary>
internal static class WindowsAudioEndpointName
{
    internal static void Write(string endpointId, string name)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDevice(endpointId);
        // Opens the property store for writing; SetValue and Commit need this.
        device.GetPropertyInformation(StorageAccessMode.ReadWrite);
        // The name is copied to COM task memory as a wide string and freed after Commit, whether
        // or not the write succeeds.
        var value = new PropVariant { vt = (short)VarEnum.VT_LPWSTR, pointerValue = Marshal.StringToCoTaskMemUni(name) };
        try
        {
            device.Properties.SetValue(PropertyKeys.PKEY_Device_DeviceDesc, value);
            device.Properties.Commit();
        }
        finally { Marshal.FreeCoTaskMem(value.pointerValue); }
    }
}
