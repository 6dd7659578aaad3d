/*
 * Plays audio on a physical render device, never a virtual one, by feeding an ElasticOutput buffer
 * through a MonitorStartupSignal into a shared-mode WasapiOut. The constructor picks the device,
 * reads its mix format and wires the PlaybackStopped handler. Start blocks until playback has
 * pulled samples, and CanReuse tells whether the same device and mix format would still be chosen.
 * Stops made through Stop are counted, so the handler can tell them from unexpected stops; an
 * unexpected stop is reported through failed only after a successful Start.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ZenviVel.Audio;
internal sealed class WasapiMonitorOutput : IAudioMonitorOutput, IDisposable
{
    private MMDevice? device;
    private WasapiOut? playback;
    private readonly ElasticOutput stream; private readonly WaveFormat mixFormat;
    private readonly MonitorStartupSignal startup;
    private volatile bool started;
    private bool disposed; private int expectedStops;
    public WasapiMonitorOutput(Func<bool> allowed, int latency, Action<Exception> failed)
    {
        // If any step throws, Dispose releases whatever was already created, and the exception is
        // rethrown.
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            device = SelectPhysicalOutput(enumerator);
            // The buffer uses the device's mix format, which CanReuse later compares.
            using (var client = device.AudioClient) mixFormat = client.MixFormat;
            stream = new(mixFormat, allowed);
            playback = new(device, AudioClientShareMode.Shared, true, latency);
            startup = new(stream); playback.Init(startup.ToWaveProvider());
            playback.PlaybackStopped += (_, e) =>
            {
                if (Volatile.Read(ref disposed)) return;
                if (e.Exception is null)
                {
                    // Each clean stop uses up one expected-stop count through compare-and-swap,
                    // never going below zero. A clean stop with no count left, or any stop with an
                    // exception, is treated as a failure.
                    int expected;
                    do expected = Volatile.Read(ref expectedStops);
                    while (expected != 0 && Interlocked.CompareExchange(ref expectedStops, expected - 1, expected) != expected);
                    if (expected > 0) return;
                }
                Exception error = e.Exception ?? new IOException("Test playback stopped unexpectedly.");
                // Fail wakes a Start that is still waiting, so it throws instead of timing out.
                startup.Fail(error);
                if (!Volatile.Read(ref disposed) && started) failed(error);
            };
        }
        catch { Dispose(); throw; }
    }
    private static MMDevice SelectPhysicalOutput(MMDeviceEnumerator enumerator)
    {
        MMDevice? device = null;
        // On any throw the device opened so far is disposed, since the caller never receives it.
        try
        {
            // The default multimedia endpoint is used unless it is virtual; if it is, the first
            // Active non-virtual render endpoint from the probe is taken instead.
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            if (AudioDeviceDiscovery.IsVirtual(AudioDeviceDiscovery.Describe(device)))
            {
                device.Dispose(); device = null;
                var fallback = AudioDeviceDiscovery.Probe().Endpoints.FirstOrDefault(endpoint =>
                    endpoint.Direction == "render" && endpoint.State == "Active" &&
                    !AudioDeviceDiscovery.IsVirtual(endpoint));
                if (fallback is null)
                    throw new InvalidOperationException(
                        "Connect physical headphones or speakers to use Test Mode.");
                device = enumerator.GetDevice(fallback.Id);
            }
            // This check applies to either choice, because the fallback id is reopened from a
            // separate enumeration.
            if (device.State != DeviceState.Active ||
                device.DataFlow != DataFlow.Render ||
                AudioDeviceDiscovery.IsVirtual(AudioDeviceDiscovery.Describe(device)))
                throw new InvalidOperationException(
                    "Connect physical headphones or speakers to use Test Mode.");
            return device;
        }
        catch { device?.Dispose(); throw; }
    }
    public bool CanReuse
    {
        get
        {
            // CanReuse reruns the full selection, so it is false if another device would now be
            // picked or the mix format changed. It throws if no physical output exists.
            if (disposed || device?.State != DeviceState.Active) return false;
            using var enumerator = new MMDeviceEnumerator();
            using var selected = SelectPhysicalOutput(enumerator);
            using var client = selected.AudioClient;
            return selected.ID == device.ID &&
                   mixFormat.Equals(client.MixFormat);
        }
    }
    /// <summary>
    /// started stays false during startup, so a stop then fails only the wait and not the failed
    /// callback; the state check catches playback that stopped after the wait was released.
    /// </summary>
    public void Start() { started = false; startup.Reset(); playback!.Play(); startup.WaitForStart();
        if (playback.PlaybackState != PlaybackState.Playing)
            throw new IOException("Test playback stopped during startup.");
        started = true; }
    public void Stop() { started = false;
        // The stop is counted before Stop is called, so the handler treats it as expected.
        if (playback?.PlaybackState is PlaybackState.Playing or PlaybackState.Paused)
        { Interlocked.Increment(ref expectedStops); playback.Stop(); } stream.Clear(); }
    public void Add(float[] samples) => stream.Add(samples); public void Clear() => stream.Clear();
    public void Dispose()
    { if (disposed) return; Volatile.Write(ref disposed, true);
        // Stop errors are swallowed, so the remaining objects still get disposed.
        try { playback?.Stop(); } catch { }
        try { playback?.Dispose(); } finally { device?.Dispose(); startup?.Dispose(); playback = null; device = null; } }
}
