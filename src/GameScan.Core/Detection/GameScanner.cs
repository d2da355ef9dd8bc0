/*
 * Runs each registered game source in turn on the thread pool and reports a Scanning entry, then a
 * Done or Failed entry, for each source. At the end, every collected game is handed to
 * GameDeduplicator.Merge. A source that throws is recorded as Failed with its exception message
 * and the scan moves on to the next source. Cancellation is not caught and stops the whole scan.
 * The returned ScanResult pairs the merged games with one outcome per source, in source order.
 */
namespace GameScan.Core.Detection;

public sealed record SourceProgress(string Source, SourceState State, int Count = 0, string? Error = null);

public sealed record ScanResult(IReadOnlyList<DetectedGame> Games, IReadOnlyList<SourceProgress> Sources);

/// <summary>
/// Runs every library source, one after another, and merges their findings into one list.
/// </summary>
public sealed class GameScanner
{
    private readonly IReadOnlyList<IGameSource> _sources;

    public GameScanner(IEnumerable<IGameSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Materialises the sequence once, so a lazy enumerable is not re-run on each scan and
        // later changes to it are not seen.
        _sources = [.. sources];
    }

    /// <summary>
    /// Builds a new list on every read, in the same order the sources are scanned.
    /// </summary>
    public IReadOnlyList<string> SourceNames => [.. _sources.Select(source => source.Name)];

    /// <summary>The production set: every store the machine might have.</summary>
    public static GameScanner CreateDefault()
    {
        var registry = new WindowsRegistryReader();
        return new([
            new SteamGameSource(registry),
            new EpicGameSource(null),
            new GogGameSource(registry),
            new MicrosoftStoreGameSource(new WindowsPackageCatalog()),
            new RegistryGameSource(registry),
        ]);
    }

    /// <param name="progress">Per-store progress.</param>
    public async Task<ScanResult> ScanAsync(
        IProgress<SourceProgress>? progress,
        CancellationToken cancellationToken)
    {
        var found = new List<DetectedGame>();
        var outcomes = new List<SourceProgress>(_sources.Count);
        foreach (IGameSource source in _sources)
        {
            // Checked between sources, so a cancel requested while one source runs is acted on
            // here only at the next source boundary, unless that source reacts to the token
            // itself.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new SourceProgress(source.Name, SourceState.Scanning));
            SourceProgress outcome;
            try
            {
                IReadOnlyList<DetectedGame> games = await Task.Run(
                    () => source.FindGames(cancellationToken), cancellationToken).ConfigureAwait(false);
                found.AddRange(games);
                outcome = new SourceProgress(source.Name, SourceState.Done, games.Count);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // One unhealthy store must not lose everyone else's library.
                outcome = new SourceProgress(source.Name, SourceState.Failed, Error: exception.Message);
            }
            outcomes.Add(outcome);
            progress?.Report(outcome);
        }

        return new ScanResult(GameDeduplicator.Merge(found), outcomes);
    }
}
