/*
 * Reads battery saver through GetSystemPowerStatus and caches the answer for five seconds.
 */
using System.Runtime.InteropServices;

namespace ZenviVel.Audio;

/// <summary>Reports whether Windows battery saver is on, reading it at most every few seconds.</summary>
internal sealed class WindowsPowerStatus
{
    long nextRead;
    bool saver;

    public bool BatterySaverEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            var now = Environment.TickCount64;
            if (now >= nextRead)
            {
                // nextRead starts at zero, so the first call always queries; calls within 5,000 ms
                // of Environment.TickCount64 reuse the cached value.
                nextRead = now + 5000;
                // A failed call reads as battery saver off.
                saver = GetSystemPowerStatus(out var status) && status.SystemStatusFlag == 1;
            }
            return saver;
        }
    }

    /// <summary>
    /// Field order and sizes mirror the Win32 SYSTEM_POWER_STATUS structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SystemPowerStatus
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    static extern bool GetSystemPowerStatus(out SystemPowerStatus status);
}
