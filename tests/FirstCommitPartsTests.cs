using ZenviVel.Audio;
using ZenviVel.Services;

namespace ZenviVel.Tests;

public class FirstCommitPartsTests
{
    [Theory]
    [InlineData(true, 0, false)]
    [InlineData(false, 1, false)]
    [InlineData(true, 1, true)]
    [InlineData(false, 0, true)]
    public async Task NamingClientReadsTheChildResult(bool verified, int exitCode, bool throws)
    {
        var json = $$"""{"Status":"ready","Message":"m","DriverAvailable":true,"CaptureName":"ZenviVel","Verified":{{(verified ? "true" : "false")}}}""";
        var run = MicrophoneNamingClient.RunAsync("/bin/sh", ["-c", $"echo '{json}'; exit {exitCode}"],
            TimeSpan.FromSeconds(5), CancellationToken.None);
        if (throws) { await Assert.ThrowsAsync<IOException>(() => run); return; }
        var result = await run;
        Assert.Equal(verified, result.Verified);
        Assert.Equal("ZenviVel", result.CaptureName);
    }

    [Fact]
    public void MeterWindowClampsAndResets()
    {
        var meter = new AudioMeterWindow();
        meter.Add([2f, float.NaN], [0.5f, -0.5f]);
        var (input, output) = meter.ReadAndReset();
        Assert.Equal(Math.Sqrt(0.5), input, 6);
        Assert.Equal(0.5, output, 6);
        Assert.Equal((0d, 0d), meter.ReadAndReset());
        Assert.Throws<ArgumentException>(() => meter.Add([0f], []));
    }

    [Theory]
    [InlineData("ar", "اختر ZenviVel 2.0 الآن", "اختر \u2066ZenviVel 2.0\u2069 الآن")]
    [InlineData("en", "Select ZenviVel", "Select ZenviVel")]
    [InlineData("not a culture!", "Select ZenviVel", "Select ZenviVel")]
    public void BidirectionalTextIsolatesLatinRunsInRightToLeftText(string language, string text, string expected)
    {
        Assert.Equal(expected, BidirectionalText.ForDisplay(text, language));
    }
}
