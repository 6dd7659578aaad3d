/*
 * Keeps the trial start and activation in license.json with a journal copy and decides whether
 * audio may be processed. InitializeAsync must run first; until then state is null, CanProcess is
 * false and Badge and Status read as checking. Activation posts the key and machine hash, verifies
 * the signed answer and stores it, and every later load verifies the stored answer again, so a
 * saved key alone does not enable processing. Changed fires after initialisation, after each store
 * and when the trial timer elapses.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ZenviVel.Services;

public sealed record LicenseActivationResult(bool Succeeded, string Message);

internal sealed record LicenseState(DateTimeOffset TrialStart, bool TrialEnded = false, string Key = "", string Activation = "");

/// <summary>Trial and lifetime activation. The server answers with a base64 payload naming product, key and machine, and its
/// ECDSA P-256 / SHA-256 signature (IEEE P1363, base64); <see cref="LicenseConfiguration.PublicKey"/> is the base64
/// SubjectPublicKeyInfo that must verify it.</summary>
public sealed class LicenseService(
    LicenseConfiguration? configuration = null,
    string? folder = null,
    Func<DateTimeOffset>? clock = null) : IDisposable
{
    private const string NoInternet = "Could not reach the license server. Check your internet connection and try again.";
    private static readonly TimeSpan TrialLength = TimeSpan.FromDays(14);
    /// <summary>
    /// Uppercase hex SHA-256 of the registry MachineGuid, or of the machine name when none is
    /// found; the signed claim must name this same value.
    /// </summary>
    private static readonly string Machine =
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(MachineGuid() ?? Environment.MachineName)));
    private readonly LicenseConfiguration configuration = configuration ?? LicenseConfiguration.Bundled;
    private readonly string primaryPath = Path.Combine(folder ?? SettingsStore.DirectoryPath, "license.json");
    private readonly string journalPath = Path.Combine(folder ?? SettingsStore.DirectoryPath, "license.journal.json");
    private readonly Func<DateTimeOffset> clock = clock ?? (() => DateTimeOffset.UtcNow);
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly object gate = new();
    private LicenseState? state;
    private bool verified;
    private Timer? expiry;

    public event EventHandler? Changed;
    /// <summary>
    /// With a key, processing needs a verified activation; without one, at least one trial day
    /// left.
    /// </summary>
    public bool CanProcess => Volatile.Read(ref state) is { } s && (s.Key.Length > 0 ? Volatile.Read(ref verified) : DaysLeft(s) > 0);
    public bool IsActivated => ActivationKey.Length > 0;
    public string ActivationKey => Volatile.Read(ref state)?.Key ?? "";

    public string Badge => Volatile.Read(ref state) switch
    {
        null => "Checking license…",
        { Key.Length: > 0 } => Volatile.Read(ref verified) ? "Activated" : "Check license",
        var s => DaysLeft(s) switch { <= 0 => "Trial ended", 1 => "Trial: 1 day left", var days => $"Trial: {days} days left" }
    };

    public string Status => Volatile.Read(ref state) switch
    {
        null => "Checking license…",
        { Key.Length: > 0 } => Volatile.Read(ref verified)
            ? "License activated on this PC."
            : "The saved activation could not be verified. Activate your key again.",
        var s => DaysLeft(s) > 0 ? Badge : "The trial has ended. Activate a key to continue."
    };

    public Task InitializeAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        LicenseState loaded;
        lock (gate)
        {
            try
            {
                // LicenseStateRecovery chooses between the primary file and the journal; when
                // neither yields a state, a fresh trial starting now is saved.
                var (primary, journal) = LicenseStateRecovery.Read(() => Read(primaryPath), () => Read(journalPath));
                loaded = primary ?? journal ?? Save(new LicenseState(clock()));
            }
            catch (CryptographicException)
            {
                // A CryptographicException gives an ended trial kept in memory only.
                loaded = new LicenseState(clock(), TrialEnded: true);
            }
            // A clock earlier than the trial start ends the trial and saves that, so it stays
            // ended after the clock moves forward again.
            if (clock() < loaded.TrialStart) loaded = Save(loaded with { TrialEnded = true });
            Set(loaded);
        }
        var left = loaded.TrialStart + TrialLength - clock();
        // The timer fires once at expiry just to raise Changed, since DaysLeft reads the clock on
        // every call.
        if (!loaded.TrialEnded && left > TimeSpan.Zero)
            expiry = new Timer(_ => Changed?.Invoke(this, EventArgs.Empty), null, left, Timeout.InfiniteTimeSpan);
        Changed?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public async Task<LicenseActivationResult> ActivateAsync(string key, CancellationToken token)
    {
        try
        {
            using var response = await PostAsync("activate", key, token);
            if (!response.IsSuccessStatusCode) return new(false, "This activation key was not accepted.");
            var answer = await response.Content.ReadAsStringAsync(token);
            if (!Verifies(key, answer)) return new(false, "The license server's answer could not be verified.");
            // The raw answer is stored so Set can verify it again on later loads.
            Store(s => s with { Key = key, Activation = answer });
            return new(true, "License activated.");
        }
        catch (HttpRequestException error)
        {
            return new(false, error.Message);
        }
    }

    public async Task DeactivateAsync(CancellationToken token)
    {
        if (!IsActivated) return;
        using var response = await PostAsync("deactivate", ActivationKey, token);
        // After a refused release the key stays stored.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("The license server did not release this seat.");
        Store(s => s with { Key = "", Activation = "" });
    }

    public void Dispose()
    {
        expiry?.Dispose();
        http.Dispose();
    }

    private async Task<HttpResponseMessage> PostAsync(string action, string key, CancellationToken token)
    {
        try
        {
            return await http.PostAsJsonAsync(configuration.Endpoint,
                new { action, product = configuration.Product, key, machine = Machine }, token);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            throw new HttpRequestException(NoInternet, error);
        }
    }

    private bool Verifies(string key, string activation)
    {
        try
        {
            var answer = JsonSerializer.Deserialize<Answer>(activation, JsonSerializerOptions.Web)!;
            var payload = Convert.FromBase64String(answer.Payload);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(configuration.PublicKey), out _);
            // The signature covers the exact payload bytes, and the payload's product, key and
            // machine must equal this install's by record equality; any parse or format error
            // counts as unverified.
            return ecdsa.VerifyData(payload, Convert.FromBase64String(answer.Signature), HashAlgorithmName.SHA256) &&
                JsonSerializer.Deserialize<Claim>(payload, JsonSerializerOptions.Web) == new Claim(configuration.Product, key, Machine);
        }
        catch
        {
            return false;
        }
    }

    private int DaysLeft(LicenseState s)
    {
        var now = clock();
        // Partial days round up, e.g. 13.2 days remaining gives 14 and 0.1 gives 1; an ended flag
        // or a start in the future gives 0.
        return s.TrialEnded || now < s.TrialStart ? 0 : (int)Math.Ceiling((s.TrialStart + TrialLength - now).TotalDays);
    }

    private void Store(Func<LicenseState, LicenseState> change)
    {
        // Before InitializeAsync the change applies to an ended trial; Changed fires outside the
        // lock.
        lock (gate) Set(Save(change(Volatile.Read(ref state) ?? new LicenseState(clock(), TrialEnded: true))));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Set(LicenseState value)
    {
        // verified is written before state, so a reader that sees the new state through
        // Volatile.Read also sees its verification.
        Volatile.Write(ref verified, value.Key.Length > 0 && Verifies(value.Key, value.Activation));
        Volatile.Write(ref state, value);
    }

    private LicenseState Save(LicenseState value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(primaryPath)!);
        var json = JsonSerializer.Serialize(value);
        // The journal is written first, so an interrupted write of the primary file still leaves a
        // complete copy.
        File.WriteAllText(journalPath, json);
        File.WriteAllText(primaryPath, json);
        return value;
    }

    private static LicenseState? Read(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path)) : null;

    private static string? MachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // The 64-bit view gives 32-bit and 64-bit processes the same MachineGuid.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    private sealed record Answer(string Payload, string Signature);

    private sealed record Claim(string Product, string Key, string Machine);
}
