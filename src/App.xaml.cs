/*
 * Runs the app's lifecycle. OnStartup checks the command-line switches and may run one-shot helper
 * modes (microphone naming check, setup or driver actions, audio probe, quit signal), each ending
 * with an exit code; otherwise it starts a single tray-resident instance. A named mutex detects a
 * second launch, which signals the named show event and exits, while the first instance waits on
 * the show and quit events through thread-pool registrations that post back to the dispatcher.
 * Power transitions, update installation and shutdown all take _powerTransition, so suspend,
 * resume, install and stop run one at a time. RequestQuit runs once, stops the model, releases
 * every handle and shuts down, and failures go to a size-capped log.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Forms = System.Windows.Forms;
using ZenviVel.Audio;
using ZenviVel.Services;
using ZenviVel.ViewModels;
using ZenviVel.Views;
using Microsoft.Win32;
using System;
using System.IO;

namespace ZenviVel;

public partial class App
{
    /// <summary>
    /// Named mutex created by the first instance and kept until RequestQuit disposes it.
    /// </summary>
    Mutex? _instance;
    EventWaitHandle? _showPanel;
    RegisteredWaitHandle? _showRegistration;
    EventWaitHandle? _quitEvent;
    RegisteredWaitHandle? _quitRegistration;
    NotifyIcon? _tray;
    MainViewModel? _model;
    MainWindow? _panel;
    /// <summary>
    /// Set only by RequestQuit on the dispatcher thread; the entry points check it so nothing is
    /// shown, resumed or reinstalled once shutdown has begun.
    /// </summary>
    bool _quitting;
    /// <summary>
    /// One-slot gate serialising suspend, resume, update install and stop on the model.
    /// </summary>
    readonly SemaphoreSlim _powerTransition = new(1, 1);

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Contains("--ensure-microphone-name"))
        {
            VirtualMicrophoneNamingResult result;
            try { result = await VirtualMicrophoneNaming.EnsureWindowsAsync(); }
            catch (Exception error)
            {
                // A thrown error becomes an unverified result, so the process exits with 1.
                result = new VirtualMicrophoneNamingResult("needs_attention", error.Message, false, "", false, null);
            }
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(result));
            Shutdown(result.Verified ? 0 : 1);
            return;
        }
        if (e.Args.Contains("--setup-prerequisites") || e.Args.Contains("--setup-driver") ||
            e.Args.Contains("--remove-driver") || e.Args.Contains("--manage-driver"))
        {
            var resultName = "setup-result";
            // An optional --setup-result-id must be followed by a GUID in "N" form (32 hex digits,
            // no hyphens), giving names such as setup-result-<id>.json; a missing or malformed id
            // exits with 2 before any setup runs.
            var resultIndex = Array.IndexOf(e.Args, "--setup-result-id");
            if (resultIndex >= 0)
            {
                if (resultIndex + 1 >= e.Args.Length || !Guid.TryParseExact(e.Args[resultIndex + 1], "N", out var requestedId))
                {
                    Shutdown(2); return;
                }
                resultName += "-" + requestedId.ToString("N");
            }
            SetupResult result;
            try
            {
                // Precedence: --remove-driver or --manage-driver wins over --setup-driver, which
                // wins over prerequisites; --noninteractive passes false for interactivity.
                result = e.Args.Contains("--remove-driver") || e.Args.Contains("--manage-driver") ? await SetupCoordinator.OpenDriverRemovalAsync()
                    : e.Args.Contains("--setup-driver")
                    ? await SetupCoordinator.InstallDriverAsync(!e.Args.Contains("--noninteractive"))
                    : await SetupCoordinator.InstallPrerequisitesAsync(!e.Args.Contains("--noninteractive"));
            }
            catch (Exception error)
            {
                result = new SetupResult("error", error.Message, false, false, null, "", false);
            }
            try
            {
                var resultPath = Path.Combine(AppContext.BaseDirectory, resultName + ".json");
                // Writing to .tmp and then moving over the target means a reader of the .json
                // never sees a half-written file.
                File.WriteAllText(resultPath + ".tmp", System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                File.Move(resultPath + ".tmp", resultPath, true);
                // The INI copy writes booleans as 1 or 0 and turns CR and LF in the message into
                // spaces so the value stays on one line.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, resultName + ".ini"),
                    $"[Setup]\r\nStatus={result.Status}\r\nDriverAvailable={(result.DriverAvailable ? 1 : 0)}\r\nInstallationCompleted={(result.InstallationCompleted ? 1 : 0)}\r\nRebootRequired={(result.RebootRequired ? 1 : 0)}\r\nNamingVerified={(result.NamingVerified ? 1 : 0)}\r\nMessage={result.Message.Replace('\r', ' ').Replace('\n', ' ')}\r\n");
            }
            catch (Exception error)
            {
                // If the result files cannot be written, the exit code is 1 instead of the
                // helper's own code.
                System.Windows.MessageBox.Show("Setup could not save its result: " + error.Message, "ZenviVel setup");
                Shutdown(1);
                return;
            }
            Shutdown(result.HelperExitCode);
            return;
        }
        if (e.Args.Contains("--probe-audio"))
        {
            try
            {
                var probe = WindowsAudioEngine.ProbeAudio();
                var native = SetupCoordinator.ProbeNativeRuntime();
                var compatibility = WindowsMicrophoneCompatibility.Probe(probe);
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "audio-probe.json"),
                    System.Text.Json.JsonSerializer.Serialize(new { probe, native, compatibility }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                // Exit 0 needs the native runtime, the virtual device and at least one microphone,
                // otherwise 10; an exception gives 1.
                Shutdown(native.Available && probe.VirtualDeviceAvailable && probe.Microphones.Count > 0 ? 0 : 10);
            }
            catch (Exception error)
            {
                LogFailure("Audio probe", error);
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Contains("--quit"))
        {
            try
            {
                // Opens the quit event owned by a running instance; setting it triggers that
                // instance's RequestQuit through its wait registration.
                using var quit = EventWaitHandle.OpenExisting("Local\\ZenviVel.Quit");
                quit.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // No running instance to stop.
            }
            catch (Exception error)
            {
                LogFailure("Quit request", error);
                Shutdown(1);
                return;
            }
            Shutdown();
            return;
        }
        DispatcherUnhandledException += HandleUnhandled;
        try
        {
            // first is true only for the process that created the mutex; a later launch signals
            // the show event so the running instance restores its panel, then exits.
            _instance = new Mutex(true, "Local\\ZenviVel.Windows", out var first);
            _showPanel = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ZenviVel.ShowPanel");
            if (!first)
            {
                _showPanel.Set();
                Shutdown();
                return;
            }
            _model = new MainViewModel();
            _panel = new MainWindow(_model);
            MainWindow = _panel;
            _panel.Closing += PanelClosing;
            // Hiding the panel, whether by closing or otherwise, stops test mode.
            _panel.IsVisibleChanged += (_, _) => { if (!_panel.IsVisible) _model.StopTestMode(); };
            // Uses the system application icon when the embedded resource is not found.
            var icon = GetResourceStream(new Uri("pack://application:,,,/Assets/AppIcon.ico"));
            _tray = new NotifyIcon
            {
                Icon = icon != null ? new System.Drawing.Icon(icon.Stream) : System.Drawing.SystemIcons.Application,
                Text = "ZenviVel " + WindowsUpdateService.MarketingVersion,
                Visible = true,
                ContextMenuStrip = new Forms.ContextMenuStrip()
            };
            _tray.ContextMenuStrip.Items.Add("Open ZenviVel", null, (_, _) => ShowPanel());
            _tray.ContextMenuStrip.Items.Add("Quit ZenviVel", null, (_, _) => RequestQuit());
            _tray.MouseClick += (_, args) => { if (args.Button == Forms.MouseButtons.Left) ShowPanel(); };
            // The callback runs on a thread-pool thread, so Dispatch moves ShowPanel to the UI
            // thread; executeOnlyOnce is false, so each signal of the auto-reset event is handled.
            _showRegistration = ThreadPool.RegisterWaitForSingleObject(_showPanel, (_, _) => Dispatch(ShowPanel), null, Timeout.Infinite, false);
            _quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\ZenviVel.Quit");
            _quitRegistration = ThreadPool.RegisterWaitForSingleObject(_quitEvent, (_,_) => Dispatch(RequestQuit), null, Timeout.Infinite, false);
            SystemEvents.PowerModeChanged += PowerModeChanged;
            SystemEvents.SessionEnding += OnWindowsSessionEnding;
            // With --background the app starts in the tray only.
            if (!e.Args.Contains("--background")) ShowPanel();
            // A quit during initialisation can cancel it; the filter below swallows that
            // cancellation only when _quitting is set.
            await _model.InitializeAsync();
            _model.StartUpdateChecks();
        }
        catch (OperationCanceledException) when (_quitting)
        {
            return;
        }
        catch (Exception error)
        {
            LogFailure("Startup", error);
            System.Windows.MessageBox.Show(error.Message, "ZenviVel could not start", MessageBoxButton.OK, MessageBoxImage.Error);
            // Quitting after a failed start releases whatever handles were already created.
            RequestQuit();
        }
    }

    void ShowPanel()
    {
        if (_quitting || _panel == null) return;
        _panel.RestoreForActivation();
    }

    /// <summary>
    /// Closing the window hides it and keeps the app in the tray, unless a quit is under way.
    /// </summary>
    void PanelClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_quitting) return;
        e.Cancel = true;
        _panel?.Hide();
    }

    /// <summary>
    /// Posts are dropped once dispatcher shutdown has started, so late event signals do nothing.
    /// </summary>
    void Dispatch(Action action)
    {
        if (!Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
            Dispatcher.BeginInvoke(action);
    }

    async void PowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        try
        {
            // InvokeAsync with an async lambda yields an operation whose result is the inner task;
            // the first await gets that task and the second waits for it, so its exceptions reach
            // the catch below.
            await await Dispatcher.InvokeAsync(async () =>
            {
                await _powerTransition.WaitAsync();
                try
                {
                    // Checked after acquiring the gate because a quit may have run while this call
                    // waited.
                    if (_model == null || _quitting) return;
                    if (e.Mode == PowerModes.Suspend) await _model.SuspendAsync();
                    if (e.Mode == PowerModes.Resume) await _model.ResumeAsync();
                }
                finally { _powerTransition.Release(); }
            }).Task;
        }
        catch (Exception error) { LogFailure("Power transition", error); }
    }

    void OnWindowsSessionEnding(object? sender, SessionEndingEventArgs e) => Dispatch(RequestQuit);

    /// <summary>
    /// Marking the exception handled keeps the process alive so it can log, show the message and
    /// quit in order; during a quit it only logs.
    /// </summary>
    void HandleUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        LogFailure("UI exception", e.Exception);
        if (_quitting) return;
        System.Windows.MessageBox.Show(e.Exception.Message, "ZenviVel",
            MessageBoxButton.OK, MessageBoxImage.Error);
        RequestQuit();
    }

    /// <summary>
    /// Returns false when quitting or when no model exists. Otherwise the model is suspended before
    /// the installer starts; if starting fails, the model is resumed (unless quitting) and the
    /// error is rethrown; on success the app quits and true is returned.
    /// </summary>
    public async Task<bool> InstallUpdateAsync(string installer, WindowsUpdateRelease release,
        CancellationToken token)
    {
        if (_quitting || _model == null) return false;
        await _powerTransition.WaitAsync(token);
        try
        {
            if (_quitting) return false;
            await _model.SuspendAsync();
            try { await WindowsUpdateService.StartInstallerAsync(installer, release, token); }
            catch { if (!_quitting) await _model.ResumeAsync(); throw; }
        }
        finally { _powerTransition.Release(); }
        // RequestQuit waits on the same gate, so it is called only after the gate is released.
        RequestQuit();
        return true;
    }

    public async void RequestQuit()
    {
        // Calls from other threads are re-posted to the dispatcher so _quitting is only read and
        // written on one thread.
        if (!Dispatcher.CheckAccess()) { Dispatch(RequestQuit); return; }
        if (_quitting) return;
        _quitting = true;
        _model?.CancelUpdateForShutdown();
        // Unsubscribing before waiting stops new power or session events from queuing more work.
        SystemEvents.PowerModeChanged -= PowerModeChanged;
        SystemEvents.SessionEnding -= OnWindowsSessionEnding;
        try
        {
            await _powerTransition.WaitAsync();
            try { if (_model != null) await _model.StopAsync(); }
            finally { _powerTransition.Release(); }
        }
        catch (Exception error) { LogFailure("Stop", error); }
        finally
        {
            // Each release is wrapped on its own so one failure does not skip the rest; wait
            // registrations are removed before their events are disposed, and the mutex is
            // released last.
            Cleanup(() => _model?.Dispose());
            Cleanup(() => _tray?.Dispose());
            Cleanup(() => _showRegistration?.Unregister(null));
            Cleanup(() => _quitRegistration?.Unregister(null));
            Cleanup(() => _quitEvent?.Dispose());
            Cleanup(() => _showPanel?.Dispose());
            Cleanup(() => _instance?.Dispose());
            Shutdown();
        }
    }

    static void Cleanup(Action action)
    {
        try { action(); }
        catch (Exception error) { LogFailure("Cleanup", error); }
    }

    /// <summary>
    /// Best-effort append to the lifecycle log that never throws.
    /// </summary>
    static void LogFailure(string operation, Exception error)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenviVel");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "lifecycle.log");
            // Above 256 KiB (262,144 bytes) the log is moved over any older .previous file, so at
            // most two files exist.
            if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
                File.Move(path, path + ".previous", true);
            // One line per failure: UTC round-trip timestamp, operation, exception type name and
            // message.
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {operation}: {error.GetType().Name}: {error.Message}{Environment.NewLine}");
        }
        catch { /* Original error handling must never fail. */ }
    }
}
