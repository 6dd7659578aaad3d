using NAudio.Wave;

namespace ZenviVel.Audio;

internal sealed class MonoConverter(WaveFormat capture)
{
    public void Convert(ReadOnlySpan<byte> data, Action<float> sample) => throw new NotImplementedException();
}
