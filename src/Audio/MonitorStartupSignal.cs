/*
 * Wraps a sample source so a caller can block until playback has really pulled audio. The second
 * Read call, or a reported failure, releases WaitForStart. WaitForStart throws an IOException on
 * timeout (three seconds by default) and rethrows a recorded failure wrapped in one. Reset must
 * run before each new start.
 */
using NAudio.Wave;
namespace ZenviVel.Audio;
internal sealed class MonitorStartupSignal(ISampleProvider source) : ISampleProvider, IDisposable
{
    private readonly ISampleProvider source = source;
    private readonly ManualResetEventSlim ready = new();
    private Exception? failure; private int reads;
    public WaveFormat WaveFormat => source.WaveFormat;
    internal bool IsReady => ready.IsSet;
    public void Reset() { ready.Reset(); Volatile.Write(ref failure, null); Volatile.Write(ref reads, 0); }
    public int Read(float[] buffer, int offset, int count)
    {
        var produced = source.Read(buffer, offset, count);
        // The counter stops rising at two, so ready is set once per Reset, on the second pull; a
        // single pull does not count as a start.
        if (Volatile.Read(ref reads) < 2 && Interlocked.Increment(ref reads) == 2) ready.Set();
        return produced;
    }
    public void Fail(Exception error) { Volatile.Write(ref failure, error); ready.Set(); }
    public void WaitForStart(TimeSpan? timeout = null)
    {
        if (!ready.Wait(timeout ?? TimeSpan.FromSeconds(3)))
            throw new IOException("Test playback did not start. Reconnect physical headphones or speakers and try Test Mode again.");
        if (Volatile.Read(ref failure) is { } error) throw new IOException(error.Message, error);
    }
    public void Dispose() => ready.Dispose();
}
