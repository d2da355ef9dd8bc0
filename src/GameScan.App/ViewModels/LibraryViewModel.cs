using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using GameScan.Core.Api;
using GameScan.Core.Detection;

namespace GameScan.App.ViewModels;

/// <summary>
/// The games found in one store, with the rows under it and its own select all / none.
/// </summary>
public sealed class StoreGroupViewModel : ObservableObject
{
    private readonly Action _selectionChanged;
    private bool _changingAll;

    public StoreGroupViewModel(string store, IEnumerable<DetectedGame> games, Action selectionChanged)
    {
        Store = store;
        _selectionChanged = selectionChanged;

        // Each row reports back through OnRowChanged, so the group and the page both recount when
        // one box is ticked.
        Games = [.. games.Select(game => new GameRowViewModel(game, OnRowChanged))];

        SelectAllCommand = new RelayCommand(() => SetAll(true));
        SelectNoneCommand = new RelayCommand(() => SetAll(false));
    }

    /// <summary>The store's name, for example Steam or Xbox/Game Pass.</summary>
    public string Store { get; }

    public IReadOnlyList<GameRowViewModel> Games { get; }

    public RelayCommand SelectAllCommand { get; }

    public RelayCommand SelectNoneCommand { get; }

    /// <summary>How many of these games are ticked.</summary>
    public int SelectedCount => Games.Count(game => game.IsSelected);

    /// <summary>"7 of 12 selected" above a group's list.</summary>
    public string SelectionText => $"{SelectedCount} of {Games.Count} selected";

    /// <summary>
    /// Ticks every row while row notifications are held back, then raises one refresh for the
    /// group. Without the flag, a group of 500 games would recount the selection 500 times.
    /// </summary>
    private void SetAll(bool selected)
    {
        // Set before the loop so each row's callback returns early in OnRowChanged; cleared before
        // the single refresh below, which would otherwise be swallowed too.
        _changingAll = true;
        foreach (var game in Games)
        {
            game.IsSelected = selected;
        }
        _changingAll = false;

        OnRowChanged();
    }

    private void OnRowChanged()
    {
        // With every row in the group changed at once, raise one refresh for the group
        // instead of one per row.
        if (_changingAll)
        {
            return;
        }

        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionText));
        // Lets the page recount its own totals and the sync button's state after this group's
        // count changes.
        _selectionChanged();
    }

    public override string ToString() => Store;
}

/// <summary>
/// Everything the signed-in screen shows, and the two actions it can take: scan a PC, and
/// send the picked rows to AlviLia.
/// </summary>
public sealed class LibraryViewModel : ObservableObject
{
    /// <summary>
    /// Scan delegate: reports per-source progress as it goes and returns the games plus each
    /// source's final state.
    /// </summary>
    private readonly Func<IProgress<SourceProgress>, CancellationToken, Task<ScanResult>> _scan;
    private readonly AlviLiaApiClient _api;
    private readonly Uri _libraryUrl;
    private readonly Func<string?> _pickSavePath;
    private readonly Action<Uri> _openUrl;
    private readonly Action<string?> _sessionExpired;

    private LibraryState _state;
    private double _scanProgress;
    private string? _scanNote;
    private string? _statusMessage;
    private string? _syncSummary;
    private string? _syncProblem;
    private string _profileSummary = "Checking your AlviLia library…";
    private bool _isSyncing;
    private DateTimeOffset _scannedAt;

    /// <summary>The games of the last scan, one group per store.</summary>
    public ObservableCollection<StoreGroupViewModel> Stores { get; } = new();

