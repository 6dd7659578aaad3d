/*
 * Turns raw capture bytes into 48 kHz mono floats for a per-sample callback. The constructor picks
 * a decoder for the capture encoding and bit depth, and a resampler when the rate differs; Convert
 * averages each frame's channels and passes the result on directly or through the resampler.
 * ElasticOutput reuses Resampler for the opposite direction.
 */
using System.Buffers.Binary;
using NAudio.Dsp;
using NAudio.Wave;

namespace ZenviVel.Audio;

/// <summary>Decodes captured audio to mono samples at 48 kHz.</summary>
internal sealed class MonoConverter
{
    readonly Func<ReadOnlySpan<byte>, float> decode;
    readonly int channels, size, rate;
    readonly WdlResampler? resampler;
    float[] output = [];

    public MonoConverter(WaveFormat capture)
    {
        var format = capture is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : capture;
        decode = (format.Encoding, format.BitsPerSample) switch
        {
            (WaveFormatEncoding.IeeeFloat, 32) => BinaryPrimitives.ReadSingleLittleEndian,
            (WaveFormatEncoding.Pcm, 16) => b => BinaryPrimitives.ReadInt16LittleEndian(b) / 32768f,
            (WaveFormatEncoding.Pcm, 24) => b => (b[0] << 8 | b[1] << 16 | b[2] << 24) / 2147483648f,
            (WaveFormatEncoding.Pcm, 32) => b => BinaryPrimitives.ReadInt32LittleEndian(b) / 2147483648f,
            _ => throw new NotSupportedException("ZenviVel cannot read this microphone's audio format. Choose another microphone.")
        };
        channels = format.Channels;
        size = format.BitsPerSample / 8;
        rate = format.SampleRate;
        resampler = Resampler(rate, 48000);
    }

    public void Convert(ReadOnlySpan<byte> data, Action<float> sample)
    {
        // Trailing bytes that do not complete a frame are ignored.
        int frames = data.Length / (channels * size);
        if (resampler is null)
        {
            for (int f = 0; f < frames; f++) sample(Mono(data, f));
            return;
        }
        int count = resampler.ResamplePrepare(frames, 1, out var input, out var offset);
        for (int f = 0; f < count; f++) input[offset + f] = Mono(data, f);
        // In feed mode the resampler takes exactly the frames given; room is their output length
        // plus two, e.g. 441 frames at 44.1 kHz give 480 + 2 = 482.
        var room = count * 48000 / rate + 2;
        if (output.Length < room) output = new float[room];
        int produced = resampler.ResampleOut(output, 0, count, output.Length, 1);
        for (int i = 0; i < produced; i++) sample(output[i]);
    }

    float Mono(ReadOnlySpan<byte> data, int frame)
    {
        float sum = 0;
        for (int c = 0; c < channels; c++) sum += decode(data.Slice((frame * channels + c) * size, size));
        return sum / channels;
    }

    internal static WdlResampler? Resampler(int from, int to)
    {
        // Null for equal rates, so callers skip resampling altogether.
        if (from == to) return null;
        var resampler = new WdlResampler();
        resampler.SetMode(true, 2, false);
        resampler.SetFeedMode(true);
        resampler.SetRates(from, to);
        return resampler;
    }
}
