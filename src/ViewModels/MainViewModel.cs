/*
 * Binds a tray audio app's UI to settings, microphone devices, license state, driver setup and the
 * WindowsAudioEngine. Settings edits go through ChangeSettings, which saves them, refreshes all
 * bindings and, when _ready, starts ApplyConfigurationAsync, which _configurationGate serializes.
 * Device probes run off the UI thread under _deviceProbeGate, and the newest result is kept in
 * _lastAudioProbe for input resolution and error text. Native status events are reduced to a
 * single pending status that a 50 ms dispatcher timer applies. A 5-second timer re-probes and
 * reconfigures with backoff. _ready follows AudioLifecycleGate.CanRun and is cleared by setup,
 * suspension, stop and dispose, so no configuration starts during those phases. InitializeAsync is
 * expected to run once after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZenviVel.Audio;
using ZenviVel.Services;

namespace ZenviVel.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Created in the constructor with a delegate that reads the license on every call, not a
    /// captured value.
    /// </summary>
    private readonly WindowsAudioEngine _audio;
    private readonly AudioRouteRecovery _routeRecovery = new();
    /// <summary>
    /// Null until the first probe; while null, ConfiguredInputId is empty, so IsAudioReady is false
    /// and configuration stops audio.
    /// </summary>
    private AudioSetupProbe? _lastAudioProbe;
    private readonly DispatcherTimer _recoveryTimer;
    private readonly DispatcherTimer _audioStatusTimer;
    /// <summary>
    /// Written from engine callback threads and read on the UI timer; both sides use
    /// Interlocked.Exchange, so only the newest status survives.
    /// </summary>
    private AudioStatus? _pendingAudioStatus;
    /// <summary>
    /// Loaded during field initialization, before the constructor body resolves the display
    /// language from it.
    /// </summary>
    private AppSettings _settings = SettingsStore.Load();
    private string _displayLanguage = "en";
    private readonly LicenseService _license = new();
    /// <summary>
    /// Taken from the running Application, so the view model can only be created after the WPF
    /// application exists.
    /// </summary>
    private readonly Dispatcher _dispatcher = Application.Current.Dispatcher;
    /// <summary>
    /// Ensures only one ConfigureAsync or StopAsync runs on the engine at a time; suspend and stop
    /// also wait on it.
    /// </summary>
    private readonly SemaphoreSlim _configurationGate = new(1, 1);
    private readonly SemaphoreSlim _deviceProbeGate = new(1, 1);
    private readonly AudioLifecycleGate _audioLifecycle = new();
    private readonly VirtualMicrophoneNameMaintenance _nameMaintenance = new(null);
    private string _namingWarning = "";
    /// <summary>
    /// Cancelled by StopAsync and Dispose; probes, license calls, clipboard work and update
    /// operations all observe it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _audioPreparing = true;
    /// <summary>
    /// Incremented on each copy so that only the newest feedback message is cleared by its delayed
    /// task.
    /// </summary>
    private int _clipboardRevision;
    private string _licenseActionMessage = "";
    private string _clipboardStatus = "";
    /// <summary>
    /// Copy of the lifecycle gate's CanRun that RequestConfiguration, ApplyConfigurationAsync,
    /// RecoverAsync and name maintenance all check.
    /// </summary>
    private bool _ready;
    private bool _disposed;

    private bool _testMode;
    private bool _isBusy;
    private bool _audioHealthy;
    private bool _recoveryBusy;
    /// <summary>
    /// Set while the device list is rebuilt so that selection changes pushed by the binding are not
    /// persisted as user choices.
    /// </summary>
    private bool _refreshingDevices;
    private bool _virtualAvailable;
    private bool _runtimeAvailable;
    private bool _virtualMicrophoneNamed;
    /// <summary>
    /// Only ever set to true in this class, so a reported reboot requirement lasts for the rest of
    /// the process.
    /// </summary>
    private bool _setupRebootRequired;
    private string _setupRebootMessage = "";
    private string _setupStatus = "Checking audio setup…";
    private string _virtualMicrophoneName = "ZenviVel (setup needed)";
    private bool _audioErrorIsMonitor;
    /// <summary>
    /// Backoff for unhealthy recovery: each retry doubles _retryDelay from 5 s up to 60 s (5, 10,
    /// 20, 40, 60, 60…); a healthy status resets it to 5.
    /// </summary>
    private DateTime _retryAt = DateTime.MinValue;
    private int _retryDelay = 5;
    private double _inputLevel;
    private double _outputLevel;
    private string _errorMessage = "";
    private string _audioErrorMessage = "";
    private AudioDeviceInfo? _selectedMicrophone;
    private bool _showSavedKey;
    private WindowsUpdateRelease? _availableUpdate;
    private CancellationTokenSource? _updateOperation;
    private DispatcherTimer? _updateTimer;
    private bool _isUpdateBusy;
    // Install commits the application to an update. All actions become unavailable
    // until that process is accepted, cancelled, fails or reports a timeout.
    private bool _openingUpdateInstaller;
    private bool _updateIsCurrent;

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<AudioDeviceInfo> Microphones { get; } = [];
    public ObservableCollection<string> PerformanceModes { get; } = ["Auto", "Quality", "Efficient"];
    public ObservableCollection<string> Languages { get; } =
        new(Translator.SupportedLanguages);
    public string LicenseKey { get; set; } = "";
    public string VersionText => WindowsUpdateService.MarketingVersion;
    public string LicenseActionMessage => _licenseActionMessage;
    public bool HasLicenseActionMessage => _licenseActionMessage.Length > 0;
    public string ClipboardStatus => _clipboardStatus;
    public bool HasClipboardStatus => _clipboardStatus.Length > 0;
    public bool IsAudioReady => _virtualAvailable && _runtimeAvailable && ConfiguredInputId.Length > 0;
    public bool MicrophoneNamingNeeded => _virtualAvailable && !_virtualMicrophoneNamed;
    public string SetupStatus => _setupStatus;
    /// <summary>
    /// Only the placeholder is translated; a real endpoint name reported by Windows is shown as-is.
    /// </summary>
    public string VirtualMicrophoneName =>
        _virtualMicrophoneName == "ZenviVel (setup needed)"
            ? Translator.Text(_virtualMicrophoneName, SelectedLanguage)
            : _virtualMicrophoneName;
    public string LicenseBadge => _license.Badge;
    public string LicenseStatus => _license.Status;
    public bool CanProcess => _license.CanProcess;
    public bool IsActivated => _license.IsActivated;
    /// <summary>
    /// The setter writes the NoiseSuppression setting even when the license cannot process, while
    /// the getter reports it as off.
    /// </summary>
    public bool SuppressionActive { get => NoiseSuppression && CanProcess; set => NoiseSuppression = value; }
    public bool VoiceProcessingActive => CanProcess && (NoiseSuppression || StudioVoice);
    private bool RouteIdentityChanged => _routeRecovery.RouteChanged(_lastAudioProbe?.VirtualRoute);

    public bool MetersActive =>
        AudioMeterPolicy.IsActive(CanProcess, VoiceProcessingActive, TestMode,
            _ready && _audioHealthy && _virtualAvailable);

    // The engine may be running so the user can be ready to speak. Do not present
    // that plumbing state as active microphone processing before a meter would
    // already show signal.
    public bool AudioIsRunning => _audioHealthy;
    public bool MicrophoneIsOn => _audioHealthy && VoiceProcessingActive;
    public string AudioActivityLabel =>
        MicrophoneIsOn ? "ON" : "OFF";
    public string StudioVoiceStatus =>
        CanProcess
            ? StudioVoice
                ? "On · " + StudioVoiceProfiles.Name(SelectedStudioVoiceProfile)
                : "Off · Your original microphone tone"
            : "Trial or activation needed";
    public string CompactLicenseBadge => _license.Badge;
    /// <summary>
    /// Activated and processing gives "Activated"; activated but not processing gives "Check
    /// license"; not activated but processing, such as a trial, shows the license badge; otherwise
    /// "Not active".
    /// </summary>
    public string SettingsLicenseBadge =>
        IsActivated ? CanProcess ? "Activated" : "Check license" : CanProcess ? _license.Badge : "Not active";
    public string SettingsLicenseSummary =>
        IsActivated && CanProcess ? Translator.Text("Lifetime", SelectedLanguage) + " · " + Translator.Text("Active", SelectedLanguage) : Translator.Text(SettingsLicenseBadge, SelectedLanguage);
    public bool DriverAvailable => _virtualAvailable;
    public string DriverBadge => _virtualAvailable ? "Installed" : "Not installed";
    public bool HasSavedLicenseKey => !string.IsNullOrEmpty(_license.ActivationKey);
    public string SavedLicenseKeyText
    {
        get
        {
            string key = _license.ActivationKey;
            // Masked form keeps only the last four characters, for example "ABCD-1234" becomes
            // "•••• •••• 1234"; Math.Max keeps the slice valid for keys shorter than four
            // characters.
            return string.IsNullOrEmpty(key) ? Translator.Text("Activation key needed", SelectedLanguage) : _showSavedKey ? key : "•••• •••• " + key[Math.Max(0, key.Length - 4)..];
        }
    }
    public string ShowSavedKeyLabel => Translator.Text(_showSavedKey ? "Hide" : "Show", SelectedLanguage);
    public string DriverStatus => _virtualAvailable ? "Virtual cable available" : "Install VB-CABLE to connect calling apps";
    private string DeviceAudioErrorMessage =>
        AudioInputSelectionPolicy.AvailabilityError(_settings.InputDeviceId, _lastAudioProbe);
    /// <summary>
    /// A device availability problem takes precedence over the engine's last error message.
    /// </summary>
    private string CurrentAudioErrorMessage =>
        DeviceAudioErrorMessage is { Length: > 0 } error ? error : _audioErrorMessage;
    public string ErrorMessage
    {
        // A general error set through the setter hides audio errors until it is cleared to empty.
        get => string.IsNullOrEmpty(_errorMessage) ? CurrentAudioErrorMessage : _errorMessage;
        private set => Set(ref _errorMessage, value);
    }
    /// <summary>
    /// The monitor presentation applies only when there is no device availability error.
    /// </summary>
    public string MicrophoneErrorMessage => AudioErrorText.Display(
        CurrentAudioErrorMessage,
        SelectedLanguage,
        DeviceAudioErrorMessage.Length == 0 && _audioErrorIsMonitor);
    public bool HasMicrophoneErrorMessage => !string.IsNullOrEmpty(MicrophoneErrorMessage);
    public double InputLevel { get => _inputLevel; private set => Set(ref _inputLevel, value); }
    public double OutputLevel { get => _outputLevel; private set => Set(ref _outputLevel, value); }

    public bool IsBusy
    {
        get => _isBusy;
        // Busy changes requery update and busy commands, which all refuse to run concurrently.
        private set { if (Set(ref _isBusy, value)) NotifyUpdates(); }
    }

    public AudioDeviceInfo? SelectedMicrophone
    {
        get => _selectedMicrophone;
        set
        {
            // Ignored while the list is being rebuilt, when the selection is unchanged, or when
            // the binding pushes null.
            if (_refreshingDevices || !Set(ref _selectedMicrophone, value) || value is null) return;
            // One identity is persisted only after resolving the visible selection:
            // a stable endpoint identity, or an empty identity for the live default.
            ChangeSettings(_settings with
            {
                InputDeviceId = value.Id,
                InputDeviceName = string.IsNullOrEmpty(value.Id)
                    ? ""
                    : value.IsAvailable
                        ? value.Name
                        : value.Id == _settings.InputDeviceId ? _settings.InputDeviceName : ""
            });
        }
    }
    public bool NoiseSuppression
    {
        get => _settings.NoiseSuppression;
        set
        {
            if (value == NoiseSuppression) return;
            ChangeSettings(_settings with { NoiseSuppression = value });
        }
    }
    public bool StudioVoice
    {
        get => _settings.StudioVoice;
        set
        {
            if (value != StudioVoice)
                ChangeSettings(_settings with { StudioVoice = value });
        }
    }
    public string SelectedStudioVoiceProfile
    {
        get => StudioVoiceProfiles.Normalize(_settings.StudioVoiceProfile);
        set
        {
            // Only these four profile ids are accepted; any other value is ignored without a
            // notification.
            if ((value is "studio1" or "studio2" or "studio3" or "studio4")
                && value != SelectedStudioVoiceProfile)
                ChangeSettings(_settings with { StudioVoiceProfile = value });
        }
    }
    public bool TestMode
    {
        get => _testMode;
        set
        {
            // Enabling is refused without processing rights or a ready audio setup; raising
            // TestMode makes the bound toggle snap back to false.
            if (value && (!CanProcess || !IsAudioReady)) { Changed(); return; }
            if (!Set(ref _testMode, value)) return;
            Changed(nameof(MetersActive));
            ResetInactiveMeters();
            // The engine flag is set before the reconfiguration that RequestConfiguration may
            // start.
            _audio.SetTestMode(value && CanProcess);
            RequestConfiguration();
        }
    }

    public string SelectedPerformanceMode
    {
        // Stored lowercase values map to display names, and any unknown value shows as Auto; the
        // setter lowercases the display name so it round-trips.
        get => _settings.PerformanceMode switch
        {
            "quality" => "Quality",
            "efficient" => "Efficient",
            _ => "Auto"
        };
        set
        {
            if (value is "Auto" or "Quality" or "Efficient" && value != SelectedPerformanceMode)
                ChangeSettings(_settings with { PerformanceMode = value.ToLowerInvariant() });
        }
    }
    public bool LaunchAtLogin
    {
        get => _settings.LaunchAtLogin;
        set
        {
            if (value == LaunchAtLogin) return;
            try
            {
                // The system change is applied first; the setting is saved only if it succeeds,
                // and on failure Changed() refreshes the toggle to the stored value.
                AppServices.SetLaunchAtLogin(value);
                ChangeSettings(_settings with { LaunchAtLogin = value }, configure: false);
            }
            catch (Exception error) { ErrorMessage = error.Message; Changed(); }
        }
    }
    public bool CompatibilityMode
    {
        get => _settings.CompatibilityMode;
        set { if (value != CompatibilityMode) ChangeSettings(_settings with { CompatibilityMode = value }); }
    }
    public string SelectedLanguage
    {
        get => _displayLanguage;
        set
        {
            // Compared with the stored preference rather than _displayLanguage, because the
            // displayed language is resolved from the preference and can differ from it.
            if (value != _settings.Language)
                ChangeSettings(_settings with { Language = value }, configure: false);
        }
    }
    public bool FollowsSystemLanguage => LanguagePreference.FollowsSystem(_settings.Language);

    public ICommand RefreshDevicesCommand { get; }
    public ICommand QuitCommand { get; }
    public ICommand InstallDriverCommand { get; }
    public ICommand UninstallDriverCommand { get; }
    public ICommand OpenMicrophoneSettingsCommand { get; }
    public ICommand ActivateLicenseCommand { get; }
    public ICommand DeactivateLicenseCommand { get; }
    public ICommand PurchaseCommand { get; }
    public ICommand OpenFeedbackCommand { get; }
    public ICommand OpenHelpCommand { get; }
    public ICommand CompleteSetupCommand { get; }
    public ICommand CopyMicrophoneNameCommand { get; }
    public ICommand OpenSoundSettingsCommand { get; }
    public ICommand SupportVirtualCableCommand { get; }
    public ICommand ShowSavedKeyCommand { get; }
    public ICommand CopySavedKeyCommand { get; }

    private void SetLicenseActionMessage(string message)
    {
        _licenseActionMessage = message;
        Changed(nameof(LicenseActionMessage));
        Changed(nameof(HasLicenseActionMessage));
    }

    private async Task ActivateLicenseAsync()
    {
        // Clear any result from a previous key before the network gate opens.
        // This prevents an asynchronous response for the activated key reappearing
        // after the user has deliberately deactivated it.
        SetLicenseActionMessage("");
        // The trimmed key is captured so the input is cleared only if the user has not edited it
        // during the network call.
        string enteredKey = LicenseKey.Trim();
        try
        {
            LicenseActivationResult result =
                await _license.ActivateAsync(enteredKey, _lifetime.Token);
            // After disposal no bindings are raised, even for a completed activation.
            if (_disposed) return;

            SetLicenseActionMessage(result.Message);
            if (result.Succeeded && LicenseKey.Trim() == enteredKey)
            {
                LicenseKey = "";
                Changed(nameof(LicenseKey));
            }
        }
        catch (OperationCanceledException)
        {
            if (!_disposed) SetLicenseActionMessage("License activation cancelled.");
        }
    }

    private async Task DeactivateLicenseAsync()
    {
        SetLicenseActionMessage("");
        try
        {
            await _license.DeactivateAsync(_lifetime.Token);
            if (!_disposed) SetLicenseActionMessage(_license.Status);
        }
        catch (OperationCanceledException)
        {
            if (!_disposed) SetLicenseActionMessage("License deactivation cancelled.");
        }
    }

    private async Task CopyTextAsync(string text)
    {
        try
        {
            // A cancelled copy returns without feedback; a failure shows the busy message, and the
            // message then clears after 2.5 seconds.
            bool copied = await ClipboardService.TryCopyAsync(text, _lifetime.Token);
            if (_disposed) return;
            _clipboardStatus = copied ? "Copied." : "The clipboard is busy. Try again.";
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            if (_disposed) return;
            _clipboardStatus = "The clipboard is busy. Try again.";
        }

        Changed(nameof(ClipboardStatus));
        Changed(nameof(HasClipboardStatus));
        // Copying at 0 s and again at 1 s makes revisions 1 and 2; the first delay sees 2 ≠ 1 and
        // leaves the text, and the second clears it at 3.5 s.
        int revision = ++_clipboardRevision;
        _ = ClearClipboardFeedbackAsync(revision);
    }

    private async Task ClearClipboardFeedbackAsync(int revision)
    {
        try
        {
            await Task.Delay(2_500, _lifetime.Token);
            if (_disposed || revision != _clipboardRevision) return;
            _clipboardStatus = "";
            Changed(nameof(ClipboardStatus));
            Changed(nameof(HasClipboardStatus));
        }
        catch (OperationCanceledException)
        {
        }
    }

    public MainViewModel()
    {
        // Runs first so the update commands exist before anything calls NotifyUpdates; the
        // as-casts there skip commands not yet assigned.
        InitializeUpdates();
        _audio = new WindowsAudioEngine(() => _license.CanProcess);
        // This DispatcherTimer constructor starts the timer at once; RecoverAsync returns early
        // until _ready is set.
        _recoveryTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(5),
            DispatcherPriority.Background,
            async (_, _) => await RecoverAsync(),
            _dispatcher);
        // Applies at most one coalesced audio status every 50 ms, that is 20 UI updates per
        // second.
        _audioStatusTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(50),
            DispatcherPriority.Background,
            (_, _) => ApplyPendingAudioStatus(),
            _dispatcher);

        _displayLanguage = LanguagePreference.Resolve(_settings.Language);
        Localization.Current.Language = _displayLanguage;

        // A manual refresh also reconfigures, because the resolved input may have changed.
        RefreshDevicesCommand = BusyCommand(async () => { await RefreshDevicesAsync(); RequestConfiguration(); });
        QuitCommand = Command(() => ((App)Application.Current).RequestQuit());
        InstallDriverCommand = BusyCommand(() => ManageDriverAsync(false));
        UninstallDriverCommand = BusyCommand(() => ManageDriverAsync(true));
        OpenMicrophoneSettingsCommand = Command(AppServices.OpenMicrophoneSettings);
        OpenHelpCommand = Command(AppServices.OpenHelp);
        PurchaseCommand = Command(AppServices.Purchase);
        CompleteSetupCommand = BusyCommand(CompleteSetupAsync);
        CopyMicrophoneNameCommand = new AsyncCommand(() => CopyTextAsync(VirtualMicrophoneName));
        OpenSoundSettingsCommand = Command(() => Process.Start(new ProcessStartInfo("ms-settings:sound") { UseShellExecute = true }));
        SupportVirtualCableCommand = Command(AppServices.OpenVirtualCableSupport);
        OpenFeedbackCommand = Command(AppServices.OpenFeedback);
        ShowSavedKeyCommand = Command(() =>
        {
            _showSavedKey = !_showSavedKey;
            Changed(nameof(SavedLicenseKeyText));
            Changed(nameof(ShowSavedKeyLabel));
        });
        // Copying does nothing when no activation key is stored.
        CopySavedKeyCommand = new AsyncCommand(() =>
        {
            string key = _license.ActivationKey;
            return string.IsNullOrEmpty(key) ? Task.CompletedTask : CopyTextAsync(key);
        });
        ActivateLicenseCommand = BusyCommand(ActivateLicenseAsync);
        DeactivateLicenseCommand = BusyCommand(DeactivateLicenseAsync);
        // Subscribed after every field is set; Dispose removes both handlers.
        _audio.StatusChanged += AudioChanged;
        _license.Changed += LicenseChanged;
    }

    public async Task InitializeAsync()
    {
        // License initialization and the native runtime probe start in parallel with the device
        // refresh.
        Task licenseInitialization = Task.Run(() => _license.InitializeAsync(_lifetime.Token), _lifetime.Token);
        Task<NativeRuntimeProbe> nativeRuntimeTask =
            Task.Run(SetupCoordinator.ProbeNativeRuntime, _lifetime.Token);
        try
        {
            await RefreshDevicesAsync();
            NativeRuntimeProbe nativeRuntime = await nativeRuntimeTask;
            if (!_disposed)
            {
                _runtimeAvailable = nativeRuntime.Available;
                if (!nativeRuntime.Available) _setupStatus = nativeRuntime.Message;
                else if (_virtualAvailable && ConfiguredInputId.Length > 0)
                    UpdateReadySetupStatus();
                NotifySetup();
                // Native status events may arrive before this point. Enable audio
                // only after the virtual route, saved device and publisher-approved
                // runtime have both been checked, so one initialization transition
                // applies settings once instead of starting plain audio and then
                // restarting it to apply noise suppression.
                _audioLifecycle.CompleteInitialization();
                // Taken from the gate rather than set to true, since a suspend or stop may already
                // have happened during the awaits.
                _ready = _audioLifecycle.CanRun;
                await ApplyConfigurationAsync();
                _ = MaintainMicrophoneNameAsync();
            }
        }
        finally
        {
            // Awaited in finally so license state is observed even when device setup fails;
            // LicenseChanged then refreshes license bindings and requests configuration.
            await licenseInitialization;
            LicenseChanged(this, EventArgs.Empty);
        }
    }

    private async Task RefreshDevicesAsync()
    {
        // Tracks whether the gate was acquired so a cancelled wait does not release it.
        bool entered = false;
        try
        {
            // All device rows and the selected microphone must be replaced as one
            // operation. The callbacks below update bindings one property at a time.
            // Serialize setup probes too: a manual refresh may overlap the startup
            // refresh, and each probe owns short-lived native findings.
            await _deviceProbeGate.WaitAsync(_lifetime.Token);
            entered = true;
            AudioSetupProbe setup = await Task.Run(WindowsAudioEngine.ProbeAudio, _lifetime.Token);
            if (_disposed) return;
            _lastAudioProbe = setup;

            _refreshingDevices = true;
            AudioDeviceInfo? saved = null;
            // An empty id means the system default, so no saved endpoint is looked up; a renamed
            // endpoint updates the stored name without reconfiguring.
            if (_settings.InputDeviceId.Length > 0)
            {
                saved = AudioInputSelectionPolicy.Selection(_settings.InputDeviceId, setup.Microphones);
                if (saved is not null && _settings.InputDeviceName != saved.Name)
                    ChangeSettings(_settings with { InputDeviceName = saved.Name }, configure: false);
            }
            AudioDeviceInfo[] projectedMicrophones = AudioInputSelectionPolicy.DisplayDevices(
                _settings.InputDeviceId,
                _settings.InputDeviceName,
                setup.Microphones,
                Translator.Text("System Default", SelectedLanguage),
                Translator.Text("Selected microphone", SelectedLanguage));
            // The collection is rebuilt only when its contents differ by default equality, so an
            // unchanged list keeps the UI's current items.
            if (!Microphones.SequenceEqual(projectedMicrophones))
            {
                Microphones.Clear();
                foreach (AudioDeviceInfo mic in projectedMicrophones) Microphones.Add(mic);
            }
            // Sets the backing field directly so the setter's persistence and reconfiguration do
            // not run for a probe-derived selection.
            _selectedMicrophone = AudioInputSelectionPolicy.Selection(
                _settings.InputDeviceId, Microphones);

            _virtualAvailable = setup.VirtualDeviceAvailable;
            _virtualMicrophoneNamed = setup.VirtualMicrophoneNamed;
            _virtualMicrophoneName = setup.VirtualRoute?.CaptureName ?? "ZenviVel (setup needed)";
            // A missing device message wins; otherwise the ready text is used only once the native
            // runtime is known to be available.
            if (DeviceAudioErrorMessage is { Length: > 0 } missing)
                _setupStatus = missing;
            else if (_runtimeAvailable)
                UpdateReadySetupStatus();
            Changed(nameof(SelectedMicrophone));
            Changed(nameof(DriverStatus));
            Changed(nameof(ErrorMessage));
            Changed(nameof(MicrophoneErrorMessage));
            Changed(nameof(HasMicrophoneErrorMessage));
            NotifySetup();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            SetAudioError(error.Message);
        }
        finally
        {
            _refreshingDevices = false;
            if (entered) _deviceProbeGate.Release();
        }
    }

    private void NotifySetup()
    {
        Changed(nameof(DriverAvailable));
        Changed(nameof(DriverBadge));
        Changed(nameof(IsAudioReady));
        Changed(nameof(SetupStatus));
        Changed(nameof(VirtualMicrophoneName));
        Changed(nameof(MicrophoneNamingNeeded));
        Changed(nameof(AudioActivityLabel));
        Changed(nameof(MetersActive));
        ResetInactiveMeters();
    }

    // Setup acknowledgement must track current reality, not an earlier success state.
    // A reboot request remains authoritative until the user reboots after the driver reports
    // that it needs one.
    private void UpdateReadySetupStatus() =>
        _setupStatus = _setupRebootRequired ? _setupRebootMessage
            : MicrophoneNamingNeeded
                ? string.IsNullOrEmpty(_namingWarning)
                    ? "Restoring the ZenviVel microphone name. Windows currently reports " + VirtualMicrophoneName + "."
                    : "Audio is ready, but Windows still reports " + VirtualMicrophoneName + ". " + _namingWarning
                : "Your microphone and recording endpoint are ready. Select " + VirtualMicrophoneName + " as the input in your calling app.";

    private async Task MaintainMicrophoneNameAsync()
    {
        // Skipped before setup is ready, during busy commands, and before any probe result exists.
        if (!_ready || _disposed || IsBusy || _lastAudioProbe is null) return;
        try
        {
            VirtualMicrophoneNamingResult naming = await _nameMaintenance.TryRepairAsync(
                _lastAudioProbe,
                MicrophoneNamingClient.RepairAsync,
                _lifetime.Token);
            // A null result means no repair was attempted this time.
            if (naming is null || _disposed) return;

            _namingWarning = naming.Verified ? "" : naming.Message;
            // Re-probes so the repaired name and naming state show in the bindings.
            await RefreshDevicesAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            if (_disposed) return;
            // Name repair is a maintenance milestone behind the device identity. A transient
            // failure must not hide healthy audio behind a fatal setup state.
            _namingWarning = "Automatic name repair could not complete. " + error.Message
                + " You can rename the recording endpoint in Windows Sound settings.";
            UpdateReadySetupStatus();
            NotifySetup();
        }
    }

    private async Task CompleteSetupAsync()
    {
        // Stop plain microphone monitoring before setup work. A router capture handle may
        // still delay removal briefly after CABLE Input disappears; returning Busy lets
        // the render client release before setup, a driver update on next launch, or an
        // Out/Both install cycle.
        _audioLifecycle.BeginSetup();
        // _ready becomes false for the duration of setup, so recovery ticks and configuration
        // requests do nothing meanwhile.
        _ready = _audioLifecycle.CanRun;
        try
        {
            // The elevated helper runs only when the cable, the native runtime or the endpoint
            // name is still missing.
            if (!_virtualAvailable || !_runtimeAvailable || MicrophoneNamingNeeded)
            {
                _setupStatus = "Approve Windows setup, then complete the VB-Audio installer if it appears.";
                NotifySetup();
                await StopAudioForSuspensionAsync();
                SetupResult setup = await RunSetupHelperAsync("--setup-prerequisites");
                _setupStatus = setup.Message;
                RememberReboot(setup);
                if (!setup.InstallationCompleted) ErrorMessage = setup.Message;
            }

            // The runtime is probed again whether or not the helper ran, then devices are re-read
            // before deciding readiness.
            NativeRuntimeProbe nativeRuntime = await Task.Run(SetupCoordinator.ProbeNativeRuntime, _lifetime.Token);
            _runtimeAvailable = nativeRuntime.Available;
            await RefreshDevicesAsync();
            if (!nativeRuntime.Available) _setupStatus = nativeRuntime.Message;
            // Setup is marked complete only when audio is ready and no reboot is pending.
            if (IsAudioReady && !_setupRebootRequired)
                ChangeSettings(_settings with { SetupCompleted = true }, configure: false);
        }
        finally
        {
            // Restores the lifecycle and reconfigures even when setup throws; RunBusy reports the
            // exception afterwards.
            _audioLifecycle.EndSetup();
            _ready = _audioLifecycle.CanRun;
            NotifySetup();
            RequestConfiguration();
        }
    }

    private async Task ManageDriverAsync(bool remove)
    {
        _audioLifecycle.BeginSetup();
        _ready = _audioLifecycle.CanRun;
        try
        {
            await StopAudioForSuspensionAsync();
            SetupResult result = await RunSetupHelperAsync(remove ? "--remove-driver" : "--manage-driver");
            _setupStatus = result.Message;
            RememberReboot(result);
            // A reboot requirement is also surfaced as an error so the user sees it outside the
            // setup text.
            if (result.Status is "error" or "needs_attention" || result.RebootRequired)
                ErrorMessage = result.Message;
        }
        finally
        {
            // The helper can complete its install/remove action after an unexpected timeout.
            // Always observe the final route state before deciding what remains to install.
            await RefreshDevicesAsync();
            _audioLifecycle.EndSetup();
            _ready = _audioLifecycle.CanRun;
            RequestConfiguration();
        }
    }

    private void RememberReboot(SetupResult result)
    {
        // On a reboot requirement SetupCompleted is cleared, so the setup flow is offered again on
        // later launches.
        if (!result.RebootRequired) return;
        _setupRebootRequired = true;
        _setupRebootMessage = result.Message;
        if (_settings.SetupCompleted)
            ChangeSettings(_settings with { SetupCompleted = false }, configure: false);
    }

    private async Task<SetupResult> RunSetupHelperAsync(string action)
    {
        // Setup deliberately waits for the elevated helper before any further audio
        // probing. Install/remove actions can also take a couple of minutes.
        string resultId = Guid.NewGuid().ToString("N");
        string resultStem = Path.Combine(AppContext.BaseDirectory, "setup-result-" + resultId);
        try
        {
            // Relaunches this executable with the runas verb, which asks for elevation; declining
            // the prompt raises a Win32Exception that RunBusy shows.
            var info = new ProcessStartInfo(Environment.ProcessPath!)
            {
                Arguments = action + " --setup-result-id " + resultId,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            };
            using Process process = Process.Start(info)
                ?? throw new IOException("Windows microphone setup could not be started.");
            // Cancelling the lifetime stops the wait only; it does not end the helper process.
            await process.WaitForExitAsync(_lifetime.Token);
            if (!File.Exists(resultStem + ".json"))
                throw new IOException("Windows microphone setup did not return a result. Try setup again.");
            string json = await File.ReadAllTextAsync(resultStem + ".json", _lifetime.Token);
            return System.Text.Json.JsonSerializer.Deserialize<SetupResult>(json)
                ?? throw new IOException("Windows microphone setup returned an invalid result.");
        }
        finally
        {
            // Every result file variant is removed whatever the outcome, and delete errors are
            // ignored.
            foreach (string suffix in new[] { ".json", ".ini", ".json.tmp" })
                try { File.Delete(resultStem + suffix); } catch { }
        }
    }

    private async Task RecoverAsync()
    {
        // Reentrancy guard, since a 5-second tick can arrive while the previous recovery is still
        // awaiting.
        if (!_ready || _disposed || _recoveryBusy) return;
        _recoveryBusy = true;
        try
        {
            string previousId = ConfiguredInputId;
            await RefreshDevicesAsync();
            _audio.RefreshMonitorRoute();
            // Reconfigures when the resolved input changed, the virtual route identity changed, or
            // audio is unhealthy and the backoff time has passed; each attempt pushes the next
            // retry later.
            if (previousId != ConfiguredInputId || RouteIdentityChanged
                || (!_audioHealthy && DateTime.UtcNow >= _retryAt))
            {
                await ApplyConfigurationAsync();
                _retryAt = DateTime.UtcNow.AddSeconds(_retryDelay);
                _retryDelay = Math.Min(60, _retryDelay * 2);
            }

            await MaintainMicrophoneNameAsync();
        }
        finally { _recoveryBusy = false; }
    }

    /// <summary>
    /// Changed("") tells WPF that every property changed; a save failure is shown but the new
    /// settings still apply in memory.
    /// </summary>
    private void ChangeSettings(AppSettings settings, bool configure = true)
    {
        _settings = settings;
        ResetInactiveMeters();
        _displayLanguage = LanguagePreference.Resolve(settings.Language);
        Localization.Current.Language = _displayLanguage;
        try { SettingsStore.Save(settings); }
        catch (Exception error) { ErrorMessage = "Could not save settings: " + error.Message; }
        Changed("");
        if (configure) RequestConfiguration();
    }

    private void RequestConfiguration()
    {
        if (_ready && !_disposed)
            _ = ApplyConfigurationAsync();
    }

    private string ConfiguredInputId =>
        _lastAudioProbe is null
            ? ""
            : AudioInputSelectionPolicy.ResolveInputId(
                _settings.InputDeviceId, _lastAudioProbe.Microphones);

    private async Task ApplyConfigurationAsync()
    {
        AudioConfiguration configuration;
        try
        {
            await _configurationGate.WaitAsync(_lifetime.Token);
            try
            {
                // Checked again after acquiring the gate, because suspend, stop or dispose may
                // have happened while waiting.
                if (_disposed || !_ready) return;

                // Without the runtime, the cable, a selection or a resolvable input, audio stops
                // and the route recovery state is reset.
                if (!_runtimeAvailable || !_virtualAvailable || SelectedMicrophone is null || ConfiguredInputId.Length == 0)
                {
                    await _audio.StopAsync();
                    _routeRecovery.Reset();
                    UpdateAudioHealth(false);
                    return;
                }

                // Always install CABLE before plain microphone monitoring. The virtual link must never
                // depend on another application's meter/capture request succeeding.
                configuration = new AudioConfiguration(
                    ConfiguredInputId,
                    NoiseSuppression && CanProcess,
                    TestMode && CanProcess,
                    _settings.PerformanceMode,
                    CompatibilityMode,
                    StudioVoice && CanProcess,
                    SelectedStudioVoiceProfile);
                await _routeRecovery.AttemptAsync(
                    _lastAudioProbe?.VirtualRoute,
                    () => _audio.ConfigureAsync(configuration, _lifetime.Token));
                UpdateAudioHealth(true);
                SetAudioError("");
            }
            finally { _configurationGate.Release(); }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // After a failure, health comes from the engine's last status: running counts as
            // healthy unless the route is blocked.
            AudioStatus? status = _audio.LastStatus;
            UpdateAudioHealth(status?.Running == true
                && status.State != "route-blocked");
            SynchronizeTestMode();
            if (!_disposed)
                SetAudioError(error.Message, monitor: status?.State == "monitor-error");
        }
    }

    private void AudioChanged(object? sender, AudioStatus status)
    {
        // May run on an engine thread, so it only stores the newest status for the UI timer.
        if (_disposed || _dispatcher.HasShutdownStarted) return;
        // Native level callbacks may arrive far faster than WPF's layout rate. Store
        // only the newest status and let a fixed-rate UI timer apply it. This keeps
        // functional transitions prompt while making input rate independent of the
        // rendering/layout queue.
        Interlocked.Exchange(ref _pendingAudioStatus, status);
    }

    private void ApplyPendingAudioStatus()
    {
        if (_disposed) return;
        // Takes and clears the pending status in one step, so each status is applied at most once.
        AudioStatus? status = Interlocked.Exchange(ref _pendingAudioStatus, null);
        if (status is null) return;

        UpdateAudioHealth(_ready && status.Running && status.State != "route-blocked");
        Set(ref _audioPreparing, status.State == "preparing", nameof(AudioActivityLabel));
        // A running status without a route or monitor error resets the retry backoff and clears
        // the audio error.
        if (status.Running && status.State is not "route-blocked"
            and not "monitor-error")
        {
            _retryDelay = 5;
            SetAudioError("");
        }
        // Meters read zero whenever they are inactive, even if the engine reports levels.
        InputLevel = MetersActive ? status.InputLevel : 0;
        OutputLevel = MetersActive ? status.OutputLevel : 0;
        if (status.State == "monitor-error")
        {
            SynchronizeTestMode();
            SetAudioError(status.Message, monitor: true);
        }
        if (status.State is "failed" or "error" or "route-blocked")
        {
            SetAudioError(status.Message);
            InputLevel = OutputLevel = 0;
        }
    }

    private void SynchronizeTestMode()
    {
        // A router restart aborts the whole output stream. Keep user-visible state aligned
        // with the restarted router, whose plain monitor is then recreated automatically.
        if (!_testMode || _audio.TestModeEnabled) return;
        _testMode = false;
        Changed(nameof(TestMode));
        Changed(nameof(MetersActive));
        ResetInactiveMeters();
    }

    private void ResetInactiveMeters()
    {
        if (!MetersActive) InputLevel = OutputLevel = 0;
    }

    private void LicenseChanged(object? sender, EventArgs e)
    {
        if (_disposed || _dispatcher.HasShutdownStarted) return;
        // License events can arrive off the UI thread, so the handler re-posts itself to the
        // dispatcher.
        if (!_dispatcher.CheckAccess()) { _dispatcher.BeginInvoke(() => LicenseChanged(sender, e)); return; }

        Changed(nameof(CanProcess));
        Changed(nameof(IsActivated));
        Changed(nameof(LicenseBadge));
        Changed(nameof(LicenseStatus));
        Changed(nameof(AudioActivityLabel));
        Changed(nameof(MicrophoneIsOn));
        Changed(nameof(VoiceProcessingActive));
        Changed(nameof(StudioVoiceStatus));
        Changed(nameof(SuppressionActive));
        Changed(nameof(MetersActive));
        Changed(nameof(CompactLicenseBadge));
        Changed(nameof(SettingsLicenseBadge));
        Changed(nameof(SettingsLicenseSummary));
        _showSavedKey = false;
        Changed(nameof(SavedLicenseKeyText));
        Changed(nameof(HasSavedLicenseKey));
        Changed(nameof(ShowSavedKeyLabel));
        // Losing processing rights turns test mode off in the engine and the UI before
        // reconfiguring.
        if (!CanProcess)
        {
            _audio.SetTestMode(false);
            _testMode = false;
            Changed(nameof(TestMode));
            InputLevel = OutputLevel = 0;
        }
        RequestConfiguration();
    }

    private ICommand Command(Action action) => new RelayCommand(() =>
    {
        // Each relay command clears the previous error before running, so only its own failure is
        // shown.
        try { ErrorMessage = ""; action(); }
        catch (Exception error) { ErrorMessage = error.Message; }
    });

    private void SetAudioError(string message, bool monitor = false)
    {
        // Updates the bindings when either the message or the monitor flag changes; Set raises
        // ErrorMessage for the message.
        bool diagnosticChanged = _audioErrorIsMonitor != monitor;
        _audioErrorIsMonitor = monitor;
        if (!Set(ref _audioErrorMessage, message, nameof(ErrorMessage)) && !diagnosticChanged) return;
        Changed(nameof(MicrophoneErrorMessage));
        Changed(nameof(HasMicrophoneErrorMessage));
    }

    private ICommand BusyCommand(Func<Task> action) =>
        new AsyncCommand(() => RunBusy(action), () => !IsUpdateBusy && !_disposed);

    private void UpdateAudioHealth(bool running)
    {
        if (!Set(ref _audioHealthy, running, nameof(MetersActive))) return;
        ResetInactiveMeters();
        Changed(nameof(AudioIsRunning));
        Changed(nameof(MicrophoneIsOn));
        Changed(nameof(AudioActivityLabel));
    }

    public void HideSavedLicenseKey()
    {
        _showSavedKey = false;
        // Clear transient key text, visibility state and accessibility-projected secret
        // before the process-owned settings window returns to its tray host.
        LicenseKey = "";
        Changed(nameof(SavedLicenseKeyText));
        Changed(nameof(ShowSavedKeyLabel));
        Changed(nameof(LicenseKey));
    }

    private async Task RunBusy(Func<Task> action)
    {
        // Silently ignores a second request while busy; cancellations are not reported as errors.
        if (IsBusy || IsUpdateBusy || _disposed) return;
        IsBusy = true;
        ErrorMessage = "";
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { ErrorMessage = error.Message; }
        finally { IsBusy = false; }
    }

    public Task SuspendAsync()
    {
        _audioLifecycle.Suspend();
        return StopAudioForSuspensionAsync();
    }

    private async Task StopAudioForSuspensionAsync()
    {
        // WPF owns draining its dispatcher and UI work. This backend gate serializes
        // internally submitted reconfiguration or recovery work behind the same suspension.
        _ready = false;
        _audio.SetTestMode(false);
        _testMode = false;
        Changed(nameof(TestMode));
        Changed(nameof(MetersActive));
        InputLevel = OutputLevel = 0;
        // Waits without a token so a stop always follows any configuration still running.
        await _configurationGate.WaitAsync();
        try { await _audio.StopAsync(); }
        finally { _configurationGate.Release(); }
    }

    public async Task ResumeAsync()
    {
        // Devices are re-read before the gate resumes, since endpoints may change during
        // suspension.
        await RefreshDevicesAsync();
        if (_disposed) return;

        _audioLifecycle.Resume();
        _ready = _audioLifecycle.CanRun;
        // Raised because suspension cleared test mode without notifying the toggle.
        Changed(nameof(TestMode));
        await ApplyConfigurationAsync();
    }

    public async Task StopAsync()
    {
        _audioLifecycle.Stop();
        _ready = false;
        _audio.SetTestMode(false);
        // Cancelling the lifetime first makes in-flight work exit before the gate wait and the
        // final engine stop.
        _lifetime.Cancel();
        _recoveryTimer.Stop();
        _audioStatusTimer.Stop();
        InputLevel = OutputLevel = 0;
        Changed(nameof(MetersActive));
        await _configurationGate.WaitAsync();
        try { await _audio.StopAsync(); }
        finally { _configurationGate.Release(); }
    }

    public void StopTestMode()
    {
        if (TestMode) TestMode = false;
    }

    public void AcknowledgeSetup()
    {
        if (IsAudioReady && !_setupRebootRequired && !_settings.SetupCompleted)
            ChangeSettings(_settings with { SetupCompleted = true }, configure: false);
    }

    public void Dispose()
    {
        // Idempotent; the lifecycle is stopped before _disposed is set, and handlers are detached
        // before the engine is disposed.
        if (_disposed) return;
        _audioLifecycle.Stop();
        _disposed = true;
        _ready = false;
        _audio.SetTestMode(false);
        _lifetime.Cancel();
        _recoveryTimer.Stop();
        _audioStatusTimer.Stop();
        Interlocked.Exchange(ref _pendingAudioStatus, null);
        DisposeUpdates();
        _audio.StatusChanged -= AudioChanged;
        _license.Changed -= LicenseChanged;
        // The license service is disposed even if disposing the audio engine throws.
        try { _audio.Dispose(); }
        finally { _license.Dispose(); }
    }

    /// <summary>
    /// Returns whether the value changed, so callers can chain further notifications; the event
    /// name defaults to the calling property.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string property = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(property);
        return true;
    }

    private void Changed([CallerMemberName] string property = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));

}