    public LibraryViewModel(
        IReadOnlyList<string> sourceNames,
        Func<IProgress<SourceProgress>, CancellationToken, Task<ScanResult>> scan,
        AlviLiaApiClient api,
        Uri webBaseUrl,
        Func<string?> pickSavePath,
        Action<Uri> openUrl,
        Action<string?> sessionExpired)
    {
        ArgumentNullException.ThrowIfNull(sourceNames);

        _scan = scan;
        _api = api;
        _libraryUrl = new Uri(webBaseUrl, "app/collection");
        _pickSavePath = pickSavePath;
        _openUrl = openUrl;
        _sessionExpired = sessionExpired;

        Sources = [.. sourceNames.Select(name => new SourceRowViewModel(name))];

        EmptyMessage =
            "GameScan looked in " + Text.List(sourceNames) +
            ". Games installed under another Windows account aren't found.";

        // Scanning is blocked while a sync runs, because a scan clears the rows the sync will
        // write results back onto.
        ScanCommand = new AsyncRelayCommand(ScanAsync, () => !IsSyncing);
        // Sync needs at least one ticked row; OnSelectionChanged re-raises this whenever a tick
        // changes.
        SyncCommand = new AsyncRelayCommand(SyncAsync, () => SelectedCount > 0);
        SaveListCommand = new RelayCommand(SaveList, () => TotalCount > 0);
        ViewLibraryCommand = new RelayCommand(() => _openUrl(_libraryUrl));
    }

    /// <summary>The sources the bottom bar lights up, one per row.</summary>
    public IReadOnlyList<SourceRowViewModel> Sources { get; }

    /// <summary>What the page says when a scan finds nothing at all.</summary>
    public string EmptyMessage { get; }

    public AsyncRelayCommand ScanCommand { get; }

    public AsyncRelayCommand SyncCommand { get; }

    public RelayCommand SaveListCommand { get; }

    public RelayCommand ViewLibraryCommand { get; }

