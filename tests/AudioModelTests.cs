/*
 * Checks the device and lifecycle rules around the virtual microphone route by feeding them
 * hand-built endpoint lists instead of real hardware. Layout turns short words into VB-Audio cable
 * pairs, a real microphone or another virtual input. Probe runs AudioDeviceDiscovery.Analyze on
 * that list, so each test states its setup as a short string. The naming tests pass in the probe
 * and the write as delegates, which lets them swap the endpoint list after a write or make the
 * write throw. The maintenance test also injects a clock that it moves by hand.
 */
using ZenviVel.Audio;
using ZenviVel.Services;

namespace ZenviVel.Tests;

public class AudioModelTests
{
    /// <summary>
    /// Error code the naming result is expected to carry when the writer throws
    /// UnauthorizedAccessException, and the code that stops the maintenance retries.
    /// </summary>
    private const int AccessDenied = -2147024891;

    /// <summary>
    /// Builds one cable endpoint whose friendly name is the description plus the driver suffix. A
    /// render end reads "CABLE Input (VB-Audio Virtual Cable)", and a capture end given the
    /// description "ZenviVel" reads "ZenviVel (VB-Audio Virtual Cable)". The controller argument
    /// ties a render end and a capture end into one pair.
    /// </summary>
    private static AudioEndpointInfo Cable(string id, string direction, string controller, string description = "") =>
        new(id, (description.Length > 0 ? description : direction == "render" ? "CABLE Input" : "CABLE Output") + " (VB-Audio Virtual Cable)",
            direction, "Active", description.Length > 0 ? description : direction == "render" ? "CABLE Input" : "CABLE Output",
            "VB-Audio Virtual Cable", controller, "");

    /// <summary>
    /// Splits the layout on spaces and joins the endpoints of each word, so "route second mic"
    /// yields two cable pairs, on controllers a and b, plus one microphone. An unknown word adds
    /// nothing. "muted" and "silent" keep the pair but mute the capture end or set the playback
    /// volume to zero.
    /// </summary>
    private static AudioEndpointInfo[] Layout(string layout) => layout.Split(' ').SelectMany(part => part switch
    {
        "route" => new[] { Cable("r1", "render", "a"), Cable("c1", "capture", "a") },
        "named" => [Cable("r1", "render", "a"), Cable("c1", "capture", "a", "ZenviVel")],
        "second" => [Cable("r2", "render", "b"), Cable("c2", "capture", "b")],
        "render" => [Cable("r1", "render", "a")],
        "muted" => [Cable("r1", "render", "a"), Cable("c1", "capture", "a") with { Muted = true }],
        "silent" => [Cable("r1", "render", "a") with { VolumeScalar = 0f }, Cable("c1", "capture", "a")],
        "mic" => [new AudioEndpointInfo("m1", "Headset", "capture", "Active", "Microphone", "Realtek Audio", "x", "")],
        "virtual" => [new AudioEndpointInfo("v1", "VoiceMeeter Output", "capture", "Active", "VoiceMeeter Output", "VB-Audio VoiceMeeter VAIO", "y", "")],
        _ => Array.Empty<AudioEndpointInfo>()
    }).ToArray();

    private static AudioSetupProbe Probe(string layout) => AudioDeviceDiscovery.Analyze(Layout(layout));

    /// <summary>
    /// Each row names the expected probe state and a fragment of its message. The blocked rows
    /// expect the message to name either the muted recording end or the playback end set to zero
    /// volume.
    /// </summary>
    [Theory]
    [InlineData("route mic virtual", "ready", "Select CABLE Output (VB-Audio Virtual Cable)")]
    [InlineData("route second mic", "virtual-device-ambiguous", "More than one")]
    [InlineData("render mic", "virtual-device-incomplete", "not both active")]
    [InlineData("muted mic", "route-blocked", "muted CABLE Output (VB-Audio Virtual Cable) (recording)")]
    [InlineData("silent mic", "route-blocked", "CABLE Input (VB-Audio Virtual Cable) (playback) to zero volume")]
    public void AnalyzeJudgesTheCableRoute(string layout, string state, string message)
    {
        var probe = Probe(layout);
        Assert.Equal(state, probe.State);
        Assert.Contains(message, probe.Message);
        // VirtualRouteReady is expected only when the state is ready.
        Assert.Equal(state == "ready", probe.VirtualRouteReady);
        // Every row lists only the Headset as a microphone, so cable capture ends and the
        // VoiceMeeter input are kept out of the list.
        Assert.Equal(new[] { new AudioDeviceInfo("m1", "Headset", true) }, probe.Microphones);
    }

