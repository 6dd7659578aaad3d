namespace ZenviVel.Audio;

internal interface IAudioMonitorOutput : IDisposable
{
    bool CanReuse { get; }
    void Start();
    void Stop();
    void Add(float[] samples);
    void Clear();
}
