using NAudio.Wave;

namespace ZenviVel.Audio;

internal sealed class ElasticOutput(WaveFormat device, Func<bool>? allowed = null) : ISampleProvider
{
    public WaveFormat WaveFormat => throw new NotImplementedException();
    public void Add(float[] hop) => throw new NotImplementedException();
    public int Read(float[] buffer, int offset, int count) => throw new NotImplementedException();
    public void Clear() => throw new NotImplementedException();
}
