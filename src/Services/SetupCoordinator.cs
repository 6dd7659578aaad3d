/*
 * Runs the bundled Visual C++ runtime and VB-CABLE installers when probes show they are missing,
 * then builds a SetupResult from a virtual microphone naming check and a fresh runtime probe. Each
 * installer is held open while its signature and publisher are checked and while it runs, and its
 * exit code decides whether Windows must restart.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using ZenviVel.Audio;

namespace ZenviVel.Services;

public sealed record SetupResult(string Status, string Message, bool DriverAvailable, bool InstallationCompleted,
    int? InstallerExitCode, string CaptureName, bool NamingVerified)
{
    public bool RebootRequired => Status == "restart_required";
    /// <summary>
    /// 3010 is the Windows exit code for success with a restart required; other non-ready statuses
    /// exit with 1.
    /// </summary>
    public int HelperExitCode => Status switch { "ready" => 0, "restart_required" => 3010, _ => 1 };
}

public sealed record NativeRuntimeProbe(bool Available, string Message);

public enum BundledPublisher { MicrosoftDotNet, MicrosoftCpp, VbCable }

/// <summary>Installs the bundled prerequisites from the elevated setup helper and reports what Windows has afterwards.</summary>
internal static class SetupCoordinator
{
    private static bool Arm64 => RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
    private static string CableInstaller => Arm64 ? "VBCABLE_Setup_ARM64.exe" : "VBCABLE_Setup_x64.exe";
    private static SetupResult Unsupported =>
        new("unsupported-platform", "ZenviVel setup requires Windows.", false, false, null, "", false);

    internal static NativeRuntimeProbe ProbeNativeRuntime()
    {
        if (!OperatingSystem.IsWindows()) return new(false, "Noise cancellation requires Windows.");
        // All missing pieces are listed together: the three C++ runtime DLLs in the system
        // directory and ONNX Runtime as found by this assembly's native library search.
        var missing = new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" }
            .Where(name => !File.Exists(Path.Combine(Environment.SystemDirectory, name))).ToList();
        if (!NativeLibrary.TryLoad("onnxruntime", typeof(SetupCoordinator).Assembly, null, out _))
            missing.Add("ONNX Runtime (onnxruntime.dll)");
        return missing.Count == 0
            ? new(true, "Noise cancellation is ready.")
            : new(false, "Noise cancellation cannot start because " + string.Join(", ", missing) +
                " could not be loaded. Run ZenviVel Setup to install the Microsoft Visual C++ runtime.");
    }

    internal static Task<SetupResult> InstallPrerequisitesAsync(bool interactive) => InstallAsync(interactive, true);

    internal static Task<SetupResult> InstallDriverAsync(bool interactive) => InstallAsync(interactive, false);

    internal static async Task<SetupResult> OpenDriverRemovalAsync()
    {
        if (!OperatingSystem.IsWindows()) return Unsupported;
        // Starts the cable installer with no arguments; the C++ runtime is not probed afterwards.
        var code = await RunAsync(CableInstaller, BundledPublisher.VbCable, "");
        // 3010 and 1641 are the Windows exit codes for success with a restart required or already
        // started.
        return await ResultAsync(code, code is 3010 or 1641, false);
    }

    private static async Task<SetupResult> InstallAsync(bool interactive, bool runtime)
    {
        if (!OperatingSystem.IsWindows()) return Unsupported;
        int? code = null;
        var restart = false;
        // The runtime installer runs only for prerequisite setup and only when the probe fails;
        // the cable installer runs whenever the base cable is not detected, so code ends as the
        // last installer's exit code while restart collects both.
        if (runtime && !ProbeNativeRuntime().Available)
        {
            code = await RunAsync(Arm64 ? "VC_redist.arm64.exe" : "VC_redist.x64.exe", BundledPublisher.MicrosoftCpp,
                interactive ? "/install /passive /norestart" : "/install /quiet /norestart");
            restart = code is 3010 or 1641;
        }
        if (!AudioDeviceDiscovery.Probe().BaseCableDetected)
        {
            code = await RunAsync(CableInstaller, BundledPublisher.VbCable, interactive ? "-i" : "-i -h");
            restart |= code is 3010 or 1641;
        }
        return await ResultAsync(code, restart, runtime);
    }

    private static async Task<SetupResult> ResultAsync(int? code, bool restart, bool runtime)
    {
        var naming = await VirtualMicrophoneNaming.EnsureWindowsAsync();
        var native = runtime ? ProbeNativeRuntime() : new(true, "");
        // Restart wins; otherwise ready needs a verified name and a loadable runtime, e.g. a
        // verified name with a missing DLL gives needs_attention and the runtime's message.
        var status = restart ? "restart_required" : naming.Verified && native.Available ? "ready" : "needs_attention";
        var message = restart ? "Restart Windows to finish setup, then open ZenviVel again."
            : native.Available ? naming.Message : native.Message;
        return new(status, message, naming.DriverAvailable, status != "needs_attention", code, naming.CaptureName,
            naming.Verified);
    }

    private static async Task<int> RunAsync(string name, BundledPublisher publisher, string arguments)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Prerequisites", name);
        // The handle shares read only, so the installer cannot be rewritten or deleted between the
        // signature check and the start.
        using var hold = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (!SignedBy(path, publisher))
            throw new InvalidOperationException(name + " in Prerequisites is not signed by its publisher. Reinstall ZenviVel.");
        using var process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false })!;
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private static bool SignedBy(string path, BundledPublisher publisher)
    {
        var file = new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = path };
        var pointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, pointer, false);
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), Ui = 2, Choice = 1, File = pointer };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            // Ui 2 and Choice 1 ask WinVerifyTrust for no dialog and a single file described by
            // TrustFile; any nonzero result is untrusted.
            if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) return false;
        }
        finally
        {
            // DestroyStructure releases the marshalled Path string before the block itself is
            // freed.
            Marshal.DestroyStructure<TrustFile>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
#pragma warning disable SYSLIB0057
        using var certificate = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
        // Besides a valid signature, the signing certificate must match the publisher expected for
        // this installer.
        return PublisherIdentity.MatchesCertificate(certificate.GetRawCertData(), publisher);
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// TrustFile and TrustData mirror the Win32 WINTRUST_FILE_INFO and WINTRUST_DATA layouts; their
    /// Size fields carry the marshalled sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile
    {
        public int Size;
        public string Path;
        public IntPtr Handle, Subject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size;
        public IntPtr Policy, Sip;
        public int Ui, Revocation, Choice;
        public IntPtr File;
        public int StateAction;
        public IntPtr State, Url;
        public int ProviderFlags, Context;
        public IntPtr Settings;
    }
}
