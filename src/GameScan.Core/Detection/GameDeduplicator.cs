namespace GameScan.Core.Detection;

/// <summary>
/// Joins the sources' findings into one list. A game that two sources both see (Epic's own
/// manifest and its uninstall entry, say) is listed once, as the earlier source found it.
/// </summary>
public static class GameDeduplicator
{
    /// <summary>
    /// The games in the order given, leaving out any whose install location, or whose store and
    /// name (ignoring case), an earlier game already has.
    /// </summary>
    public static IReadOnlyList<DetectedGame> Merge(IEnumerable<DetectedGame> games)
    {
        ArgumentNullException.ThrowIfNull(games);

        var merged = new List<DetectedGame>();
        var locations = new HashSet<string>(StringComparer.Ordinal);
        var titles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (DetectedGame game in games)
        {
            string? location = PathText.ComparisonKey(game.InstallLocation);
            // The store and name are joined by a character neither can hold.
            string title = game.Store + "\0" + game.Name;
            if ((location is not null && locations.Contains(location)) || titles.Contains(title))
            {
                continue;
            }

            if (location is not null)
            {
                locations.Add(location);
            }

            titles.Add(title);
            merged.Add(game);
        }

        return merged;
    }
}