    public LibraryState State
    {
        get => _state;
        private set
        {
            // The three Is* flags derive from State, so they are only re-raised when State really
            // changed.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(IsWelcome));
                OnPropertyChanged(nameof(IsScanning));
                OnPropertyChanged(nameof(IsResults));
            }
        }
    }

    public bool IsWelcome => State == LibraryState.Welcome;

    public bool IsScanning => State == LibraryState.Scanning;

    public bool IsResults => State == LibraryState.Results;

    /// <summary>What is already in the AlviLia library, and when it was last synced.</summary>
    public string ProfileSummary
    {
        get => _profileSummary;
        private set => SetProperty(ref _profileSummary, value);
    }

    /// <summary>0 while scanning starts, 100 when every source has answered.</summary>
    public double ScanProgress
    {
        get => _scanProgress;
        private set => SetProperty(ref _scanProgress, value);
    }

    public int TotalCount => Stores.Sum(store => store.Games.Count);

    public int SelectedCount => Stores.Sum(store => store.SelectedCount);

    public bool HasGames => TotalCount > 0;

    public bool HasNoGames => !HasGames;

    /// <summary>"5,083 games found on this PC".</summary>
    public string ResultsHeading => HasGames
        ? Text.Count(TotalCount, "game") + " found on this PC"
        : "No games found on this PC";

    /// <summary>What the sync button reads; it names the count it is about to send.</summary>
    public string SyncButtonText =>
        IsSyncing ? "Syncing…"
        : SelectedCount > 0 ? "Sync " + Text.Count(SelectedCount, "game") + " to AlviLia"
        : "Sync to AlviLia";

    /// <summary>An advisory shown above the results when something could not be scanned.</summary>
    public string? ScanNote
    {
        get => _scanNote;
        private set
        {
            if (SetProperty(ref _scanNote, value))
            {
                OnPropertyChanged(nameof(HasScanNote));
            }
        }
    }

    public bool HasScanNote => !string.IsNullOrEmpty(ScanNote);

    /// <summary>What the person is told about, while they are waiting.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>"2,847 games synced to your AlviLia library." after a sync.</summary>
    public string? SyncSummary
    {
        get => _syncSummary;
        private set
        {
            if (SetProperty(ref _syncSummary, value))
            {
                OnPropertyChanged(nameof(HasSyncSummary));
            }
        }
    }

    public bool HasSyncSummary => !string.IsNullOrEmpty(SyncSummary);

    /// <summary>Why a sync could not happen at all.</summary>
    public string? SyncProblem
    {
        get => _syncProblem;
        private set
        {
            if (SetProperty(ref _syncProblem, value))
            {
                OnPropertyChanged(nameof(HasSyncProblem));
            }
        }
    }

    public bool HasSyncProblem => !string.IsNullOrEmpty(SyncProblem);

    public bool IsSyncing
    {
        get => _isSyncing;
        private set
        {
            if (SetProperty(ref _isSyncing, value))
            {
                OnPropertyChanged(nameof(SyncButtonText));
                // ScanCommand's CanExecute reads IsSyncing, so the button only re-enables once
                // told.
                ScanCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>What the library already holds for this account, for the welcome text.</summary>
    public async Task LoadProfileAsync()
    {
        try
        {
            var profile = await _api.GetProfileAsync(CancellationToken.None);

            // An empty library that has never been synced gets its own wording; a count of zero
            // after an earlier sync still shows the count and date.
            ProfileSummary = profile.DigitalGameCount == 0 && profile.LastGamescanSyncAt is null
                ? "Nothing synced to your AlviLia library yet."
                : Text.Count(profile.DigitalGameCount, "game") + " in your AlviLia library" +
                    (profile.LastGamescanSyncAt is { } at
                        ? " · Last synced " + at.LocalDateTime.ToString("d MMMM yyyy", CultureInfo.CurrentCulture)
                        : string.Empty);
        }
        catch (ApiException)
        {
            // Scanning a PC needs no profile, so do not leave the welcome page looking
            // broken when the server is down.
            ProfileSummary = "Couldn't load your AlviLia library. You can still scan.";
        }
        catch (GameScan.Core.Auth.AuthException error)
        {
            // A rejected session hands control back to the shell, which shows sign-in with this
            // message instead of a welcome text.
            if (error.SessionRejected)
            {
                _sessionExpired(error.Message);
            }
            else
            {
                ProfileSummary = "Couldn't load your AlviLia library. You can still scan.";
            }
        }
    }

    private async Task ScanAsync()
    {
        // Resets every source row before the scan, so rows from the previous scan are not counted
        // as done.
        foreach (var source in Sources)
        {
            // Every source starts each scan out as waiting, so a second scan does not show
            // the first one's results against sources that may have failed this time.
            source.Apply(new SourceProgress(source.Name, SourceState.Waiting, 0));
        }

        ScanProgress = 0;
        SyncSummary = null;
        SyncProblem = null;
        StatusMessage = null;
        State = LibraryState.Scanning;

        // Progress reports arrive on the thread that created the Progress, here the UI thread, so
        // ShowProgress may touch bound rows.
        var outcome = await _scan(new Progress<SourceProgress>(ShowProgress), CancellationToken.None);
        // Replays the final state of every source after the scan has finished.
        foreach (var progress in outcome.Sources)
        {
            // A source that failed before it could report says so on its own row.
            ShowProgress(progress);
        }

        var unreadable = outcome.Sources
            .Where(source => source.State == SourceState.Failed)
            .Select(source => source.Source)
            .ToList();

        ScanNote = unreadable.Count == 0
            ? null
            : "GameScan couldn't read " + Text.List(unreadable) + ", so games from there may be missing.";

        // Kept for the saved list, so a file saved later still records when these games were
        // found.
        _scannedAt = DateTimeOffset.Now;
        Stores.Clear();

        // Groups come out in the store order given by GameStores.OrderOf, not in the order the
        // games were detected.
        foreach (var group in outcome.Games
            .GroupBy(game => game.Store)
            .OrderBy(group => GameStores.OrderOf(group.Key)))
        {
            Stores.Add(new StoreGroupViewModel(group.Key, group, OnSelectionChanged));
        }

        // These counts are computed from Stores, which raises no change for them, so each one is
        // raised by hand once the groups are rebuilt.
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(HasGames));
        OnPropertyChanged(nameof(HasNoGames));
        OnPropertyChanged(nameof(ResultsHeading));
        SaveListCommand.RaiseCanExecuteChanged();
        // Also refreshes the sync button for the new selection.
        OnSelectionChanged();

        // Switched last, so the results screen appears with its lists and counts already filled
        // in.
        State = LibraryState.Results;
    }

    private void ShowProgress(SourceProgress progress)
    {
        // A report for a source not in Sources changes no row but still recomputes progress.
        Sources.FirstOrDefault(source => source.Name == progress.Source)?.Apply(progress);

        var done = Sources.Count(source =>
            source.State is SourceState.Done or SourceState.Failed);

        // Done and Failed both count as answered; with 4 sources and 3 answered this gives 75. With
        // no sources at all it reads 100 rather than dividing by zero.
        ScanProgress = Sources.Count == 0 ? 100 : 100.0 * done / Sources.Count;
    }

    private void OnSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SyncButtonText));
        SyncCommand.RaiseCanExecuteChanged();
    }

    private async Task SyncAsync()
    {
        // Taken as a list once, so the results can be matched back to rows by index.
        var rows = Stores
            .SelectMany(store => store.Games)
            .Where(game => game.IsSelected)
            .ToList();

        if (rows.Count == 0)
        {
            return;
        }

        SyncSummary = null;
        SyncProblem = null;
        StatusMessage = "Sending " + Text.Count(rows.Count, "game") + " to AlviLia…";
        IsSyncing = true;

        try
        {
            var outcome = await _api.SyncGamesAsync([.. rows.Select(row => row.Game)], CancellationToken.None);

            // Results are matched to rows by position, stopping at the shorter of the two lists so
            // a short reply cannot index past either.
            for (var index = 0; index < rows.Count && index < outcome.Results.Count; index++)
            {
                rows[index].Apply(outcome.Results[index]);
            }

            var failed = outcome.Results.Count(result => result.Status == SyncStatus.Failed);
            // Anything not Failed counts as synced, and the count comes from the reply rather than
            // from how many rows were sent.
            var synced = outcome.Results.Count - failed;

            SyncSummary = failed == 0
                ? Text.Count(synced, "game") + " synced to your AlviLia library."
                : Text.Count(synced, "game") + " synced to your AlviLia library. " +
                    Text.Count(failed, "game") + " couldn't be synced; the reason is shown next to each one.";
        }
        catch (ApiException error)
        {
            SyncProblem = error.Message;
        }
        catch (GameScan.Core.Auth.AuthException error)
        {
            if (error.SessionRejected)
            {
                _sessionExpired(error.Message);
                // Returns past the profile reload, because the screen is being replaced by
                // sign-in.
                return;
            }

            SyncProblem = error.Message;
        }
        finally
        {
            StatusMessage = null;
            IsSyncing = false;
        }

        // The welcome text quotes the library's size, so it reads from the server again once
        // what this PC added has been counted.
        if (HasSyncSummary)
        {
            await LoadProfileAsync();
        }
    }

    private void SaveList()
    {
        var path = _pickSavePath();
        if (path is null)
        {
            return;
        }

        try
        {
            GameListExporter.Save(
                path,
                Stores.SelectMany(store => store.Games)
                    .Select(row => (row.Game, row.IsSelected)),
                _scannedAt);

            StatusMessage = "List saved to " + path + ".";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "Couldn't save the list. (" + error.Message + ")";
        }
    }
}

/// <summary>Small text helpers shared by the view models.</summary>
internal static class Text
{
    /// <summary>"1,240 games" or "1 game".</summary>
    public static string Count(int count, string noun) =>
        count == 1
            ? "1 " + noun
            : count.ToString("N0", CultureInfo.CurrentCulture) + " " + noun + "s";

    /// <summary>"Steam, Xbox and Microsoft Store".</summary>
    public static string List(IReadOnlyList<string> items) =>
        items.Count switch
        {
            0 => string.Empty,
            1 => items[0],
            _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1],
        };
}
