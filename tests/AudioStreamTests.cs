/*
 * Exercises the audio path one piece at a time. MonoConverter turns device buffers into 48 kHz
 * mono floats, ElasticOutput turns 480-sample hops back into device-rate frames, and
 * HotAudioMonitor switches a Test Mode output on and off. The performance controller, the meter
 * window and the capture queue are covered too. Inputs are synthetic: a generated sine, constant
 * hops and a FakeOutput that counts starts, stops, adds and disposal and can block, throw or raise
 * a playback failure.
 */
using NAudio.Wave;
using ZenviVel.Audio;

namespace ZenviVel.Tests;

public class AudioStreamTests
{
    [Fact]
    public void MonoConverterTurnsStereo44kPcmInto48kMono()
    {
        // Feeds one second of 44.1 kHz 16-bit stereo in chunks of 441 frames, 4 bytes per frame,
        // with left at 0.6 and right at 0.2 of full scale.
        var converter = new MonoConverter(new WaveFormat(44100, 16, 2));
        var output = new List<float>();
        var chunk = new byte[441 * 4];
        for (int n = 0; n < 44100; n++)
        {
            var phase = Math.Sin(2 * Math.PI * 1000 * n / 44100);
            // Writes each frame into its slot in the chunk: the left sample at byte offset 0 and
            // the right at offset 2.
            BitConverter.TryWriteBytes(chunk.AsSpan(n % 441 * 4), (short)(0.6 * phase * 32767));
            BitConverter.TryWriteBytes(chunk.AsSpan(n % 441 * 4 + 2), (short)(0.2 * phase * 32767));
            // The chunk is converted once its last frame, index 440, is written, which gives 100
            // calls.
            if (n % 441 == 440) converter.Convert(chunk, output.Add);
        }
        // One second of input should give about 48,000 output samples after resampling.
        Assert.InRange(output.Count, 47990, 48002);
        var steady = output.Skip(4800).Take(43000).ToArray();
        // After skipping the first 4,800 samples, the next 43,000 samples at 48 kHz last about
        // 0.896 s. A 1 kHz tone therefore has 895 or 896 upward zero crossings in that span.
        Assert.InRange(steady.Zip(steady.Skip(1)).Count(p => p.First < 0 && p.Second >= 0), 895, 896);
        // Averaging the two channels gives a sine of amplitude 0.4, whose RMS is 0.4 divided by
        // the square root of 2, about 0.283.
        Assert.InRange(Math.Sqrt(steady.Average(s => s * s)), 0.27, 0.29);
    }