    [Theory]
    [InlineData("route mic", true, "ready")]
    [InlineData("second mic", false, "route-changed")]
    [InlineData("mic", false, "route-changed")]
    [InlineData("muted mic", false, "route-blocked")]
    public void RunningRouteFollowsTheNewestProbe(string newest, bool ready, string state)
    {
        // The running route comes from a healthy "route mic" probe and is judged against a newer
        // probe. A pair with other ids, or no pair at all, counts as route-changed, while the same
        // pair muted counts as route-blocked.
        var health = VirtualAudioRouteHealth.ForRunningRoute(Probe("route mic").VirtualRoute!, Probe(newest));
        Assert.Equal((ready, state), (health.Ready, health.State));
    }

    [Fact]
    public void UnpluggedSavedMicrophoneStaysListedAsUnavailable()
    {
        // The saved id "gone" is not among the available devices. It is expected after the default
        // entry and the available Headset, still under its saved name but marked unavailable.
        var shown = AudioInputSelectionPolicy.DisplayDevices("gone", "USB Mic", [new("m1", "Headset", true)], "System Default", "Selected microphone");
        Assert.Equal([new("", "System Default"), new("m1", "Headset", true), new("gone", "USB Mic") { IsAvailable = false }], shown);
        // An unavailable saved choice resolves to the empty id, and the empty id resolves to the
        // available Headset, m1.
        Assert.Equal("", AudioInputSelectionPolicy.ResolveInputId("gone", shown));
        Assert.Equal("m1", AudioInputSelectionPolicy.ResolveInputId("", shown));
    }

    [Theory]
    [InlineData("", "route mic", "")]
    [InlineData("gone", "route mic", "Microphone disconnected.")]
    [InlineData("", "route", "Connect a microphone.")]
    [InlineData("", "mic", "Virtual microphone unavailable. Open Settings.")]
    [InlineData("", "route second mic", "More than one base VB-CABLE route")]
    [InlineData("", "render mic", "VB-CABLE is installed")]
    public void AvailabilityErrorNamesWhatIsMissing(string preferred, string layout, string expected)
    {
        var error = AudioInputSelectionPolicy.AvailabilityError(preferred, Probe(layout));
        // An empty expectation means no error at all. Otherwise only the start of the message is
        // compared, and the error text serves as the assertion's failure message.
        Assert.True(expected.Length == 0 ? error.Length == 0 : error.StartsWith(expected), error);
    }

    [Fact]
    public async Task NamingRenamesAndVerifiesTheCable()
    {
        var endpoints = Layout("route mic");
        var written = new List<string>();
        // The writer records each write and then swaps the endpoint list to the named layout, so
        // the check after the write sees the new name. Exactly one write, to capture end c1, is
        // expected.
        var result = await VirtualMicrophoneNaming.EnsureAsync(() => AudioDeviceDiscovery.Analyze(endpoints),
            (id, name) => { written.Add(id + "=" + name); endpoints = Layout("named mic"); });
        Assert.Equal(["c1=ZenviVel"], written);
        Assert.Equal(("ready", true, "ZenviVel (VB-Audio Virtual Cable)"), (result.Status, result.Verified, result.CaptureName));
    }

    [Fact]
    public async Task NamingReportsTheWritersError()
    {
        // The writer's UnauthorizedAccessException is expected back as an unverified
        // needs_attention result, not as a thrown exception. That result carries the AccessDenied
        // code and a message ending with the exception's message.
        var result = await VirtualMicrophoneNaming.EnsureAsync(() => Probe("route mic"), (_, _) => throw new UnauthorizedAccessException("Denied."));
        Assert.Equal(("needs_attention", false, AccessDenied), (result.Status, result.Verified, result.ErrorCode));
        Assert.EndsWith("Denied.", result.Message);
    }

