namespace ZenviVel.Services;

public sealed record WindowsUpdateRelease(string Version, string DisplayName);

public sealed class WindowsUpdateService : IDisposable
{
    public static string MarketingVersion => throw new NotImplementedException();
    public static Version CurrentVersion => throw new NotImplementedException();
    public Task<WindowsUpdateRelease> CheckAsync(CancellationToken token) => throw new NotImplementedException();
    public Task<string> DownloadAsync(WindowsUpdateRelease release, IProgress<int> progress, CancellationToken token) => throw new NotImplementedException();
    public static Task StartInstallerAsync(string installer, WindowsUpdateRelease release, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
