/*
 * Tests WindowsUpdateService against a local HttpListener that serves a JSON release feed at /feed
 * and a random 500,000-byte installer at any other path. Service sets the feed the server returns;
 * by default the feed points at this server and carries the installer's real SHA-256. The tests
 * cover feed parsing and rejection, a verified download with ordered progress, and that a checksum
 * failure or a cancellation leaves no staging directory in the temp folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenviVel.Services;

namespace ZenviVel.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private static readonly byte[] Setup = RandomNumberGenerator.GetBytes(500_000);
    private readonly HttpListener _listener = new();
    private readonly string _root;
    private string _feed = "";

    public UpdateServiceTests()
    {
        // Binds to port 0 so the OS picks a free port, then releases it so the HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_root);
        _listener.Start();
        // Runs unawaited for the whole lifetime of the fixture.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            // Exceptions after Dispose closes the listener end the loop; any other failure is
            // ignored so one bad request does not stop serving.
            try
            {
                var context = await _listener.GetContextAsync();
                byte[] body = context.Request.Url!.AbsolutePath == "/feed" ? Encoding.UTF8.GetBytes(_feed) : Setup;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (Exception) { }
        }
    }

    private WindowsUpdateService Service(string? sha = null, string? feed = null)
    {
        sha ??= Convert.ToHexString(SHA256.HashData(Setup));
        // The server reads _feed on each request, so it must be set before the service fetches the
        // feed.
        _feed = feed ?? $$"""{"version":"99.1.0","displayName":"99.1","installer":"{{_root}}setup","sha256":"{{sha}}"}""";
        return new(_root + "feed");
    }

    /// <summary>
    /// The tests compare staging directories before and after a download to show that a failed
    /// download removes its own.
    /// </summary>
    private static string[] Staged() => Directory.GetDirectories(Path.GetTempPath(), "ZenviVel-update-*");

    /// <summary>
    /// Calls the delegate directly rather than through a synchronization context as
    /// Progress&lt;T&gt; does, so reports are recorded in the order they are made.
    /// </summary>
    private sealed class Recorder(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }

    [Fact]
    public async Task CheckReadsNewerRelease()
    {
        using var service = Service();
        var release = await service.CheckAsync(CancellationToken.None);
        Assert.True(Version.Parse(release.Version) > WindowsUpdateService.CurrentVersion);
        Assert.Equal("99.1", release.DisplayName);
    }

    /// <summary>
    /// Cases: truncated JSON, an array, no sha256, a one-part version, a relative installer URL and
    /// a non-hex checksum.
    /// </summary>
    [Theory]
    [InlineData("{")]
    [InlineData("[]")]
    [InlineData("""{"version":"99.1.0","displayName":"99.1","installer":"http://127.0.0.1/setup"}""")]
    [InlineData("""{"version":"99","displayName":"99","installer":"http://127.0.0.1/setup","sha256":"00"}""")]
    [InlineData("""{"version":"99.1.0","displayName":"99.1","installer":"setup","sha256":"00"}""")]
    [InlineData("""{"version":"99.1.0","displayName":"99.1","installer":"http://127.0.0.1/setup","sha256":"zz"}""")]
    public async Task BadFeedIsInvalid(string feed)
    {
        using var service = Service(feed: feed);
        // Null if nothing throws, which then fails the type check.
        var error = await Record.ExceptionAsync(() => service.CheckAsync(CancellationToken.None));
        Assert.True(error is JsonException or FormatException or KeyNotFoundException or InvalidOperationException,
            error?.ToString());
    }

    [Fact]
    public async Task DownloadReportsProgressAndYieldsInstaller()
    {
        using var service = Service();
        var reports = new List<int>();
        string installer = await service.DownloadAsync(
            await service.CheckAsync(CancellationToken.None), new Recorder(reports.Add), CancellationToken.None);
        try
        {
            Assert.Equal(Setup, await File.ReadAllBytesAsync(installer));
            Assert.Equal(100, reports[^1]);
            // Progress must never decrease.
            Assert.Equal(reports.Order(), reports);
        }
        finally { Directory.Delete(Path.GetDirectoryName(installer)!, true); }
    }

    [Fact]
    public async Task ChecksumMismatchLeavesNoInstaller()
    {
        // A hex digest of valid length that does not match the payload's hash.
        using var service = Service(new string('0', 64));
        var before = Staged();
        var release = await service.CheckAsync(CancellationToken.None);
        await Assert.ThrowsAsync<CryptographicException>(
            () => service.DownloadAsync(release, new Recorder(_ => { }), CancellationToken.None));
        Assert.Equal(before, Staged());
    }

    [Fact]
    public async Task CancelledDownloadThrows()
    {
        using var service = Service();
        using var cancel = new CancellationTokenSource();
        var before = Staged();
        var release = await service.CheckAsync(CancellationToken.None);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => service.DownloadAsync(release, new Recorder(_ => cancel.Cancel()), cancel.Token));
        Assert.Equal(before, Staged());
    }

    public void Dispose() => _listener.Close();
}