    [Fact]
    public async Task NamingSkipsTheWriteWhenAlreadyNamed()
    {
        // The writer throws if it is called, so a ready, verified result shows that an already
        // named capture end is left alone.
        var result = await VirtualMicrophoneNaming.EnsureAsync(() => Probe("named mic"), (_, _) => throw new InvalidOperationException());
        Assert.Equal(("ready", true), (result.Status, result.Verified));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(AccessDenied)]
    public async Task NameMaintenanceBacksOffAndStopsOnAccessDenied(int errorCode)
    {
        // Hand-moved clock read by the maintenance object; each step below sets it before one
        // repair attempt.
        var now = 0L;
        var calls = 0;
        var maintenance = new VirtualMicrophoneNameMaintenance(() => now);
        Task<VirtualMicrophoneNamingResult> Repair(CancellationToken _)
        {
            calls++;
            return Task.FromResult(new VirtualMicrophoneNamingResult("needs_attention", "", true, "", false, errorCode));
        }
        // Ordinary failures retry at 15,000 and again at 45,000, a wait of 15,000 followed by
        // 30,000, so the call count goes 1, 1, 2, 2, 3. After an AccessDenied failure no further
        // attempt is made.
        var expected = errorCode == AccessDenied ? new[] { 1, 1, 1, 1, 1 } : [1, 1, 2, 2, 3];
        var seen = new List<int>();
        // Each time sits just before or exactly on a retry boundary, so a wait off by one would
        // change the counts.
        foreach (var at in new[] { 0L, 14_999, 15_000, 44_999, 45_000 })
        {
            now = at;
            await maintenance.TryRepairAsync(Probe("route mic"), Repair);
            seen.Add(calls);
        }
        Assert.Equal(expected, seen);
    }

    [Theory]
    [InlineData(true, 0, false)]
    [InlineData(false, 1, false)]
    [InlineData(true, 1, true)]
    [InlineData(false, 0, true)]
    public async Task NamingClientReadsTheChildResult(bool verified, int exitCode, bool throws)
    {
        // A double-dollar raw string keeps single braces as JSON, while the doubled braces
        // interpolate the Verified flag.
        var json = $$"""{"Status":"ready","Message":"m","DriverAvailable":true,"CaptureName":"ZenviVel","Verified":{{(verified ? "true" : "false")}}}""";
        // Runs a shell child that prints the JSON line and exits with the chosen code, under a
        // five-second limit.
        var run = MicrophoneNamingClient.RunAsync("/bin/sh", ["-c", $"echo '{json}'; exit {exitCode}"],
            TimeSpan.FromSeconds(5), CancellationToken.None);
        // The rows expect an IOException whenever the exit code and Verified disagree. Exit 0 must
        // come with Verified true, and a non-zero exit with Verified false.
        if (throws) { await Assert.ThrowsAsync<IOException>(() => run); return; }
        var result = await run;
        Assert.Equal(verified, result.Verified);
        Assert.Equal("ZenviVel", result.CaptureName);
    }

    [Fact]
    public void LifecycleGateRunsOnlyWhenInitialisedIdleAndNotStopped()
    {
        var gate = new AudioLifecycleGate();
        var seen = new List<bool> { gate.CanRun };
        // Steps through initialisation, a setup span, suspend and resume, then stop and a late
        // resume, reading CanRun after each step.
        foreach (var step in new Action[] { gate.CompleteInitialization, gate.BeginSetup, gate.EndSetup, gate.Suspend, gate.Resume, gate.Stop, gate.Resume })
        {
            step();
            seen.Add(gate.CanRun);
        }
        // The leading false is the state before initialisation; the final false shows that Resume
        // does not undo Stop.
        Assert.Equal([false, true, false, true, false, true, false, false], seen);
    }

    [Fact]
    public void TestModeErrorsAreLabelled()
    {
        // An empty error stays empty even in Test Mode, and outside Test Mode the text passes
        // through unchanged.
        Assert.Equal("", AudioErrorText.Display("", "en", true));
        Assert.Equal("Boom.", AudioErrorText.Display("Boom.", "en", false));
        Assert.Contains("Test Mode", AudioErrorText.Display("Boom.", "en", true));
    }

    [Fact]
    public async Task EngineRefusesUnknownModeAndFailsOffWindows()
    {
        using var engine = new WindowsAudioEngine();
        // The unknown performance mode "turbo" is refused with ArgumentException on every
        // platform, before the early return below.
        await Assert.ThrowsAsync<ArgumentException>(() => engine.ConfigureAsync(new("", true, false, "turbo", false, false, "studio1")));
        // The remaining checks only hold where the Windows audio stack is absent.
        if (OperatingSystem.IsWindows()) return;
        await Assert.ThrowsAnyAsync<Exception>(() => engine.ConfigureAsync(new("", true, false, "auto", false, false, "studio1")));
        // After the failed configure, the engine is expected to report the error state and not be
        // running.
        Assert.Equal(("error", false), (engine.LastStatus?.State, engine.LastStatus?.Running == true));
    }
}
