using GameScan.Core;
using GameScan.Core.Api;
using GameScan.Core.Detection;

namespace GameScan.App.ViewModels;

/// <summary>One source's line in the progress view.</summary>
public sealed class SourceRowViewModel : ObservableObject
{
    private SourceState _state;
    private string _statusText;

    /// <summary>Creates a row in its starting state.</summary>
    public SourceRowViewModel(string name)
    {
        // State starts at the enum default, which the Apply switch also shows as "Waiting".
        _statusText = "Waiting";
        Name = name;
    }

    /// <summary>The source's display name, for example "Steam".</summary>
    public string Name { get; }

    /// <summary>Where the source is in the scan.</summary>
    public SourceState State
    {
        get => _state;
        private set => SetProperty(ref _state, value);
    }

    /// <summary>The count, "Looking…" or that the source couldn't be read.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>Applies one progress report from the scan.</summary>
    public void Apply(SourceProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        State = progress.State;
        // Any state not listed, including new ones, falls back to "Waiting".
        StatusText = progress.State switch
        {
            SourceState.Scanning => "Looking…",
            SourceState.Done => Text.Count(progress.Count, "game"),
            SourceState.Failed => "Couldn't read",
            _ => "Waiting",
        };
    }

    /// <inheritdoc/>
    public override string ToString() => Name;
}

/// <summary>One detected game and its sync result.</summary>
public sealed class GameRowViewModel : ObservableObject
{
    /// <summary>
    /// Called after every change to IsSelected so the owning list can update totals or commands; it
    /// is not called for the initial selection.
    /// </summary>
    private readonly Action _selectionChanged;

    private bool _isSelected;
    private RowStatus _status;
    private string _statusText;
    private string? _statusDetail;

    /// <summary>Creates a row for one game, selected by default.</summary>
    public GameRowViewModel(DetectedGame game, Action selectionChanged)
    {
        _selectionChanged = selectionChanged;

        // Selected until somebody says otherwise.
        _isSelected = true;
        Game = game;
        // Blank parts are dropped: publisher "Valve" with no version gives "Valve"; neither gives
        // an empty string.
        Detail = string.Join(
            " · ",
            new[] { game.Publisher, game.Version is null ? null : $"Version {game.Version}" }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>The game as detection found it.</summary>
    public DetectedGame Game { get; }

    /// <summary>The game's title.</summary>
    public string Name => Game.Name;

    /// <summary>
    /// Publisher and version, for example "Electronic Arts · Version 1.2.7"; empty when detection
    /// found neither.
    /// </summary>
    public string Detail { get; }

    /// <summary>Whether the row has any <see cref="Detail"/>.</summary>
    public bool HasDetail => Detail.Length > 0;

    /// <summary>Where the game is installed, when known.</summary>
    public string? InstallLocation => Game.InstallLocation;

    /// <summary>Whether the install location is known.</summary>
    public bool HasInstallLocation => !string.IsNullOrEmpty(Game.InstallLocation);

    /// <summary>Whether the row is sent when syncing; defaults to selected.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // SetProperty returns false when the value is unchanged, so the callback fires only on
            // real changes.
            if (SetProperty(ref _isSelected, value))
            {
                _selectionChanged();
            }
        }
    }

    /// <summary>How the row's status is drawn.</summary>
    public RowStatus Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>Where the game went: added, updated, or why it wasn't synced.</summary>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>Supporting text under <see cref="StatusText"/>; <c>null</c> until there is any.</summary>
    public string? StatusDetail
    {
        get => _statusDetail;
        private set
        {
            // HasStatusDetail is computed, so its change notice has to be raised by hand here.
            if (SetProperty(ref _statusDetail, value))
            {
                OnPropertyChanged(nameof(HasStatusDetail));
            }
        }
    }

    /// <summary>Whether there is anything to show under <see cref="StatusText"/> at all.</summary>
    public bool HasStatusDetail => !string.IsNullOrEmpty(StatusDetail);

    /// <summary>Applies the game's sync outcome.</summary>
    public void Apply(GameSyncResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // On failure the detail holds the server's message; any earlier success text is overwritten.
        if (result.Status == SyncStatus.Failed)
        {
            Status = RowStatus.Error;
            StatusText = "Couldn't sync";
            StatusDetail = result.Error;
            return;
        }

        Status = RowStatus.Success;
        // Any status other than Failed and Added counts as "Updated".
        StatusText = result.Status == SyncStatus.Added ? "Added" : "Updated";
        // A matched catalog title is only noted, not displayed; unmatched games show no detail.
        StatusDetail = result.MatchedGameTitle is null ? null : "In the AlviLia catalog";
    }

    /// <inheritdoc/>
    public override string ToString() => Name;
}
