using System;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using GameScan.App.Updates;

namespace GameScan.App.ViewModels;

/// <summary>
/// The "About" page's road to a new version. The person asks when they want
/// to know, and GameScan may take a quiet look at startup.
///
/// "Check for updates" finds a newer version -> it downloads -> "Restart to
/// update" applies it and opens the new version.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UpdateViewModel : ObservableObject
{
    public const string CheckingText = "Checking for updates…";
    public const string UpToDateText =
        "GameScan is up to date.";
    public const string TryLaterText =
        "Couldn't check for updates just now. GameScan will look again the next time it starts.";

    private readonly IAppUpdater _updater;
    private readonly Func<bool> _isBusy;
    private AvailableUpdate? _ready;
    private string? _statusText;
    private bool _isWorking;

    public UpdateViewModel(string version, IAppUpdater updater, Func<bool> isBusy)
    {
        ArgumentNullException.ThrowIfNull(updater);
        _updater = updater;
        _isBusy = isBusy;

        VersionText = "Version " + version;
        CanUpdate = ReadIsInstalled(updater);

        CheckCommand = new AsyncRelayCommand(
            () => CheckAsync(quiet: false),
            () => CanUpdate && !_isWorking && !IsUpdateReady);
        RestartCommand = new RelayCommand(Restart, () => IsUpdateReady && !_isBusy());
    }

    public string VersionText { get; }

    /// <summary>
    /// False when there is no installed copy to replace. The page explains
    /// that instead of offering buttons that cannot succeed.
    /// </summary>
    public bool CanUpdate { get; }

    public AsyncRelayCommand CheckCommand { get; }

    public RelayCommand RestartCommand { get; }

    /// <summary>A short sentence under the version, or null.</summary>
    public string? StatusText
    {
        get => _statusText;
        private set
        {
            if (SetProperty(ref _statusText, value))
                OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrEmpty(StatusText);

    public bool IsUpdateReady => _ready is not null;

    public string? ReadyText =>
        _ready is null ? null : "GameScan " + _ready.Version + " is ready to install.";

    /// <summary>When an update is on hand, "Check for updates" steps aside.</summary>
    public bool ShowCheck => CanUpdate && !_isWorking && !IsUpdateReady;

    /// <summary>
    /// Looks for a newer version and, if there is one, downloads it.
    /// <paramref name="quiet"/> keeps the checking, up-to-date and failure
    /// messages off the page.
    /// </summary>
    public async Task CheckAsync(bool quiet)
    {
        // Every entry point repeats the command's guard, so a startup call or a second click while
        // a check runs, or after a download, does nothing.
        if (!CanUpdate || _isWorking || IsUpdateReady)
            return;

        // Setting the flag before the first await hides the check button and blocks re-entry for
        // the whole check, including its failure path.
        SetWorking(true);
        StatusText = quiet ? null : CheckingText;

        try
        {
            // No cancellation is offered, so once started a check and download always run to
            // completion or failure.
            var update = await _updater.CheckAsync(CancellationToken.None);
            if (update is null)
            {
                StatusText = quiet ? null : UpToDateText;
                return;
            }

            // The download message shows even when quiet, because a download is real work worth
            // seeing.
            StatusText = "Downloading GameScan " + update.Version + "…";
            await _updater.DownloadAsync(update, _ => { }, CancellationToken.None);

            // The update is recorded only after the download finishes, so "Restart to update"
            // never appears for a half-downloaded version.
            _ready = update;
            StatusText = null;
            OnPropertyChanged(nameof(IsUpdateReady));
            OnPropertyChanged(nameof(ReadyText));
        }
        catch (Exception)
        {
            // Any failure, from the check or the download, leaves _ready null, so the next call
            // starts over from the check.
            StatusText = quiet ? null : TryLaterText;
        }
        finally
        {
            // Runs on every path, including the up-to-date return, so the buttons always come
            // back.
            SetWorking(false);
        }
    }

    /// <summary>"Restart to update" depends on whether the app is busy.</summary>
    public void NotifyBusyChanged() => RestartCommand.RaiseCanExecuteChanged();

    /// <summary>
    /// A throwing IsInstalled is read as "not installed", so the page shows its explanation instead
    /// of failing to open.
    /// </summary>
    private static bool ReadIsInstalled(IAppUpdater updater)
    {
        try
        {
            return updater.IsInstalled;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void Restart()
    {
        // Read once so the null test and the hand-off see the same update.
        var update = _ready;
        // Checked again here because Execute can be called without asking CanExecute first.
        if (update is null || _isBusy())
            return;

        try
        {
            // Hands off to the new version and closes this window. Work still
            // in progress would die with it, so the command stays disabled
            // while the app is busy.
            _updater.RestartInto(update);
        }
        catch (Exception)
        {
            // The update stays ready, so the user can press the button again.
            StatusText = "Couldn't restart to update. Close GameScan and open it again to finish.";
        }
    }

    private void SetWorking(bool working)
    {
        _isWorking = working;
        // ShowCheck depends on _isWorking but has no setter that raises its own change.
        OnPropertyChanged(nameof(ShowCheck));
        CheckCommand.RaiseCanExecuteChanged();
        RestartCommand.RaiseCanExecuteChanged();
    }
}