    [Fact]
    public void MonoConverterPassesFloat48kThroughAndRefusesOtherFormats()
    {
        var samples = new float[] { 0.25f, 0.25f, -0.5f, -0.5f, 1f, 1f };
        var output = new List<float>();
        // Three stereo float frames with equal channels, reinterpreted as bytes; averaging each
        // pair yields 0.25, -0.5 and 1.
        new MonoConverter(new WaveFormatExtensible(48000, 32, 2)).Convert(System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples.AsSpan()), output.Add);
        Assert.Equal([0.25f, -0.5f, 1f], output);
        // 8-bit PCM is refused when the converter is constructed.
        Assert.Throws<NotSupportedException>(() => new MonoConverter(new WaveFormat(48000, 8, 1)));
    }

    [Theory, InlineData(16), InlineData(24), InlineData(32)]
    public void MonoConverterDecodesEachPcmDepth(int bits)
    {
        var output = new List<float>();
        // The value -(2 to the power bits-2) is half of the negative full scale, 2 to the power
        // bits-1; for 16 bits that is -16384 of 32768. Its low bits/8 bytes form the little-endian
        // sample, so every depth should decode to -0.5.
        new MonoConverter(new WaveFormat(48000, bits, 1)).Convert(BitConverter.GetBytes(-(1 << bits - 2))[..(bits / 8)], output.Add);
        Assert.Equal([-0.5f], output);
    }

    /// <summary>
    /// A hop is 480 samples, which is 10 ms at 48 kHz.
    /// </summary>
    static float[] Hop(float value) => Enumerable.Repeat(value, 480).ToArray();

    [Fact]
    public void ElasticOutputPlaysHopsOnEveryChannelAtDeviceRate()
    {
        var output = new ElasticOutput(new WaveFormat(44100, 16, 2));
        // The output hands out IEEE float at the device's rate and channel count, here 44.1 kHz
        // stereo.
        Assert.Equal(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), output.WaveFormat);
        for (int i = 0; i < 10; i++) output.Add(Hop(0.5f));
        // Ten hops are 4,800 samples at 48 kHz, or 4,410 frames at 44.1 kHz. The 4,420-frame
        // buffer of 8,840 interleaved floats asks for slightly more than that.
        var buffer = new float[4420 * 2];
        // Read fills the whole request, padding with silence once the queued audio runs out.
        Assert.Equal(buffer.Length, output.Read(buffer, 0, buffer.Length));
        // From index 1,000 to 8,800 both channels carry the hop value. From index 8,830, past the
        // 4,410 frames of audio, only zeros are expected.
        Assert.All(buffer[1000..8800], s => Assert.Equal(0.5f, s, 0.001f));
        Assert.All(buffer[8830..], s => Assert.Equal(0f, s));
    }

    [Fact]
    public void ElasticOutputIsSilentWhileNotAllowedAndStaysBounded()
    {
        var allowed = false;
        // The delegate gates playback; while it returns false, Read is expected to yield only
        // zeros.
        var output = new ElasticOutput(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1), () => allowed);
        var buffer = new float[48000];
        output.Add(Hop(0.5f));
        output.Read(buffer, 0, 480);
        Assert.All(buffer, s => Assert.Equal(0f, s));
        allowed = true;
        for (int i = 0; i < 100; i++) output.Add(Hop(0.5f));
        output.Read(buffer, 0, buffer.Length);
        // After 100 hops, or 48,000 samples, one full read must yield at least one hop and at most
        // 9,600 non-zero samples. So the output is expected to hold no more than about 200 ms.
        Assert.InRange(buffer.Count(s => s != 0), 480, 9600);
    }

    sealed class FakeOutput(Action<Exception> failed) : IAudioMonitorOutput
    {
        /// <summary>
        /// The failure callback that HotAudioMonitor passed to the factory, kept so a test can
        /// raise a playback failure as if it came from the device.
        /// </summary>
        public readonly Action<Exception> Fail = failed;
        /// <summary>
        /// Runs at the start of Start, so a test can block on a gate or throw there.
        /// </summary>
        public Action Starting = () => { };
        public bool CanReuse { get; set; } = true;
        public int Starts, Stops, Added;
        public bool Disposed;
        public void Start() { Starting(); Starts++; }
        public void Stop() => Stops++;
        public void Add(float[] samples) => Added++;
        public void Clear() { }
        public void Dispose() => Disposed = true;
    }

    static (HotAudioMonitor, List<FakeOutput>) Monitor(Action? starting = null)
    {
        var made = new List<FakeOutput>();
        // The factory ignores its first argument, gives each new output the monitor's failure
        // callback, and records the outputs in creation order.
        return (new((_, failed) => { made.Add(new(failed) { Starting = starting ?? (() => { }) }); return made[^1]; }, () => true), made);
    }

    [Fact]
    public async Task HotMonitorKeepsItsOutputAndReplacesAStaleOne()
    {
        var (monitor, made) = Monitor();
        await monitor.Request(true);
        monitor.Add(Hop(0));
        Assert.Equal((1, 1, 1), (made.Count, made[0].Starts, made[0].Added));
        await monitor.Request(false);
        monitor.Add(Hop(0));
        // A stopped output is kept rather than disposed, and samples added while it is stopped are
        // not forwarded.
        Assert.Equal((1, 1, false), (made[0].Stops, made[0].Added, made[0].Disposed));
        await monitor.Request(true);
        // Turning on again restarts the same output instead of creating a new one.
        Assert.Equal((1, 2), (made.Count, made[0].Starts));
        made[0].CanReuse = false;
        await monitor.Request(false);
        await monitor.Request(true);
        // Once the output reports that it cannot be reused, the next start disposes it and creates
        // a new one.
        Assert.Equal((2, true, 1), (made.Count, made[0].Disposed, made[1].Starts));
        made[1].CanReuse = false;
        // After RefreshRoute, a non-reusable output is replaced even though the monitor was
        // already on.
        monitor.RefreshRoute();
        await monitor.Request(true);
        Assert.Equal((3, true, 1), (made.Count, made[1].Disposed, made[2].Starts));
        monitor.Dispose();
        // Disposing the monitor disposes its current output.
        Assert.True(made[2].Disposed);
    }

    [Fact]
    public async Task HotMonitorActsOnTheNewestRequestOnly()
    {
        using var gate = new ManualResetEventSlim();
        // Start blocks on the gate, so all three requests are queued before any of them finishes.
        var (monitor, made) = Monitor(gate.Wait);
        var requests = new[] { monitor.Request(true), monitor.Request(false), monitor.Request(true) };
        gate.Set();
        await Task.WhenAll(requests);
        // Only the newest request takes effect: one output, started once and never stopped.
        Assert.Equal((1, 1, 0), (made.Count, made[0].Starts, made[0].Stops));
        // IsCurrentRequest is expected to be true only for the last task.
        Assert.Equal([false, false, true], requests.Select(monitor.IsCurrentRequest));
    }

    [Fact]
    public async Task HotMonitorReportsStartAndPlaybackFailures()
    {
        var (monitor, made) = Monitor(() => throw new IOException("no start"));
        await Assert.ThrowsAsync<IOException>(() => monitor.Request(true));
        // A start that throws surfaces from Request and leaves the failed output disposed.
        Assert.True(made[0].Disposed);
        (monitor, made) = Monitor();
        var failures = new List<Exception>();
        monitor.Failed += failures.Add;
        await monitor.Request(true);
        var error = new IOException("unplugged");
        made[0].Fail(error);
        await monitor.Request(false);
        // A failure raised by an output after it was stopped is not passed on to Failed, so only
        // the first failure is reported.
        made[0].Fail(error);
        Assert.Equal([error], failures);
    }

    [Fact]
    public void PerformanceAutoFollowsMeasuredLoadAndBatterySaver()
    {
        var performance = new PerformanceController();
        performance.Update("efficient", 0, false, false);
        Assert.True(performance.Efficient);
        performance.Update("quality", 5, true, true);
        Assert.False(performance.Efficient);
        // In auto mode an unmeasured update returns early, so battery saver alone does not switch
        // the model yet.
        performance.Update("auto", 5, false, true);
        Assert.False(performance.Efficient);
        // A measured auto update with battery saver on selects the efficient model. The load
        // average rises by only a hundredth of the gap, to 0.001.
        performance.Update("auto", 0.1, true, true);
        Assert.True(performance.Efficient);
        performance.Update("auto", 0.1, true, false);
        Assert.False(performance.Efficient);
        // Each update moves the load average 1/100 of the way toward the sample, which is capped
        // at 2. At 1.2 the average is 1.2 × (1 − 0.99^n), which passes 0.8 after about 110 updates
        // and reaches about 1.14 after 300.
        for (int i = 0; i < 300; i++) performance.Update("auto", 1.2, true, false);
        performance.Update("auto", 0.1, true, false);
        // The overload flag stays latched, so a light, measured update afterwards still keeps the
        // efficient model.
        Assert.True(performance.Efficient);
    }

    [Fact]
    public void MeterWindowClampsAndResets()
    {
        var meter = new AudioMeterWindow();
        // An input of 2 is clamped to 1 and NaN counts as 0, giving an RMS of sqrt(0.5). The
        // output RMS of ±0.5 is 0.5.
        meter.Add([2f, float.NaN], [0.5f, -0.5f]);
        var (input, output) = meter.ReadAndReset();
        Assert.Equal(Math.Sqrt(0.5), input, 6);
        Assert.Equal(0.5, output, 6);
        // Reading resets both windows to zero.
        Assert.Equal((0d, 0d), meter.ReadAndReset());
        // Input and output blocks of different lengths are refused.
        Assert.Throws<ArgumentException>(() => meter.Add([0f], []));
    }

    [Fact]
    public void CaptureQueueRefusesWhenFullAndCompleteEndsReading()
    {
        using var queue = new AudioCaptureQueue();
        var chunk = new byte[] { 1, 2 };
        // The queue holds 32 chunks, and the 33rd add is refused instead of blocking.
        Assert.All(Enumerable.Range(0, 32), _ => Assert.True(queue.TryAdd(chunk, 2)));
        Assert.False(queue.TryAdd(chunk, 2));
        queue.Complete();
        // After Complete, ReadAll returns the 32 buffered chunks and then ends rather than waiting
        // for more.
        Assert.Equal(32, queue.ReadAll(CancellationToken.None).Count());
        // Adds made after Complete are refused.
        Assert.False(queue.TryAdd(chunk, 2));
    }
}
