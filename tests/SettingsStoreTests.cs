using ZenviVel.Services;

namespace ZenviVel.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void ParseNormalisesUnknownValues()
    {
        var settings = SettingsStore.Parse("""{"PerformanceMode":"turbo","StudioVoiceProfile":"studio9"}""");
        Assert.Equal("auto", settings.PerformanceMode);
        Assert.Equal("studio1", settings.StudioVoiceProfile);
        Assert.Equal("en", settings.Language);
    }
}
