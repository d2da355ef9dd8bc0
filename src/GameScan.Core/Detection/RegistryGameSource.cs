using System.Globalization;

namespace GameScan.Core.Detection;

/// <summary>
/// Finds games from Windows' "Installed apps" registry database
/// (<c>HKLM\...\Uninstall</c>, both views, plus HKCU).
///
/// This register lists what Steam/Epic/GOG do <i>not</i> own: EA App, Ubisoft Connect,
/// Battle.net games and standalone installers.
/// </summary>
public sealed class RegistryGameSource : IGameSource
{
    public const string SourceName = "Installed programs";

    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string SteamKeyPrefix = "Steam App ";
    private const string UbisoftKeyPrefix = "Uplay Install ";

    /// <summary>
    /// Order matters: the 64-bit machine view is read first, so its entry wins when the same name
    /// appears in later views.
    /// </summary>
    private static readonly (RegistryRoot Root, RegistryBitness Bitness)[] Views =
    [
        (RegistryRoot.LocalMachine, RegistryBitness.Bit64),
        (RegistryRoot.LocalMachine, RegistryBitness.Bit32),
        (RegistryRoot.CurrentUser, RegistryBitness.Default),
    ];

    private IRegistryReader _registry;

    public RegistryGameSource(IRegistryReader registry)
    {
        _registry = registry;
    }

    public string Name => SourceName;

    public IReadOnlyList<DetectedGame> FindGames(CancellationToken cancellationToken)
    {
        var games = new List<DetectedGame>();
        // Duplicates are dropped by display name, ignoring case, not by key, so two different keys
        // with one name yield one game.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (root, bitness) in Views)
        {
            foreach (var entry in _registry.ReadSubKeys(root, bitness, UninstallKey))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var game = ReadEntry(entry);
                if (game is not null && names.Add(game.Name))
                {
                    games.Add(game);
                }
            }
        }

        return games;
    }

    private static DetectedGame? ReadEntry(RegistryEntry entry)
    {
        // Publisher is read before the name check because both the GOG filter and the store guess
        // need it.
        var displayName = entry.Get("DisplayName");
        var publisher = entry.Get("Publisher");

        if (displayName is null)
        {
            return null;
        }

        // System components, child entries (ParentKeyName) and updates or hotfixes never count as
        // games.
        if (entry.Get("SystemComponent") == "1"
            || entry.Get("ParentKeyName") is not null
            || IsUpdate(entry.Get("ReleaseType"))
            // Steam's own key, and GOG's copy of its database with none of the other register fields.
            || entry.KeyName.StartsWith(SteamKeyPrefix, StringComparison.OrdinalIgnoreCase)
            || string.Equals(publisher, "GOG.com", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A Ubisoft registration marks something Ubisoft Connect installed, but that does not make it a game.
        var ubisoft = entry.KeyName.StartsWith(UbisoftKeyPrefix, StringComparison.OrdinalIgnoreCase);
        // Ubisoft entries are kept unless classified as never a game; everything else must look
        // like a game.
        var acceptsName = ubisoft
            ? !InstalledProgramClassifier.IsNeverGame(displayName, publisher)
            : InstalledProgramClassifier.IsLikelyGame(displayName, publisher);
        if (!acceptsName)
        {
            return null;
        }

        return new DetectedGame
        {
            Name = displayName,
            Store = StoreFor(publisher, fromUbisoft: ubisoft),
            DetectionSource = DetectionSources.InstalledPrograms,
            StoreGameId = entry.KeyName,
            Publisher = publisher,
            InstallLocation = PathText.Normalize(entry.Get("InstallLocation")),
            Version = entry.Get("DisplayVersion"),
            InstallDate = ParseInstallDate(entry.Get("InstallDate")),
            SizeInBytes = ParseSize(entry.Get("EstimatedSize")),
            IconPath = CleanIconPath(entry.Get("DisplayIcon")),
        };
    }

    private static bool IsUpdate(string? releaseType)
        => releaseType is not null
            && (releaseType.Contains("update", StringComparison.OrdinalIgnoreCase)
                || releaseType.Contains("hotfix", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The store a registered program belongs to, judged by its publisher. Anything
    /// under the "Uplay Install" prefix counts as Ubisoft Connect whatever its publisher.
    /// </summary>
    private static string StoreFor(string? publisher, bool fromUbisoft)
    {
        // Ubisoft is checked before EA and Blizzard, so a publisher naming several companies maps
        // to Ubisoft Connect.
        if (fromUbisoft || Has(publisher, "ubisoft"))
        {
            return GameStores.Ubisoft;
        }

        if (Has(publisher, "electronic arts"))
        {
            return GameStores.Ea;
        }

        return Has(publisher, "blizzard") ? GameStores.BattleNet : GameStores.Other;
    }

    private static bool Has(string? text, string value)
        => text?.Contains(value, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>yyyyMMdd. Uninstaller entries do not always have one.</summary>
    internal static DateTimeOffset? ParseInstallDate(string? text)
        => DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var date)
            ? new DateTimeOffset(date)
            : null;

    /// <summary><c>EstimatedSize</c> is 1 KB blocks.</summary>
    internal static long ParseSize(string? kilobytes)
        => long.TryParse(kilobytes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var size) && size > 0
            ? size * 1024
            : 0;

    /// <summary>
    /// <c>DisplayIcon</c> is often "path,index" rather than just a path.
    /// </summary>
    internal static string? CleanIconPath(string? displayIcon)
    {
        if (string.IsNullOrWhiteSpace(displayIcon))
        {
            return null;
        }

        var trimmed = displayIcon.Trim();
        // Only a trailing integer after the last comma is cut, so "game.exe,0" becomes "game.exe"
        // while a comma inside a path is kept.
        var comma = trimmed.LastIndexOf(',');
        // comma > 0 keeps a value starting with a comma from being cut to an empty path.
        if (comma > 0 && int.TryParse(trimmed.AsSpan(comma + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
        {
            trimmed = trimmed[..comma];
        }

        return PathText.Normalize(trimmed);
    }
}
