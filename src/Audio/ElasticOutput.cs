/*
 * Queues processed 48 kHz mono hops for an NAudio player, resampling them to the device rate and
 * copying each sample to every channel.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace ZenviVel.Audio;

/// <summary>Plays 48 kHz mono hops on every channel of a device, with bounded latency.</summary>
internal sealed class ElasticOutput(WaveFormat device, Func<bool>? allowed = null) : ISampleProvider
{
    readonly Queue<float> queue = new();
    readonly WdlResampler? resampler = MonoConverter.Resampler(48000, device.SampleRate);
    /// <summary>
    /// At most a tenth of a second is queued, e.g. 4,800 samples at 48 kHz; when Add overflows it
    /// the oldest samples go first.
    /// </summary>
    readonly int limit = device.SampleRate / 10;
    float[] converted = [];

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(device.SampleRate, device.Channels);

    public void Add(float[] hop)
    {
        var samples = hop.AsSpan();
        if (resampler is not null)
        {
            int count = resampler.ResamplePrepare(hop.Length, 1, out var input, out var offset);
            hop.AsSpan(0, count).CopyTo(input.AsSpan(offset));
            // Room is the scaled hop plus two spare slots, e.g. a 480-sample hop at 44.1 kHz needs
            // 441 + 2 = 443.
            var room = count * device.SampleRate / 48000 + 2;
            if (converted.Length < room) converted = new float[room];
            samples = converted.AsSpan(0, resampler.ResampleOut(converted, 0, count, converted.Length, 1));
        }
        lock (queue)
        {
            foreach (var sample in samples) queue.Enqueue(sample);
            while (queue.Count > limit) queue.Dequeue();
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var audible = allowed?.Invoke() != false;
        lock (queue)
        {
            for (int i = 0; i < count; i += device.Channels)
            {
                // Samples are dequeued even while playback is not allowed, so muted audio is
                // dropped rather than played late; an empty queue gives silence.
                var sample = queue.TryDequeue(out var next) && audible ? next : 0f;
                buffer.AsSpan(offset + i, device.Channels).Fill(sample);
            }
        }
        // Always reports a full buffer, so the player keeps pulling.
        return count;
    }

    public void Clear()
    {
        lock (queue) queue.Clear();
    }
}
