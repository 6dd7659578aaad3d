/*
 * Checks how SettingsStore parses, fills in and stores AppSettings. Parse replaces unknown, null
 * or missing values with defaults. The save test points XDG_DATA_HOME at a temporary folder so
 * that Save and Load use a known settings path.
 */
using ZenviVel.Services;

namespace ZenviVel.Tests;

/// <summary>
/// The save test changes a process-wide environment variable, so tests in this collection must not
/// run in parallel.
/// </summary>
[CollectionDefinition("Settings folder", DisableParallelization = true)]
public class SettingsFolder;

[Collection("Settings folder")]
public class SettingsStoreTests
{
    [Fact]
    public void ParseNormalisesUnknownValues()
    {
        // An unknown performance mode and profile fall back to auto and studio1, and an absent
        // language becomes en.
        var settings = SettingsStore.Parse("""{"PerformanceMode":"turbo","StudioVoiceProfile":"studio9"}""");
        Assert.Equal("auto", settings.PerformanceMode);
        Assert.Equal("studio1", settings.StudioVoiceProfile);
        Assert.Equal("en", settings.Language);
    }

    [Fact]
    public void ParseKeepsKnownValuesAndReplacesNulls()
    {
        var settings = SettingsStore.Parse(
            """{"InputDeviceId":null,"Language":"system","PerformanceMode":"efficient","StudioVoiceProfile":"studio3"}""");
        // Only the two known values differ from a fresh AppSettings. So a null InputDeviceId and
        // the language "system" must both come out equal to the defaults.
        Assert.Equal(new AppSettings { PerformanceMode = "efficient", StudioVoiceProfile = "studio3" }, settings);
        // A blank language string becomes en.
        Assert.Equal("en", SettingsStore.Parse("""{"Language":" "}""").Language);
    }

    [Fact]
    public void SaveThenLoadUsesTheSettingsFolder()
    {
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            // With no file saved yet, Load returns the defaults.
            Assert.Equal(new AppSettings(), SettingsStore.Load());
            var saved = new AppSettings { InputDeviceId = "mic", Language = "de", StudioVoice = true, SetupCompleted = true };
            SettingsStore.Save(saved);
            // The file is written to ZenviVel/settings.json under the XDG_DATA_HOME folder.
            Assert.True(File.Exists(Path.Combine(folder, "ZenviVel", "settings.json")));
            Assert.Equal(saved, SettingsStore.Load());
        }
        finally
        {
            // Restoring the variable and deleting the folder keeps later tests off the temporary
            // path.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(folder, true);
        }
    }
}
