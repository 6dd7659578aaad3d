/*
 * Runs a single background worker that captures a physical microphone over WASAPI, converts it to
 * mono, cuts it into 480-sample hops, optionally denoises them with one of two DPDFNet models,
 * blends the result with a delayed dry copy and renders it to the virtual cable endpoint and an
 * optional test monitor. ConfigureAsync, StopAsync and Dispose take turns through one semaphore;
 * ConfigureAsync either keeps the running stream and only re-targets the monitor, or stops the
 * worker and starts a new one, waiting for its ready signal. The worker re-reads the shared
 * configuration on every hop, so mode and profile changes apply without a restart. Status is
 * published through StatusChanged every tenth hop and on errors, and the endpoint probe is cached
 * in static fields that every instance shares.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ZenviVel.Audio;

/// <summary>Owns microphone capture, virtual-device discovery and cancellable WASAPI render lifetime.</summary>
public sealed class WindowsAudioEngine : IDisposable
{
    /// <summary>
    /// Entitlement callback; Entitled treats an exception from it as "not entitled".
    /// </summary>
    readonly Func<bool> canProcess;
    /// <summary>
    /// Lets only one of ConfigureAsync, StopAsync or Dispose run at a time, including the whole
    /// stop-and-restart sequence.
    /// </summary>
    readonly SemaphoreSlim lifecycle = new(1, 1);
    /// <summary>
    /// Set by the worker once the stream exists and cleared in its finally block only if it still
    /// holds that worker's monitor.
    /// </summary>
    HotAudioMonitor? testMonitor;
    string? monitorError;
    CancellationTokenSource? cancellation;
    Task? worker;
    bool disposed;
    /// <summary>
    /// Written by ProbeAudio and read by Publish and ConfigureAsync, so a probe made by any
    /// instance affects all of them.
    /// </summary>
    static bool cachedVirtualDeviceAvailable;
    static AudioSetupProbe? cachedAudioProbe;
    AudioStatus? lastStatus;
    string? lastError;
    /// <summary>
    /// Replaced as a whole record and never mutated; the worker reads it once per hop, so a new
    /// value takes effect on the next 480 samples.
    /// </summary>
    AudioConfiguration configuration = new("", true, false, "auto", false, false, "studio1");
    VirtualAudioRoute? runningRoute;
    string virtualCaptureName = "";

    /// <summary>
    /// With no callback, processing is always allowed.
    /// </summary>
    public WindowsAudioEngine(Func<bool>? canProcess = null) => this.canProcess = canProcess ?? (() => true);
    bool Entitled() { try { return canProcess(); } catch { return false; } }
    public event EventHandler<AudioStatus>? StatusChanged;

    /// <summary>Probes available audio endpoints and caches their result for the running UI.</summary>
    public static AudioSetupProbe ProbeAudio()
    {
        var probe = AudioDeviceDiscovery.Probe();
        // Volatile writes let the worker thread and the UI see the newest probe without taking a
        // lock.
        Volatile.Write(ref cachedAudioProbe, probe);
        Volatile.Write(ref cachedVirtualDeviceAvailable, probe.VirtualDeviceAvailable);
        return probe;
    }

    /// <summary>Builds the virtual playback/capture pair from one endpoint probe.</summary>
    public static VirtualAudioRoute? GetVirtualRoute() => ProbeAudio().VirtualRoute;
    /// <summary>
    /// Each read of this property runs a fresh endpoint probe and refreshes the static cache.
    /// </summary>
    public bool VirtualDeviceAvailable => GetVirtualRoute() is not null;
    public static IReadOnlyList<AudioDeviceInfo> EnumerateMicrophones() => ProbeAudio().Microphones;

    public AudioStatus? LastStatus => Volatile.Read(ref lastStatus);
    public string? LastError => Volatile.Read(ref lastError);
    public bool TestModeEnabled => Volatile.Read(ref configuration).TestMode;

    /// <summary>Refreshes the route of the active monitor output.</summary>
    public void RefreshMonitorRoute() => Volatile.Read(ref testMonitor)?.RefreshRoute();

    public void SetTestMode(bool enabled)
    {
        // Turning the mode on or off clears any earlier monitor error before the new request runs.
        UpdateTestMode(enabled);
        Volatile.Write(ref monitorError, null);
        // The request task is passed to ObserveMonitorRequest so that a failure is swallowed
        // rather than left unobserved.
        ObserveMonitorRequest(Volatile.Read(ref testMonitor)?.Request(enabled));
    }

    void UpdateTestMode(bool enabled)
    {
        // Compare-and-swap loop: if ConfigureAsync replaces the configuration between the read and
        // the write, the loop retries on the new record instead of restoring the stale one with
        // only TestMode changed.
        AudioConfiguration current, next;
        do
        {
            current = Volatile.Read(ref configuration);
            next = current with { TestMode = enabled };
        } while (Interlocked.CompareExchange(ref configuration, next, current) != current);
    }

    void MonitorFailed(HotAudioMonitor monitor, Exception error)
    {
        // Failures from a monitor that is no longer current, such as one from a previous worker,
        // are ignored.
        if (!ReferenceEquals(Volatile.Read(ref testMonitor), monitor))
        {
            return;
        }
        // Test Mode is forced off and the monitor is told to stop, so it stays off until the user
        // turns it on again.
        UpdateTestMode(false);
        ObserveMonitorRequest(monitor.Request(false));
        Volatile.Write(ref monitorError, error.Message);
        var status = LastStatus;
        // Keeps the last meter levels and profile so the UI keeps showing the stream as running,
        // with the monitor error as its message.
        Publish("monitor-error", error.Message, status?.InputLevel ?? 0, status?.OutputLevel ?? 0, status?.ActiveProfile ?? "—", true);
    }

    /// <summary>
    /// Fire-and-forget: the empty catch means this async void method never throws back to the
    /// caller's context.
    /// </summary>
    private static async void ObserveMonitorRequest(Task? request)
    {
        if (request == null)
        {
            return;
        }
        try { await request.ConfigureAwait(false); } catch { }
    }

    async Task ConfigureMonitorAsync(CancellationToken token)
    {
        var monitor = Volatile.Read(ref testMonitor);
        if (monitor is null)
        {
            return;
        }
        // Asks the monitor for the current Test Mode state; the returned task is compared later to
        // tell whether a newer request replaced it.
        var request = monitor.Request(Volatile.Read(ref configuration).TestMode);
        try
        {
            await request.WaitAsync(token).ConfigureAwait(false);
            // A stale error is cleared only when this request is still the latest or Test Mode is
            // now off.
            if (monitor.IsCurrentRequest(request) || !Volatile.Read(ref configuration).TestMode)
            {
                Volatile.Write(ref monitorError, null);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // A failure from a request that was replaced is reported as cancellation, so it
            // neither disables Test Mode nor shows an error.
            if (!monitor.IsCurrentRequest(request))
            {
                throw new OperationCanceledException("Test Mode request was superseded.");
            }
            MonitorFailed(monitor, e);
            throw;
        }
    }

    public Task StartAsync(AudioConfiguration config, CancellationToken token = default) => ConfigureAsync(config, token);

    /// <summary>Changes mode/profile without a device or upstream glitch when the virtual pair is unchanged.</summary>
    public async Task ConfigureAsync(AudioConfiguration config, CancellationToken token = default)
    {
        TaskCompletionSource ready;
        CancellationToken streamToken;
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The mode is checked before any state changes, so an invalid call leaves the running
            // stream untouched.
            if (config.PerformanceMode is not ("auto" or "quality" or "efficient"))
            {
                throw new ArgumentException("Unknown performance mode.");
            }
            // The old configuration is kept so ReusesStream can compare old and new settings after
            // the field is replaced.
            var previous = configuration;
            Volatile.Write(ref configuration, config);
            var observed = Volatile.Read(ref cachedAudioProbe);
            var current = worker;
            bool wasRunning = current != null && !current.IsCompleted;
            if (wasRunning)
            {
                // Endpoints and actual input are intentionally reusable across processing changes.
                if (VirtualAudioRouteHealth.SameEndpoints(Volatile.Read(ref runningRoute), observed?.VirtualRoute)
                    && previous.ReusesStream(config))
                {
                    await ConfigureMonitorAsync(token).ConfigureAwait(false);
                    return;
                }
            }
            // Every other path fully stops the old worker first, so two workers never open the
            // same devices.
            await StopCore().ConfigureAwait(false);
            // Only a previously running stream fails here; on a fresh start the worker's own probe
            // throws and faults the ready task.
            if (wasRunning && observed is { VirtualRoute: null })
            {
                Publish("error", observed.Message, 0, 0, "—", false);
                throw new InvalidOperationException(observed.Message);
            }
            cancellation = new CancellationTokenSource();
            // RunContinuationsAsynchronously keeps this method's continuation off the worker
            // thread when the worker calls TrySetResult, so the audio loop is not blocked.
            ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            streamToken = cancellation.Token;
            // LongRunning asks for a dedicated thread because Run blocks on the capture queue for
            // the whole lifetime of the stream.
            worker = Task.Factory.StartNew(() => Run(config, ready, streamToken), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // The caller's token only limits the wait; if the wait fails or is cancelled, the
            // half-started worker is stopped before the exception is rethrown.
            try { await ready.Task.WaitAsync(token).ConfigureAwait(false); }
            catch { await StopCore().ConfigureAwait(false); throw; }
            await ConfigureMonitorAsync(token).ConfigureAwait(false);
        }
        finally { lifecycle.Release(); }
    }

    public async Task StopAsync()
    {
        // Not cancellable: a stop always waits its turn and runs to completion.
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCore().ConfigureAwait(false);
            Publish("stopped", "Microphone processing stopped.", 0, 0, "—", false);
        }
        finally { lifecycle.Release(); }
    }

    async Task StopCore()
    {
        // Cancelling first ends the worker's queue loop; the monitor is then asked to go silent
        // without waiting for it.
        cancellation?.Cancel();
        ObserveMonitorRequest(Volatile.Read(ref testMonitor)?.Request(false));
        Volatile.Write(ref monitorError, null);
        // Cancellation from the worker is expected here; any other exception from the task
        // propagates to the caller.
        if (worker is not null) try { await worker.ConfigureAwait(false); } catch (OperationCanceledException) { }
        // The token source is disposed only after the worker that uses its token has finished.
        worker = null; cancellation?.Dispose(); cancellation = null;
    }

    private void Publish(string state, string message, double input, double output, string profile, bool running)
    {
        // Only running statuses are checked against the cached probe; an unhealthy route turns
        // them into "route-blocked" with the health message.
        if (running)
        {
            var route = Volatile.Read(ref runningRoute);
            if (route != null)
            {
                var observed = Volatile.Read(ref cachedAudioProbe);
                if (observed != null)
                {
                    var health = VirtualAudioRouteHealth.ForRunningRoute(route, observed);
                    if (!health.Ready)
                    {
                        state = "route-blocked";
                        message = health.Message;
                    }
                }
            }
        }
        // The device is reported as available when a stream is running or the last probe found the
        // virtual device.
        var status = new AudioStatus(state, message, input, output, profile,
            running || Volatile.Read(ref cachedVirtualDeviceAvailable), running, virtualCaptureName);
        Volatile.Write(ref lastStatus, status);
        // lastError is set by the three error states and cleared only by a healthy running status,
        // so "stopped" keeps the last error.
        if (state == "error" || state == "route-blocked" || state == "monitor-error")
        {
            Volatile.Write(ref lastError, message);
        }
        else if (running)
        {
            Volatile.Write(ref lastError, null);
        }
        var handlers = StatusChanged; if (handlers is null) return;
        // Each handler is called separately, so one that throws does not stop the others or break
        // the audio thread that publishes.
        foreach (EventHandler<AudioStatus> handler in handlers.GetInvocationList()) try { handler.Invoke(this, status); } catch { }
    }

    void Run(AudioConfiguration initial, TaskCompletionSource ready, CancellationToken token)
    {
        virtualCaptureName = "";
        Volatile.Write(ref runningRoute, null);
        WasapiCapture? input = null; WasapiOut? cable = null; MMDevice? render = null, source = null;
        HotAudioMonitor? monitor = null; DpdfModelSet? models = null;
        var chunks = new AudioCaptureQueue();
        Exception? streamFailure = null;
        // Set to 1 in the finally block so device callbacks raised during teardown are not
        // recorded as stream failures.
        int stopping = 0;
        // Only the first failure is kept; completing the queue ends the read loop, after which the
        // stored failure is rethrown.
        void Fail(Exception error)
        {
            if (Volatile.Read(ref stopping) != 0)
            {
                return;
            }
            Interlocked.CompareExchange(ref streamFailure, error, null);
            chunks.Complete();
        }
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // The worker probes again itself rather than trusting the cache, so the route it opens
            // matches the current endpoints.
            var observed = ProbeAudio();
            var route = observed.VirtualRoute ?? throw new InvalidOperationException(observed.Message);
            Volatile.Write(ref runningRoute, route);
            virtualCaptureName = route.CaptureName;
            render = enumerator.GetDevice(route.RenderId);
            var inputId = AudioInputSelectionPolicy.ResolveInputId(initial.InputDeviceId, observed.Microphones);
            if (inputId.Length == 0)
            {
                throw new InvalidOperationException(initial.InputDeviceId.Length == 0
                    ? "Connect or enable a physical microphone in Windows Sound settings. Check Settings → Privacy & security → Microphone and allow desktop apps to access it."
                    : "Choose an available physical microphone.");
            }
            source = enumerator.GetDevice(inputId);
            // Inactive, non-capture and virtual endpoints are refused, so the cable's own capture
            // side cannot be fed back into itself.
            if (source.State != DeviceState.Active || source.DataFlow != DataFlow.Capture || AudioDeviceDiscovery.IsVirtual(AudioDeviceDiscovery.Describe(source)))
            {
                throw new InvalidOperationException("Choose an available physical microphone.");
            }
            // Compatibility mode uses larger buffers: 100 ms for capture and render instead of 20
            // ms and 40 ms.
            input = new WasapiCapture(source, true, initial.CompatibilityMode ? 100 : 20);
            var inputToMono = new MonoConverter(input.WaveFormat);
            var latency = initial.CompatibilityMode ? 100 : 40;
            // The cable output is built in the render endpoint's mix format; the audio client is
            // disposed once the format is read.
            WaveFormat mixFormat; using (var client = render.AudioClient) mixFormat = client.MixFormat;
            var cableStream = new ElasticOutput(mixFormat);
            cable = new WasapiOut(render, AudioClientShareMode.Shared, true, latency);
            cable.Init(cableStream.ToWaveProvider());
            cable.PlaybackStopped += (_, e) => { if (!token.IsCancellationRequested) Fail(e.Exception ?? new IOException("Virtual cable playback stopped unexpectedly.")); };

            // The predicate lets the monitor play only while the stream is alive, has no failure,
            // Test Mode is on and the user is entitled.
            monitor = new HotAudioMonitor(
                (allowed, failed) => new WasapiMonitorOutput(allowed, latency, failed),
                () => !token.IsCancellationRequested && Volatile.Read(ref stopping) == 0 && Volatile.Read(ref streamFailure) is null && Volatile.Read(ref configuration).TestMode && Entitled());
            Volatile.Write(ref testMonitor, monitor);
            // A non-null local is captured so the handler can match the failing monitor against
            // testMonitor.
            var activeMonitor = monitor;
            monitor.Failed += e => { if (!token.IsCancellationRequested && Volatile.Read(ref stopping) == 0 && Volatile.Read(ref streamFailure) == null) MonitorFailed(activeMonitor, e); };

            var directory = Path.Combine(AppContext.BaseDirectory, "Assets", "DPDFNet");
            models = new DpdfModelSet(directory);
            var activeEfficient = initial.PerformanceMode == "efficient";
            var targetEfficient = activeEfficient;
            // Loads the starting model up front; in the loop TryGet can return null, which is
            // reported as "preparing".
            if (initial.Enabled && Entitled()) models.Get(activeEfficient);

            var warm = 0; var fade = 0; int fill = 0;
            float[] inputHop = new float[480], result = new float[480], other = new float[480];
            var meters = new AudioMeterWindow();
            // The dry path is delayed by 2400 samples, five 480-sample hops, so it lines up with
            // the processed signal when the two are blended.
            var dry = new Queue<float>(Enumerable.Repeat(0f, 2400)); // DPDFNet latency
            // Five hops must pass after processing starts before the wet mix target rises above
            // zero.
            var wasProcessing = false; float mix = 0f; var warmup = 5;
            var hops = 0;
            var performance = new PerformanceController();
            var battery = new WindowsPowerStatus();
            var studioProfiles = new StudioVoiceProfilesProcessor(initial.StudioVoiceProfile);
            performance.Update(initial.PerformanceMode, 0, false, false);

            input.DataAvailable += (_, e) =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // A full queue stops the stream with an error instead of silently dropping audio.
                if (!chunks.TryAdd(e.Buffer, e.BytesRecorded))
                {
                    Fail(new IOException("Audio processing could not keep up. Choose Efficient mode or close other CPU-intensive applications."));
                }
            };
            input.RecordingStopped += (_, e) => { if (!token.IsCancellationRequested) Fail(e.Exception ?? new IOException("Microphone capture stopped unexpectedly.")); };
            cable.Play(); input.StartRecording();
            // Signalled only after both devices have started; ConfigureAsync waits on this before
            // it returns.
            ready.TrySetResult();
            var lowPower = false;
            // Collects mono samples and runs one processing hop every 480 samples.
            void processSample(float sample)
            {
                    inputHop[fill++] = sample;
                    if (fill < 480) return;
                    fill = 0; var started = System.Diagnostics.Stopwatch.GetTimestamp();
                    token.ThrowIfCancellationRequested();
                    if (Volatile.Read(ref streamFailure) is { } failed) throw failed;
                    var config = Volatile.Read(ref configuration);
                    var entitled = Entitled();
                    var enabled = config.Enabled && entitled;
                    // Losing entitlement drops straight to the dry signal instead of fading out.
                    if (!entitled) mix = 0f;
                    performance.Update(config.PerformanceMode, 0, false, false);
                    var efficient = performance.Efficient;
                    // Model selection follows the performance controller only while idle; during
                    // processing a change goes through the crossfade below.
                    if (!wasProcessing && mix == 0f) activeEfficient = targetEfficient = efficient;
                    var requestedModel = (enabled || mix > 0f) ? models.TryGet(activeEfficient) : null;
                    var processing = (enabled || mix > 0f) && requestedModel != null;
                    var preparing = enabled && !processing;
                    // Model switch: the candidate runs in parallel for 100 hops to warm up, then a
                    // per-sample crossfade over 9600 samples (20 hops) moves to it. For example,
                    // after 4800 faded samples each output is halfway between the two models; at
                    // 9600 the new model becomes active.
                    if (processing && efficient != activeEfficient && targetEfficient == activeEfficient)
                    {
                        var candidate = models.TryGet(efficient);
                        if (candidate != null) { candidate.Reset(); targetEfficient = efficient; warm = 100; fade = 0; }
                    }
                    // On entering processing, all switch and warmup state is reset so each start
                    // begins from the dry signal.
                    if (processing && !wasProcessing) { models.ResetReady(); targetEfficient = activeEfficient; fade = warm = 0; warmup = 5; mix = 0f; }
                    if (processing)
                    {
                        requestedModel!.Process(inputHop, result);
                        if (targetEfficient != activeEfficient)
                        {
                            models.Get(targetEfficient).Process(inputHop, other);
                            if (warm > 0) warm--;
                            else
                            {
                                for (int i = 0; i < 480; i++) result[i] += Math.Min(1f, ++fade / 9_600f) * (other[i] - result[i]);
                                if (fade >= 9_600) activeEfficient = targetEfficient;
                            }
                        }
                    }
                    // Short-circuiting means warmup counts down only while processing is enabled;
                    // values 5 to 1 give 0, so the target first becomes 1 on the sixth hop.
                    float target = enabled && processing && warmup-- <= 0 ? 1f : 0f;
                    for (int i = 0; i < 480; i++)
                    {
                        dry.Enqueue(inputHop[i]); var heldDry = dry.Dequeue();
                        // The mix moves at most 1/960 per sample, so a full 0-to-1 ramp takes 960
                        // samples, two hops.
                        mix += Math.Clamp(target - mix, -1f / 960, 1f / 960);
                        // Linear blend between the delayed dry sample and the model output,
                        // clamped to [-1, 1].
                        result[i] = Math.Clamp(heldDry + mix * (result[i] - heldDry), -1f, 1f);
                    }
                    studioProfiles.Process(result, config.StudioVoice, entitled, config.StudioVoiceProfile);
                    // wasProcessing stays true while the mix fades out after disabling, so the
                    // model keeps feeding the fade.
                    meters.Add(inputHop, result); wasProcessing = processing && (enabled || mix > 0f);
                    cableStream.Add(result);
                    monitor!.Add(result);
                    // Processing time as a fraction of a 10 ms hop; 4 ms of work gives 0.4.
                    var elapsed = (double)(System.Diagnostics.Stopwatch.GetTimestamp() - started) / System.Diagnostics.Stopwatch.Frequency / 0.010;
                    // Load is reported as full processing only when enabled and no model switch is
                    // in progress.
                    performance.Update(config.PerformanceMode, elapsed, enabled && processing && targetEfficient == activeEfficient, lowPower);
                    // Every tenth hop, about 100 ms, the meters are read and reset and a status is
                    // published.
                    if (++hops % 10 == 0)
                    {
                        var (input, output) = meters.ReadAndReset();
                        var baseStatus = !entitled ? "License required for noise cancellation, Studio Voice and Test Mode. Raw microphone audio continues to the virtual cable."
                            : preparing ? "Preparing noise cancellation. Microphone audio continues to the virtual cable."
                            : enabled ? "Noise cancellation active. Select " + route.CaptureName + " in your call app."
                            : "Noise cancellation bypassed. Microphone audio still flows to " + route.CaptureName + ".";
                        var status = config.StudioVoice && entitled
                            ? preparing ? "Studio Voice active. Preparing noise cancellation. Select " + route.CaptureName + " in your call app."
                            : enabled ? "Noise cancellation and Studio Voice active. Select " + route.CaptureName + " in your call app."
                            : "Studio Voice active. Select " + route.CaptureName + " in your call app."
                            : baseStatus;
                        string? currentMonitorError = Volatile.Read(ref monitorError);
                        // A pending monitor error overrides both the state and the message.
                        Publish(currentMonitorError != null ? "monitor-error"
                            : preparing ? "preparing" : "running",
                            currentMonitorError ?? status, input, output,
                            activeEfficient ? "Efficient" : "Quality", true);
                    }
            }
            // Blocks until the queue is completed or the token is cancelled; each chunk goes back
            // to the queue even if processing throws.
            foreach (var chunk in chunks.ReadAll(token))
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // The battery-saver state is read once per chunk and fed to the controller on
                    // later hops.
                    lowPower = battery.BatterySaverEnabled;
                    inputToMono.Convert(chunk.Buffer.AsSpan(0, chunk.Count), processSample);
                }
                finally { chunks.Return(chunk); }
            }
            // The loop only ends on cancellation or failure; any other end counts as an error.
            token.ThrowIfCancellationRequested();
            if (Volatile.Read(ref streamFailure) is { } capturedFailure)
            {
                throw capturedFailure;
            }
            throw new IOException("Audio capture ended unexpectedly.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { ready.TrySetCanceled(token); }
        catch (Exception e)
        {
            // Once ready has already succeeded this does nothing, and the failure reaches the UI
            // only through Publish.
            ready.TrySetException(e);
            // The HRESULT this check matches gets guidance on Windows microphone privacy settings
            // instead of the raw message.
            string message = e is System.Runtime.InteropServices.COMException { HResult: unchecked((int)0x80070005) }
                ? "Microphone access was denied. Open Windows Settings → Privacy & security → Microphone, allow microphone access and let desktop apps access your microphone, then retry." : e.Message;
            Publish("error", message, 0, 0, "—", false);
        }
        finally
        {
            // The flag is set before devices are stopped, so their stop callbacks do not call
            // Fail.
            Volatile.Write(ref stopping, 1);
            chunks.Complete();
            try { input?.StopRecording(); } catch { }
            try { cable?.Stop(); } catch { }
            // Clears the shared monitor only if it is still this worker's, leaving a newer
            // worker's monitor in place.
            Interlocked.CompareExchange(ref testMonitor, null, monitor);
            // Release swallows exceptions, so every resource is still disposed even if one of them
            // throws.
            Release(monitor);
            Release(input);
            Release(cable);
            Release(chunks);
            Release(models);
            Release(source);
            Release(render);
            Volatile.Write(ref runningRoute, null);
        }
    }

    private static void Release(IDisposable? resource) { try { resource?.Dispose(); } catch { } }
    public void Dispose()
    {
        // Blocks synchronously until any configure or stop in progress is finished; calls after
        // the first return at once.
        lifecycle.Wait();
        try
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            StopCore().GetAwaiter().GetResult();
        }
        finally { lifecycle.Release(); }
    }
}
