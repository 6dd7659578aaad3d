namespace ZenviVel.Audio;

internal sealed class AudioLifecycleGate
{
    public bool CanRun => throw new NotImplementedException();
    public void CompleteInitialization() => throw new NotImplementedException();
    public void BeginSetup() => throw new NotImplementedException();
    public void EndSetup() => throw new NotImplementedException();
    public void Suspend() => throw new NotImplementedException();
    public void Resume() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
}
