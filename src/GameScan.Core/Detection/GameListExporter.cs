using System.Globalization;

namespace GameScan.Core.Detection;

/// <summary>Writes the scan's games to a plain text file the person can keep or share.</summary>
public static class GameListExporter
{
    /// <summary>
    /// One line saying when the scan was made, then one line a game in the order given: ticked or
    /// not, its name, its store, and where it is installed when that is known. Write errors are
    /// left to the caller.
    /// </summary>
    public static void Save(string path, IEnumerable<(DetectedGame Game, bool IsSelected)> rows, DateTimeOffset scannedAt)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(rows);

        var lines = new List<string>
        {
            "Games found on this PC by GameScan, scanned " + scannedAt.ToString("d MMMM yyyy HH:mm", CultureInfo.CurrentCulture) + ".",
        };

        foreach (var (game, isSelected) in rows)
        {
            string line = (isSelected ? "[x] " : "[ ] ") + game.Name + " | " + game.Store;
            lines.Add(string.IsNullOrEmpty(game.InstallLocation) ? line : line + " | " + game.InstallLocation);
        }

        // UTF-8, so titles in any language come through.
        File.WriteAllLines(path, lines);
    }
}
