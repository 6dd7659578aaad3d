/*
 * Fetches a JSON update feed, downloads the installer it names into a new temporary folder while
 * reporting percent progress, checks the file's SHA-256 against the feed's digest, and launches it
 * elevated. Callers run CheckAsync, pass its release to DownloadAsync, then pass the returned path
 * and the same release to StartInstallerAsync. The digest is checked again just before launch, so
 * a file changed on disk after download is not started. One HttpClient serves both requests and is
 * released by Dispose.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenviVel.Services;

/// <summary>A release offered by the update feed, with the installer address and its SHA-256.</summary>
public sealed record WindowsUpdateRelease(string Version, string DisplayName, Uri Installer, byte[] Sha256);

/// <summary>Reads the update feed, downloads a verified installer and starts it elevated.</summary>
public sealed class WindowsUpdateService(string feed = "https://updates.example/windows/feed.json") : IDisposable
{
    private readonly HttpClient _http = new();

    /// <summary>
    /// Keeps only the text before the first '+', so "1.4.0+abc123" becomes "1.4.0".
    /// </summary>
    public static string MarketingVersion => typeof(WindowsUpdateService).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    public static Version CurrentVersion => typeof(WindowsUpdateService).Assembly.GetName().Version!;

    public async Task<WindowsUpdateRelease> CheckAsync(CancellationToken token)
    {
        using var document = JsonDocument.Parse(await _http.GetStringAsync(feed, token));
        JsonElement root = document.RootElement;
        // A missing property throws from GetProperty, and a non-string value throws from
        // GetString. Null or empty text throws FormatException.
        string Text(string name) => root.GetProperty(name).GetString() is { Length: > 0 } text
            ? text : throw new FormatException("The update feed has no " + name + ".");
        string version = Text("version");
        // The version is only checked here: "2.1.0" passes and "2.1-beta" fails, while the record
        // keeps the original string.
        if (!System.Version.TryParse(version, out _))
            throw new FormatException("The update feed has an invalid version.");
        // FromHexString rejects odd-length or non-hex text. A digest of the wrong length is
        // accepted here but can never match in VerifyAsync.
        return new(version, Text("displayName"), new Uri(Text("installer")), Convert.FromHexString(Text("sha256")));
    }

    public async Task<string> DownloadAsync(WindowsUpdateRelease release, IProgress<int> progress, CancellationToken token)
    {
        // Each download gets its own unique folder. It is removed only on failure, so the
        // installer stays on disk after success.
        string folder = Directory.CreateTempSubdirectory("ZenviVel-update-").FullName;
        string installer = Path.Combine(folder, "ZenviVelSetup.exe");
        try
        {
            using var response = await _http.GetAsync(release.Installer, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // Without a Content-Length, length stays 0, so the only progress report is the final
            // 100.
            long length = response.Content.Headers.ContentLength ?? 0, total = 0;
            int percent = 0, read;
            var buffer = new byte[81920];
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var target = File.Create(installer))
            {
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    total += read;
                    // Reports only when the whole percent changes. With length 200000, the first
                    // 81920-byte read gives 81920*100/200000 = 40.
                    if (length > 0 && total * 100 / length != percent)
                        progress.Report(percent = (int)(total * 100 / length));
                }
            }
            // The hash is computed by reading the file back after the write stream has closed.
            await using (var file = File.OpenRead(installer)) await VerifyAsync(file, release, token);
            if (percent != 100) progress.Report(100);
            return installer;
        }
        catch
        {
            // Cancellation, HTTP errors and a checksum mismatch all land here and delete the
            // partial download.
            Directory.Delete(folder, true);
            throw;
        }
    }

    public static async Task StartInstallerAsync(string installer, WindowsUpdateRelease release, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Updates can only be installed on Windows.");
        await using var file = File.OpenRead(installer);
        await VerifyAsync(file, release, token);
        using var process = Process.Start(new ProcessStartInfo(installer)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(installer)
        }) ?? throw new IOException("The update setup could not be started.");
        // Waits at most three seconds. A setup still running by then counts as started, and only
        // an early nonzero exit throws.
        if (await Task.Run(() => process.WaitForExit(TimeSpan.FromSeconds(3))) && process.ExitCode != 0)
            throw new IOException("The update setup exited unexpectedly (" + process.ExitCode + ").");
    }

    private static async Task VerifyAsync(Stream installer, WindowsUpdateRelease release, CancellationToken token)
    {
        if (!(await SHA256.HashDataAsync(installer, token)).AsSpan().SequenceEqual(release.Sha256))
            throw new CryptographicException("The downloaded update does not match its checksum.");
    }

    public void Dispose() => _http.Dispose();
}
