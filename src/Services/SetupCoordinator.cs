namespace ZenviVel.Services;

public sealed record SetupResult(string Status, string Message, bool DriverAvailable, bool InstallationCompleted,
    int? InstallerExitCode, string CaptureName, bool NamingVerified)
{
    public bool RebootRequired => Status == "restart_required";
    public int HelperExitCode => Status switch { "ready" => 0, "restart_required" => 3010, _ => 1 };
}

public sealed record NativeRuntimeProbe(bool Available, string Message);

public enum BundledPublisher { MicrosoftDotNet, MicrosoftCpp, VbCable }

internal static class SetupCoordinator
{
    internal static NativeRuntimeProbe ProbeNativeRuntime() => throw new NotImplementedException();
    internal static Task<SetupResult> InstallPrerequisitesAsync(bool interactive) => throw new NotImplementedException();
    internal static Task<SetupResult> InstallDriverAsync(bool interactive) => throw new NotImplementedException();
    internal static Task<SetupResult> OpenDriverRemovalAsync() => throw new NotImplementedException();
}
