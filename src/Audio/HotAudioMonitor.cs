namespace ZenviVel.Audio;

internal sealed class HotAudioMonitor(Func<Func<bool>, Action<Exception>, IAudioMonitorOutput> create, Func<bool> allowed) : IDisposable
{
    public event Action<Exception>? Failed;
    public Task Request(bool enabled) => throw new NotImplementedException();
    public bool IsCurrentRequest(Task request) => throw new NotImplementedException();
    public void RefreshRoute() => throw new NotImplementedException();
    public void Add(float[] hop) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
