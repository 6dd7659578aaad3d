/*
 * Tracks under one lock whether audio processing may run, combining initialisation, setup,
 * suspension and stop.
 */
namespace ZenviVel.Audio;

/// <summary>Audio runs once initialised, outside setup and suspension, and never again after Stop.</summary>
internal sealed class AudioLifecycleGate
{
    private readonly object gate = new();
    private bool initialized, suspended, stopped;
    /// <summary>
    /// A count rather than a flag, so each of several overlapping BeginSetup calls needs its own
    /// EndSetup before CanRun turns true again.
    /// </summary>
    private int setups;

    public bool CanRun { get { lock (gate) return initialized && !suspended && setups == 0 && !stopped; } }
    public void CompleteInitialization() { lock (gate) initialized = true; }
    public void BeginSetup() { lock (gate) setups++; }
    public void EndSetup() { lock (gate) setups--; }
    public void Suspend() { lock (gate) suspended = true; }
    public void Resume() { lock (gate) suspended = false; }
    public void Stop() { lock (gate) stopped = true; }
}
