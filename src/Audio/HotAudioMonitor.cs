/*
 * Runs Test Mode output changes as one chain of thread-pool continuations, so Apply, Refresh and
 * Release never overlap. Each Request raises a counter and queues an action that acts only if no
 * later request has arrived, so a burst of toggles collapses to the last one. Hops pass through
 * Add to the current output while it is started, and an output's error reaches Failed only while
 * that output is current and playing.
 */
namespace ZenviVel.Audio;

/// <summary>Keeps the Test Mode output ready between uses and applies the newest request, one at a time, off the caller's thread.</summary>
internal sealed class HotAudioMonitor(Func<Func<bool>, Action<Exception>, IAudioMonitorOutput> create, Func<bool> allowed) : IDisposable
{
    readonly object gate = new();
    Task tail = Task.CompletedTask, latest = Task.CompletedTask;
    int requests;
    bool wanted, disposed;
    volatile bool started;
    volatile IAudioMonitorOutput? output;

    public event Action<Exception>? Failed;

    public Task Request(bool enabled)
    {
        lock (gate)
        {
            if (disposed) return Task.CompletedTask;
            var request = ++requests;
            // The returned task faults if starting the output throws; IsCurrentRequest lets
            // callers ignore the outcome of superseded requests.
            return latest = Enqueue(() => { if (request == Volatile.Read(ref requests)) Apply(enabled); });
        }
    }

    public bool IsCurrentRequest(Task request) => ReferenceEquals(request, Volatile.Read(ref latest));

    public void RefreshRoute()
    {
        lock (gate)
        {
            if (!disposed) Enqueue(Refresh);
        }
    }

    public void Add(float[] hop)
    {
        if (started) output?.Add(hop);
    }

    public void Dispose()
    {
        Task last;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            // Raising the counter turns every still-queued Apply into a no-op before the final
            // Release.
            requests++;
            last = Enqueue(Release);
        }
        last.Wait();
    }

    /// <summary>
    /// ContinueWith runs each action even when the one before it faulted, so one failure does not
    /// block later requests.
    /// </summary>
    Task Enqueue(Action action) => tail = tail.ContinueWith(_ => action(), TaskScheduler.Default);

    void Apply(bool enable)
    {
        wanted = enable;
        if (!enable)
        {
            started = false;
            output?.Stop();
            return;
        }
        var reuse = output?.CanReuse == true;
        if (reuse && started) return;
        if (!reuse) Replace();
        Start();
    }

    void Refresh()
    {
        try
        {
            // Returns when there is no output too, since a null CanReuse is not false.
            if (output?.CanReuse != false) return;
            Replace();
            if (wanted) Start();
        }
        catch (Exception e)
        {
            Release();
            if (wanted) Failed?.Invoke(e);
        }
    }

    void Replace()
    {
        Release();
        IAudioMonitorOutput? created = null;
        // The check against created ignores late errors from an output that has since been
        // replaced.
        created = create(allowed, e => { if (started && output == created) Failed?.Invoke(e); });
        output = created;
    }

    void Start()
    {
        try
        {
            output!.Start();
            started = true;
        }
        catch
        {
            Release();
            throw;
        }
    }

    void Release()
    {
        started = false;
        output?.Dispose();
        output = null;
    }
}
