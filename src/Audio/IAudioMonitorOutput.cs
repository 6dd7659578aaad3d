namespace ZenviVel.Audio;

/// <summary>Test Mode playback that HotAudioMonitor starts, stops and keeps ready.</summary>
internal interface IAudioMonitorOutput : IDisposable
{
    bool CanReuse { get; }
    void Start();
    void Stop();
    void Add(float[] samples);
    void Clear();
}
