/*
 * Runs the application's update checks and update installs. Checks come from an hourly timer that
 * only acts after 12 hours, from turning on automatic updates, or from a command; a newer release
 * found by a check can then be downloaded and handed to the App to launch. Each check or install
 * runs between BeginUpdateOperation and EndUpdateOperation inside try/finally. That pair owns
 * _updateOperation, a cancellation source linked to the view model's lifetime, together with the
 * busy and installer-opening flags. NotifyUpdates requeries every busy-aware command, so the
 * driver, setup and license commands stay disabled while update work runs. The highest feed
 * version seen is persisted so that a feed offering an older version is refused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using ZenviVel.Services;

namespace ZenviVel.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Disposed in DisposeUpdates together with the timer stop and operation cancel.
    /// </summary>
    private readonly WindowsUpdateService _updates = new();
    private string _updateStatus = "Updates have not been checked yet.";

    public string UpdateStatus => _updateStatus;
    public bool UpdateIsCurrent => _updateIsCurrent;
    /// <summary>
    /// Shows "Up to date" only after the last completed check found no newer release; any other
    /// status, including progress and errors, is shown as written.
    /// </summary>
    public string UpdateSummary => _updateIsCurrent ? "Up to date" : _updateStatus;
    public bool IsUpdateBusy => _isUpdateBusy;
    /// <summary>
    /// Needs a release found by the most recent check and no update or busy work in progress;
    /// CheckForUpdatesAsync clears the release at the start of every check.
    /// </summary>
    public bool CanInstallUpdate => _availableUpdate is not null && !_isUpdateBusy && !IsBusy;

    public bool AutomaticUpdates
    {
        get => _settings.AutomaticUpdates;
        set
        {
            // Turning automatic updates on starts an immediate check, ignoring the 12-hour window;
            // the check returns at once if another update operation is already busy.
            if (value == AutomaticUpdates) return;
            ChangeSettings(_settings with { AutomaticUpdates = value }, configure: false);
            if (value) _ = CheckForUpdatesAsync();
        }
    }

    public ICommand CheckForUpdatesCommand { get; private set; } = null!;
    public ICommand InstallUpdateCommand { get; private set; } = null!;
    public ICommand CancelUpdateCommand { get; private set; } = null!;

    [MemberNotNull(nameof(CheckForUpdatesCommand), nameof(InstallUpdateCommand), nameof(CancelUpdateCommand))]
    private void InitializeUpdates()
    {
        // These predicates are only re-evaluated when NotifyUpdates calls Notify, so every change
        // to the busy or installer flags must go through it.
        CheckForUpdatesCommand = new UpdateActionCommand(CheckForUpdatesAsync, () => !_isUpdateBusy && !_disposed);
        InstallUpdateCommand = new UpdateActionCommand(
            InstallUpdateAsync, () => CanInstallUpdate && !_disposed);
        // Cancel is offered only while an operation runs and before the installer is being opened;
        // after that point the install is committed.
        CancelUpdateCommand = new UpdateActionCommand(
            () => { _updateOperation?.Cancel(); return Task.CompletedTask; },
            () => _isUpdateBusy && !_openingUpdateInstaller && !_disposed);
    }

    public void StartUpdateChecks()
    {
        // A second call does nothing once the timer exists; the hourly tick and this first call
        // both defer to the 12-hour due check.
        if (_disposed || _updateTimer is not null) return;
        _updateTimer = new DispatcherTimer(TimeSpan.FromHours(1), DispatcherPriority.Background,
            async (_, _) => await CheckForUpdatesIfDueAsync(), _dispatcher);
        _ = CheckForUpdatesIfDueAsync();
    }

    private Task CheckForUpdatesIfDueAsync()
    {
        DateTimeOffset? lastCheck = _settings.LastUpdateCheckUtc;
        // Skips when automatic updates are off or the last check was under 12 hours ago, for
        // example last check at 10:00 and now 21:00 gives 11 h and skips, while 22:30 gives 12.5 h
        // and checks; a last check stamped in the future counts as due.
        if (!AutomaticUpdates || (lastCheck is not null && lastCheck.Value <= DateTimeOffset.UtcNow
            && DateTimeOffset.UtcNow - lastCheck.Value < TimeSpan.FromHours(12)))
            return Task.CompletedTask;
        return CheckForUpdatesAsync();
    }

    private async Task CheckForUpdatesAsync()
    {
        // Reentrancy guard: a timer tick, the settings toggle and the command can all arrive while
        // a check is running.
        if (_isUpdateBusy || _disposed) return;
        BeginUpdateOperation("Checking for updates…");
        // Cleared before the feed is read so a failed check leaves nothing installable.
        _availableUpdate = null;
        try
        {
            WindowsUpdateRelease candidate = await _updates.CheckAsync(_updateOperation!.Token);
            // A malformed version string throws FormatException, which UpdateError reports as an
            // invalid feed.
            Version latest = Version.Parse(candidate.Version);
            // Downgrade guard: with 2.3.0 stored and a feed offering 2.2.0, the check fails before
            // anything is saved or offered.
            if (Version.TryParse(_settings.HighestUpdateVersion, out Version? highest) && latest < highest)
                throw new InvalidDataException("The update feed is older than a previously verified release. Try again later.");
            // Saved only after the guard passes; the timestamp restarts the 12-hour window and the
            // version becomes the new floor.
            ChangeSettings(_settings with
            {
                LastUpdateCheckUtc = DateTimeOffset.UtcNow,
                HighestUpdateVersion = candidate.Version
            }, configure: false);
            if (latest > WindowsUpdateService.CurrentVersion)
            {
                _availableUpdate = candidate;
                SetUpdateStatus("ZenviVel " + candidate.DisplayName + " is available.");
            }
            else SetUpdateStatus("ZenviVel is up to date.", isCurrent: true);
        }
        catch (OperationCanceledException)
        {
            // A cancellation on this operation's own source, from the cancel command or shutdown,
            // is reported as cancelled; any other OperationCanceledException is reported as a
            // timeout.
            if (!_disposed)
                SetUpdateStatus(_updateOperation?.IsCancellationRequested == true
                    ? "Update check cancelled." : "The update check timed out. Try again.");
        }
        catch (Exception error)
        {
            if (!_disposed) SetUpdateStatus(UpdateError(error));
        }
        finally { EndUpdateOperation(); }
    }

    private async Task InstallUpdateAsync()
    {
        // The pattern copies the release into a local, so the rest of the install is unaffected if
        // a later step changes _availableUpdate.
        if (!CanInstallUpdate || _disposed || _availableUpdate is not { } release) return;
        BeginUpdateOperation("Downloading update…");
        string? installer = null;
        bool launched = false;
        try
        {
            // Captured so that progress callbacks can tell whether they still belong to the
            // operation in progress.
            CancellationTokenSource operation = _updateOperation!;
            // Progress<int> posts to the context it was created on, so status updates land on the
            // UI thread after the download call may already have returned.
            var progress = new Progress<int>(percent =>
            {
                // An asynchronous progress post can straggle past completion or cancellation;
                // ignore a superseded operation rather than claiming install or cancelling.
                if (!_disposed && !_openingUpdateInstaller && ReferenceEquals(operation, _updateOperation)
                    && operation != null && !operation.IsCancellationRequested)
                    SetUpdateStatus($"Downloading update… {percent}%");
            });
            // Returns the installer path; the finally block deletes its whole directory unless
            // setup was launched.
            installer = await _updates.DownloadAsync(release, progress, operation.Token);
            // Re-checks here because cancellation can arrive just as the download finishes.
            operation.Token.ThrowIfCancellationRequested();
            // From this point the cancel command is disabled and late progress posts are ignored.
            _openingUpdateInstaller = true;
            NotifyUpdates();
            SetUpdateStatus("Opening update setup…");
            launched = await ((App)System.Windows.Application.Current)
                .InstallUpdateAsync(installer, release, operation.Token);
            // A false result means setup was not launched; the status tells the user to check
            // again after reopening, and finally removes the downloaded files.
            if (!launched && !_disposed)
                SetUpdateStatus("ZenviVel is closing. Check for updates after reopening it.");
        }
        catch (OperationCanceledException)
        {
            if (!_disposed)
                SetUpdateStatus(_updateOperation?.IsCancellationRequested == true
                    ? "Update download cancelled." : "The update download timed out. Try again.");
        }
        catch (Exception error)
        {
            if (!_disposed) SetUpdateStatus(UpdateError(error));
        }
        finally
        {
            // Once the launched setup owns the installer the application no longer owns that
            // staging directory; deleting it here would cancel the verified setup.
            if (!launched && installer is not null)
            {
                // Deletes the installer's containing directory recursively; IO and access errors
                // are swallowed so cleanup never replaces the reported outcome.
                try { Directory.Delete(Path.GetDirectoryName(installer)!, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Always runs last, so busy and installer flags clear even after a failure or
            // cancellation.
            EndUpdateOperation();
        }
    }

    // Convert network, feed and verification failures into a bounded, actionable state
    // rather than surfacing infrastructure details in an unhandled exception.
    private static string UpdateError(Exception error) => error switch
    {
        HttpRequestException => "Could not reach the update server. Check your connection and try again.",
        JsonException or FormatException or KeyNotFoundException or InvalidOperationException
            => "The update feed is invalid. No update was accepted.",
        CryptographicException => "The update signature or checksum is invalid. No update was installed.",
        Win32Exception { NativeErrorCode: 1223 }
            => "Update installation was cancelled in Windows.",
        _ => "Update failed: " + error.Message
    };

    private void BeginUpdateOperation(string status)
    {
        // Linked to _lifetime, so StopAsync or Dispose cancelling the lifetime also cancels the
        // check or download.
        _updateOperation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _isUpdateBusy = true;
        SetUpdateStatus(status);
        NotifyUpdates();
    }

    private void EndUpdateOperation()
    {
        // Disposed and cleared together; a straggling progress post then fails its ReferenceEquals
        // test.
        _updateOperation?.Dispose();
        _updateOperation = null;
        _isUpdateBusy = false;
        _openingUpdateInstaller = false;
        NotifyUpdates();
    }

    /// <summary>
    /// isCurrent defaults to false, so every status except an up-to-date result clears the current
    /// flag.
    /// </summary>
    private void SetUpdateStatus(string status, bool isCurrent = false)
    {
        _updateStatus = status;
        _updateIsCurrent = isCurrent;
        Changed(nameof(UpdateStatus));
        Changed(nameof(UpdateSummary));
        Changed(nameof(UpdateIsCurrent));
    }

    private void NotifyUpdates()
    {
        Changed(nameof(IsUpdateBusy));
        Changed(nameof(CanInstallUpdate));
        // The as-casts skip any command that is not an UpdateActionCommand.
        foreach (ICommand command in new[] { CheckForUpdatesCommand, InstallUpdateCommand, CancelUpdateCommand })
            (command as UpdateActionCommand)?.Notify();
        // Commands built by BusyCommand check IsUpdateBusy in their predicates, so they are
        // requeried here as well.
        foreach (ICommand command in new[] { RefreshDevicesCommand, InstallDriverCommand,
                 UninstallDriverCommand, CompleteSetupCommand,
                 ActivateLicenseCommand, DeactivateLicenseCommand })
            (command as AsyncCommand)?.Notify();
    }

    /// <summary>
    /// Cancelling lets a running operation's own finally call EndUpdateOperation; the source is not
    /// disposed here.
    /// </summary>
    private void DisposeUpdates()
    {
        _updateTimer?.Stop();
        _updateOperation?.Cancel();
        _updates.Dispose();
    }

    /// <summary>
    /// Cancels without disposing, so the running operation still cleans up through its finally
    /// block.
    /// </summary>
    public void CancelUpdateForShutdown() => _updateOperation?.Cancel();
}
