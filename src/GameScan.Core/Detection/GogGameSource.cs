/*
 * Lists GOG games from the subkeys under GamesKey in the 32-bit view of HKEY_LOCAL_MACHINE. It
 * keeps only entries that have a gameName and no dependsOn value, and turns each one into a
 * DetectedGame with its path, version, install date and executable.
 */
using System.Globalization;

namespace GameScan.Core.Detection;

public sealed class GogGameSource : IGameSource
{
    private IRegistryReader _registry;

    private const string GamesKey = @"SOFTWARE\GOG.com\Games";

    public GogGameSource(IRegistryReader registry) => _registry = registry;

    public string Name => GameStores.Gog;

    public IReadOnlyList<DetectedGame> FindGames(CancellationToken cancellationToken)
    {
        var games = new List<DetectedGame>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The subkeys are read once up front; the cancellation check inside the loop only stops
        // the processing of entries already returned.
        IReadOnlyList<RegistryEntry> entries = _registry.ReadSubKeys(RegistryRoot.LocalMachine, RegistryBitness.Bit32, GamesKey);
        foreach (RegistryEntry entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string? name = entry.Get("gameName");
            // gameName only appears on parent games; DLC carries dependsOn instead.
            if (name is null || entry.Get("dependsOn") is not null)
            {
                continue;
            }
            // Falls back to the subkey name when gameID is absent. The set is case-insensitive, so
            // the first entry for an id wins and later ones are dropped.
            string id = entry.Get("gameID") ?? entry.KeyName;
            if (!seen.Add(id))
            {
                continue;
            }
            games.Add(new DetectedGame
            {
                Name = name,
                Store = GameStores.Gog,
                DetectionSource = DetectionSources.GogRegistry,
                StoreGameId = id,
                InstallLocation = PathText.Normalize(entry.Get("path")),
                Version = entry.Get("ver"),
                InstallDate = ParseDate(entry.Get("installDate")),
                IconPath = PathText.Normalize(entry.Get("exe")),
            });
        }
        return games;
    }

    /// <summary>yyyy-MM-dd, the only shape GOG Galaxy writes here.</summary>
    private static DateTimeOffset? ParseDate(string? text)
    {
        // A null, empty or unparseable value gives null rather than failing the entry. A parsed
        // value with no zone is taken as local time, so the offset is the machine's.
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime date))
        {
            return null;
        }
        return new DateTimeOffset(date);
    }
}
