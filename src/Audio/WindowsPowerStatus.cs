namespace ZenviVel.Audio;

internal sealed class WindowsPowerStatus
{
    public bool BatterySaverEnabled => throw new NotImplementedException();
}
