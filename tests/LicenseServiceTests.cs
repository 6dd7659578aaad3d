/*
 * Drives the trial and activation logic of LicenseService against a temporary folder, a clock
 * fixed by each test and a loopback HTTP endpoint. StartAsync builds and initialises a service as
 * a fresh app start would. Several services over the same folder therefore act as restarts that
 * read what earlier ones saved. Seed writes the state files directly, and Serve answers exactly
 * one request with a chosen status and body while capturing what the service sent.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZenviVel.Services;

namespace ZenviVel.Tests;

public sealed class LicenseServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Fixed trial start time; tests move the clock by offsets from it.
    /// </summary>
    private readonly DateTimeOffset start = new(2025, 3, 1, 0, 0, 0, TimeSpan.Zero);
    private string Primary => Path.Combine(folder, "license.json");
    private string Journal => Path.Combine(folder, "license.journal.json");

    public void Dispose() => Directory.Delete(folder, true);

    private async Task<LicenseService> StartAsync(DateTimeOffset now, string endpoint = "http://127.0.0.1:9/")
    {
        // Uses the bundled license configuration with only the endpoint replaced, and a clock that
        // always returns the given time.
        var service = new LicenseService(LicenseConfiguration.Bundled with { Endpoint = endpoint }, folder, () => now);
        await service.InitializeAsync(CancellationToken.None);
        return service;
    }

    private void Seed(LicenseState state, string primary = "")
    {
        File.WriteAllText(Journal, JsonSerializer.Serialize(state));
        // An empty primary argument writes the same state to both files. Any other text replaces
        // the primary, for example with a corrupt document.
        File.WriteAllText(Primary, primary.Length > 0 ? primary : JsonSerializer.Serialize(state));
    }

    private static string ClosedEndpoint()
    {
        // Binding port 0 lets the system pick a free port, which is released at once, so the
        // endpoint normally has no listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// Listens on a fresh port and answers the first request with the given status and body. It
    /// then stops listening and returns the request body it received.
    /// </summary>
    private static (string Endpoint, Task<string> Request) Serve(int status, string body)
    {
        var endpoint = ClosedEndpoint();
        var listener = new HttpListener();
        listener.Prefixes.Add(endpoint);
        listener.Start();
        var request = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var received = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
            listener.Stop();
            return received;
        });
        return (endpoint, request);
    }

    [Fact]
    public async Task FirstStartRunsTrialThatEndsAfterItsLength()
    {
        using (var first = await StartAsync(start))
        {
            Assert.True(first.CanProcess);
            Assert.False(first.IsActivated);
            // A fresh folder starts a 14-day trial.
            Assert.Equal("Trial: 14 days left", first.Badge);
        }
        using var later = await StartAsync(start.AddDays(13.5));
        // With half a day left, the badge still reads one day.
        Assert.Equal("Trial: 1 day left", later.Badge);
        using var ended = await StartAsync(start.AddDays(14));
        Assert.False(ended.CanProcess);
        Assert.Equal("Trial ended", ended.Badge);
    }

    [Fact]
    public async Task ClockSetBackBeforeTrialStartEndsTrial()
    {
        (await StartAsync(start)).Dispose();
        // Setting the clock one hour before the saved trial start stops processing, and moving it
        // forward to day 1 afterwards does not restore the trial.
        using (var back = await StartAsync(start.AddHours(-1)))
            Assert.False(back.CanProcess);
        using var restored = await StartAsync(start.AddDays(1));
        Assert.False(restored.CanProcess);
    }

    [Fact]
    public async Task CorruptPrimaryFallsBackToJournal()
    {
        // The journal holds a trial started 10 days ago and the primary is unreadable, so 4 of the
        // 14 days remain.
        Seed(new LicenseState(start.AddDays(-10)), "{ broken");
        using var service = await StartAsync(start);
        Assert.True(service.CanProcess);
        Assert.Equal("Trial: 4 days left", service.Badge);
    }

    [Fact]
    public async Task BothFilesCorruptStopsProcessingWithoutFreshTrial()
    {
        File.WriteAllText(Primary, "{ broken");
        File.WriteAllText(Journal, "");
        using var service = await StartAsync(start);
        // With neither file readable, no fresh trial is granted, and the unreadable primary is
        // left exactly as it was.
        Assert.False(service.CanProcess);
        Assert.False(service.IsActivated);
        Assert.Equal("{ broken", File.ReadAllText(Primary));
    }

    [Theory]
    [InlineData(403, "", "This activation key was not accepted.")]
    [InlineData(200, """{"payload":"eyJwcm9kdWN0IjoiPHByb2R1Y3QtaWQ+Iiwia2V5IjoiS0VZLTEifQ==","signature":"AAAA"}""",
        "The license server's answer could not be verified.")]
    [InlineData(0, "", "Could not reach the license server. Check your internet connection and try again.")]
    public async Task ActivationThatFailsChangesNothing(int status, string body, string message)
    {
        // Status 0 means no server at all. Otherwise a one-shot server gives a rejecting answer or
        // a payload and signature that fail verification.
        var (endpoint, request) = status == 0 ? (ClosedEndpoint(), Task.FromResult("")) : Serve(status, body);
        using var service = await StartAsync(start, endpoint);
        var saved = File.ReadAllText(Primary);

        var result = await service.ActivateAsync("KEY-1", CancellationToken.None);

        // Each failure returns its own message and leaves the trial running, with no key stored
        // and the primary file unchanged byte for byte.
        Assert.Equal(new LicenseActivationResult(false, message), result);
        Assert.True(service.CanProcess);
        Assert.Equal("", service.ActivationKey);
        Assert.Equal(saved, File.ReadAllText(Primary));
        // Where a server answered, the request is expected to have carried the key.
        if (status != 0) Assert.Contains("\"key\":\"KEY-1\"", await request);
    }

    [Fact]
    public async Task DeactivationWithoutInternetKeepsKey()
    {
        // The seeded state holds a key with the activation text "{}". The service reports this as
        // activated but does not allow processing.
        Seed(new LicenseState(start, Key: "KEY-1", Activation: "{}"));
        using var service = await StartAsync(start, ClosedEndpoint());
        Assert.True(service.IsActivated);
        Assert.False(service.CanProcess);

        // Without a reachable server, deactivation throws HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.DeactivateAsync(CancellationToken.None));

        Assert.Equal("KEY-1", service.ActivationKey);
        // The key survives both in memory and after a restart from the saved files.
        using var reloaded = await StartAsync(start);
        Assert.Equal("KEY-1", reloaded.ActivationKey);
    }
}
