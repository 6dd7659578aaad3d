/*
 * Opens settings pages and web links through the Windows shell, and adds or removes a per-user Run
 * registry value that starts this executable in the background at login. Driver install and
 * removal relaunch the same executable elevated, passing a flag that selects the action.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ZenviVel.Services;

public static class AppServices
{
    private static void Open(string target) => Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void SetLaunchAtLogin(bool enabled)
    {
        // CreateSubKey opens the key, creating it if absent, with write access; the using block
        // closes it.
        using var key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
        // Quoting the path keeps paths with spaces as one argument; disabling passes false so a
        // missing value raises no error.
        if (enabled) key.SetValue("ZenviVel", $"\"{Environment.ProcessPath}\" --background");
        else key.DeleteValue("ZenviVel", false);
    }
    public static void OpenMicrophoneSettings() => Open("ms-settings:privacy-microphone");

    public static void OpenDriverInstaller() => RunDriverSetup(false);

    public static void OpenDriverUninstaller() => RunDriverSetup(true);

    private static void RunDriverSetup(bool remove)
    {
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("ZenviVel executable path is unavailable.");
        // The runas verb with shell execute requests elevation; the process is not awaited.
        _ = Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            Arguments = remove ? "--remove-driver" : "--manage-driver",
            WorkingDirectory = AppContext.BaseDirectory
        });
    }
    public static void OpenVirtualCableSupport() => Open("https://vb-audio.com/Cable/");
    public static void OpenHelp() => Open("https://support.example/contact/#windows");
    public static void Purchase() => Open(LicenseConfiguration.Bundled.PurchaseUrl);
    public static void OpenFeedback() => Open("https://support.example/contact/");
}
