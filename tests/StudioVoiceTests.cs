/*
 * Runs a synthetic two-tone signal through StudioVoiceProfilesProcessor in 480-sample hops, with
 * per-hop settings supplied by a plan. The tests check each profile's tonal balance and
 * compression, the return to the exact input once processing stops, and that switching profiles or
 * switching off causes no click. Level measures the strength of one tone, and MaxStep finds the
 * sharpest jump between neighbouring samples.
 */
using ZenviVel.Audio;

namespace ZenviVel.Tests;

public class StudioVoiceTests
{
    private static float[] Signal(int hops, double low, double high)
    {
        var signal = new float[hops * 480];
        // Sum of a low tone at 0.0196 and a high tone at 0.785 radians per sample, with amplitudes
        // low and high.
        for (int i = 0; i < signal.Length; i++) signal[i] = (float)(low * Math.Sin(i * 0.0196) + high * Math.Sin(i * 0.785));
        return signal;
    }

    private static float[] Run(string first, float[] signal, Func<int, (bool Enabled, bool Entitled, string Profile)> plan)
    {
        var studio = new StudioVoiceProfilesProcessor(first);
        var output = new float[signal.Length];
        for (int start = 0; start < signal.Length; start += 480)
        {
            // The range slice is a new array; it is processed in place and then copied into
            // output.
            var hop = signal[start..(start + 480)];
            var (enabled, entitled, profile) = plan(start / 480);
            studio.Process(hop, enabled, entitled, profile);
            hop.CopyTo(output, start);
        }
        return output;
    }

    private static double Level(float[] samples, double omega)
    {
        double re = 0, im = 0;
        // Correlates only the second half of the samples with one frequency, so start-up settling
        // does not count.
        for (int i = samples.Length / 2; i < samples.Length; i++) { re += samples[i] * Math.Cos(omega * i); im += samples[i] * Math.Sin(omega * i); }
        return Math.Sqrt(re * re + im * im);
    }

    private static double MaxStep(float[] samples) => samples.Zip(samples.Skip(1), (a, b) => Math.Abs(b - a)).Max();

    [Fact]
    public void EachProfileShapesTheVoiceDifferently()
    {
        string[] profiles = ["studio1", "studio2", "studio3", "studio4"];
        var signal = Signal(40, 0.5, 0.1);
        var outputs = profiles.Select(p => Run(p, signal, _ => (true, true, p))).ToList();
        // Low-to-high balance in dB; index 0 is the dry input and indexes 1 to 4 are studio1 to
        // studio4.
        var tilt = outputs.Prepend(signal).Select(y => 20 * Math.Log10(Level(y, 0.0196) / Level(y, 0.785))).ToList();
        for (int a = 0; a < tilt.Count; a++)
            for (int b = a + 1; b < tilt.Count; b++)
                Assert.True(Math.Abs(tilt[a] - tilt[b]) > 0.5, $"{a} and {b} have the same low/high balance");
        Assert.True(tilt[4] < tilt[1] && tilt[1] < tilt[3], "Clarity brighter and Broadcast warmer than Studio");
        Assert.True(tilt[2] > tilt[0], "Natural de-esses");
        var quiet = Signal(40, 0.125, 0.025);
        // Peak over the last ten hops, loud output divided by quiet output; the inputs differ by a
        // factor of 4, so a ratio below 4 means the profile compresses.
        var range = profiles.Select((p, i) => outputs[i][^4800..].Max(Math.Abs) / Run(p, quiet, _ => (true, true, p))[^4800..].Max(Math.Abs)).ToList();
        Assert.True(range[0] < 4 && range[2] < 0.8 * range[0], "Studio compresses and Broadcast compresses more firmly");
    }

    [Theory]
    [InlineData(false, true, 2)]
    [InlineData(true, false, 0)]
    public void ReturnsToTheDrySignalWhenOffOrNotEntitled(bool enabled, bool entitled, int fadeHops)
    {
        var signal = Signal(20, 0.5, 0.1);
        var output = Run("studio2", signal, hop => hop < 10 ? (true, true, "studio2") : (enabled, entitled, "studio2"));
        // With 10 processed hops and a 2-hop fade, output must equal the input from sample 5760
        // on, while the hop before must still differ.
        int dry = (10 + fadeHops) * 480;
        Assert.Equal(signal[dry..], output[dry..]);
        Assert.NotEqual(signal[(dry - 480)..], output[(dry - 480)..]);
    }

    [Fact]
    public void ProfileChangesAndSwitchingOffFadeWithoutAClick()
    {
        var signal = Signal(45, 0.5, 0);
        // The profile changes at hops 10, 20 and 21, and processing switches off at hop 35.
        var output = Run("studio4", signal, hop => (hop < 35, true, hop < 10 ? "studio4" : hop < 20 ? "studio3" : hop == 20 ? "studio1" : "studio2"));
        Assert.True(MaxStep(output) < 1.25 * MaxStep(signal));
    }
}
