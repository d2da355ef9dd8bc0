/*
 * Collects Microsoft Store games from the package catalog. Framework, resource and system packages
 * are skipped, IsGame decides the rest, and each package family is reported once. IsGame first
 * trusts a MicrosoftGame.config file in the install folder, then rejects names matching
 * NonGameNameKeywords, then accepts names matching GameNameKeywords, and finally falls back to the
 * publisher list. The display name falls back to the package name when the manifest value is an
 * unresolved ms-resource reference.
 */
using System.IO;

namespace GameScan.Core.Detection;

/// <summary>
/// Games installed from the Microsoft Store, found in the installed package catalog.
/// A package is a game only if it was identifiably one;
/// calculators, photo viewers and gaming apps are left alone.
/// </summary>
public sealed class MicrosoftStoreGameSource : IGameSource
{
    private IPackageCatalog _catalog;

    /// <summary>A native game package carries this file.</summary>
    private const string GameConfigFile = "MicrosoftGame.config";

    public MicrosoftStoreGameSource(IPackageCatalog catalog) => _catalog = catalog;

    public string Name => GameStores.MicrosoftStore;

    public IReadOnlyList<DetectedGame> FindGames(CancellationToken cancellationToken)
    {
        var games = new List<DetectedGame>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The token is passed to the catalog as well as checked for each package below.
        IReadOnlyList<InstalledPackage> packages = _catalog.ListPackages(cancellationToken);
        foreach (InstalledPackage package in packages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The cheap flag tests come first, so the file-system probe in IsGame runs only for
            // packages that could still be games.
            if (package.IsFramework || package.IsResourcePackage || package.IsSystem || !IsGame(package))
            {
                continue;
            }
            // A package can hold several entries (one per architecture); count it once.
            if (!seen.Add(package.FamilyName))
            {
                // Only the first entry of a family is kept, so its name, version and location are
                // the ones reported.
                continue;
            }
            games.Add(new DetectedGame
            {
                Name = DisplayNameOf(package),
                Store = GameStores.MicrosoftStore,
                DetectionSource = DetectionSources.MicrosoftStorePackage,
                StoreGameId = package.FamilyName,
                Publisher = package.PublisherDisplayName,
                InstallLocation = PathText.Normalize(package.InstallLocation),
                Version = package.Version,
                InstallDate = package.InstalledDate,
                IconPath = package.LogoPath,
            });
        }
        return games;
    }

    /// <summary>
    /// Keyword matches are case-insensitive substrings of the package name, not whole words, and
    /// the non-game list is checked before the game list. For example, a name containing "gamebar"
    /// also contains "game" but is rejected. A package with no matching name is a game only if its
    /// publisher display name contains one of GamePublisherKeywords; a null publisher gives false.
    /// </summary>
    internal static bool IsGame(InstalledPackage package)
    {
        // A manifest that declares itself a game settles it; nothing downstream
        // can overrule that evidence.
        if (HasGameConfig(package.InstallLocation))
        {
            return true;
        }

        string name = package.Name;
        if (NonGameNameKeywords.Any(keyword => name.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        if (GameNameKeywords.Any(keyword => name.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        string? publisher = package.PublisherDisplayName;
        return publisher is not null && GamePublisherKeywords.Any(keyword => publisher.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasGameConfig(string? installLocation)
    {
        try
        {
            // A missing or blank install location counts as no config file, so such a package
            // falls through to the name tests.
            return !string.IsNullOrWhiteSpace(installLocation)
                && File.Exists(Path.Combine(installLocation, GameConfigFile));
        }
        catch (ArgumentException)
        {
            // An ArgumentException from combining the path is treated as no config file instead of
            // failing the scan.
            return false;
        }
    }

    private static string DisplayNameOf(InstalledPackage package)
    {
        string? display = package.DisplayName;
        // A value starting with ms-resource: is an unresolved resource reference, not readable
        // text, so the package name is used instead. The same happens for a null or blank value.
        if (!string.IsNullOrWhiteSpace(display) && !display.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
        {
            return display;
        }
        return package.Name;
    }

    /// <summary>
    /// Includes broad fragments such as "host", "service" and "input", which reject any package
    /// name that contains them anywhere.
    /// </summary>
    private static readonly string[] NonGameNameKeywords =
    [
        "xboxapp", "gamingapp", "gamingoverlay", "gameoverlay", "gamecallableui", "gamebar", "gamingservices",
        "gameassist", "xboxgaming", "xboxidentityprovider", "xboxspeechtotextoverlay", "xbox.tcui", "camera", "photos", "soundrecorder",
        "office", "onenote", "skype", "yourphone", "mspaint", "notepad", "calculator", "clock", "weather", "maps",
        "messaging", "people", "wallet", "zune", "feedbackhub", "gethelp", "mixedrealityportal", "cortana", "edge",
        "terminal", "devhome", "widgets", "onedrive", "screensketch", "stickynotes", "todos", "alarms",
        "storepurchaseapp", "windowsstore", "speechtotextoverlay", "identityprovider", "tcui", "quickassist",
        "msteams", "powerautomate", "applicationcompatibility", "videoextension", "imageextension", "mediaextension",
        "runtime", "host", "service", "provider", "client", "control", "input", "sync", "appup", "assistant",
        "armourycrate", "clipchamp", "whatsapp", "dropbox", "adobe", "intel", "nvidia", "realtek", "copilot",
        "bingnews", "bingsearch", "appletv", "crossdevice", "chatgpt-desktop",
    ];

    private static readonly string[] GameNameKeywords =
    [
        "game", "minecraft", "forza", "halo", "doom", "gears", "flight", "ageofempires", "asphalt",
        "candycrush", "solitairecollection", "mahjong", "sudoku", "projecttitan", "seaofthieves",
        "oriandtheblindforest", "oriandthewillofthewisps", "psychonauts", "fallout",
    ];

    private static readonly string[] GamePublisherKeywords =
    [
        "xbox game studios", "microsoft game studios", "mojang", "bethesda", "electronic arts", "ea worldwide llc",
        "activision publishing", "blizzard entertainment", "ubisoft entertainment", "square enix ltd",
        "bandai namco entertainment", "sega", "capcom", "riot games", "king.com", "gameloft", "playrix",
    ];
}
