namespace ZenviVel.Audio;

internal sealed class PerformanceController
{
    public bool Efficient => throw new NotImplementedException();
    public void Update(string mode, double load, bool measured, bool lowPower) => throw new NotImplementedException();
}
