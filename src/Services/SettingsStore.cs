/*
 * Stores app settings as JSON in settings.json under the local application data folder. Load reads
 * and normalizes the file through Parse, falling back to defaults on any failure, and Save writes
 * a temporary file first and then replaces the real one. LicenseStateRecovery reads a primary copy
 * and a journal copy and throws only when neither could be read and at least one read failed.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVel.Services;

internal static class LicenseStateRecovery
{
    /// <summary>
    /// Both readers always run. If both fail, the journal's exception is the one kept. Two null
    /// results with no exception return (null, null) without throwing.
    /// </summary>
    internal static (T? Primary, T? Journal) Read<T>(
        Func<T?> primary,
        Func<T?> journal) where T : class
    {
        Exception? failure = null;
        var value = Protect(primary, ref failure);
        var recovery = Protect(journal, ref failure);
        if (value is null && recovery is null && failure is not null) throw new System.Security.Cryptography.CryptographicException(
            "License storage cannot be recovered.",
            failure);
        return (value, recovery);
    }

    /// <summary>
    /// Only the listed storage, security, crypto and JSON exceptions are swallowed; any other
    /// exception propagates to the caller.
    /// </summary>
    private static T? Protect<T>(Func<T?> read, ref Exception? failure) where T : class
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or System.Security.Cryptography.CryptographicException or JsonException)
        {
            failure = ex;
            return null;
        }
    }
}

public sealed record AppSettings
{
    public string InputDeviceId { get; init; } = "";
    public string InputDeviceName { get; init; } = "";
    public bool NoiseSuppression { get; init; } = true;
    public bool StudioVoice { get; init; }
    public string StudioVoiceProfile { get; init; } = "studio1";
    public string PerformanceMode { get; init; } = "auto";
    public bool LaunchAtLogin { get; init; }
    public bool CompatibilityMode { get; init; }
    /// <summary>
    /// "system" applies only when defaults are built directly, for example on a failed Load; a file
    /// without a Language property parses to "en".
    /// </summary>
    public string Language { get; init; } = "system";
    public bool AutomaticUpdates { get; init; } = true;
    public DateTimeOffset? LastUpdateCheckUtc { get; init; }
    public string HighestUpdateVersion { get; init; } = "";
    public bool SetupCompleted { get; init; }
}

public static class SettingsStore
{
    private static readonly object Gate = new();
    internal static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenviVel");

    public static AppSettings Load()
    {
        // Any exception, including a missing file or invalid JSON, yields default settings.
        try { return Parse(File.ReadAllText(Path.Combine(DirectoryPath, "settings.json"))); }
        catch
        {
            return new AppSettings();
        }
    }

    internal static AppSettings Parse(string json)
    {
        // A JSON null literal yields defaults. The JSON is parsed a second time only to tell
        // whether Language was present at all.
        var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        using var document = JsonDocument.Parse(json);
        var hasLanguage = document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty(nameof(AppSettings.Language), out _);
        return settings with
        {
            InputDeviceId = settings.InputDeviceId ?? "",
            InputDeviceName = settings.InputDeviceName ?? "",
            Language = hasLanguage && !string.IsNullOrWhiteSpace(settings.Language) ? settings.Language : "en",
            PerformanceMode = settings.PerformanceMode is "auto" or "quality" or "efficient"
                ? settings.PerformanceMode
                : "auto",
            StudioVoiceProfile = settings.StudioVoiceProfile is "studio2" or "studio3" or "studio4"
                ? settings.StudioVoiceProfile
                : "studio1"
        };
    }

    public static void Save(AppSettings settings)
    {
        // The lock makes concurrent saves in this process run one at a time, so they never write
        // the same .tmp file at once.
        lock (Gate)
        {
            Directory.CreateDirectory(DirectoryPath);
            var path = Path.Combine(DirectoryPath, "settings.json");
            // Writing to a temporary file and then moving it over the target means a reader sees
            // either the old or the new complete file, not a partly written one.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(settings));
            File.Move(path + ".tmp", path, true);
        }
    }
}
