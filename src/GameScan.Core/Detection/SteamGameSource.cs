using System.Globalization;

namespace GameScan.Core.Detection;

/// <summary>
/// Reads Steam's install layout directly: the install folder from Steam's own registry entry, then one
/// <c>appmanifest_*.acf</c> per installed game in every library folder, whose libraries are themselves read from
/// <c>libraryfolders.vdf</c>. No Steam process is needed once the folder is known.
/// </summary>
public sealed class SteamGameSource : IGameSource
{
    /// <summary>The Steamworks Common Redistributables package has its own manifest and would otherwise be listed as a game.</summary>
    private const string RedistributablesAppId = "228980";

    /// <summary>The manifest's install-state flag for a fully installed game.</summary>
    private const long FullyInstalledFlag = 0x4;

    private readonly IRegistryReader _registry;

    public SteamGameSource(IRegistryReader registry)
    {
        _registry = registry;
    }

    public string Name => GameStores.Steam;

    public IReadOnlyList<DetectedGame> FindGames(CancellationToken cancellationToken)
    {
        string? steamFolder = FindSteamFolder();
        if (steamFolder is null)
        {
            return Array.Empty<DetectedGame>();
        }

        List<DetectedGame> games = new();
        // A game can appear under more than one library; recording the id stops it being listed twice.
        HashSet<string> seenIds = new(StringComparer.Ordinal);

        foreach (string library in FindLibraries(steamFolder))
        {
            // Checked once per library and again per manifest, so cancelling stops a scan within
            // one file's read.
            cancellationToken.ThrowIfCancellationRequested();

            string steamApps = Path.Combine(library, "steamapps");
            foreach (string manifestPath in ListManifests(steamApps))
            {
                cancellationToken.ThrowIfCancellationRequested();

                DetectedGame? game = ReadManifest(manifestPath, steamApps);
                // A manifest that returns null, or a game already taken from an earlier library,
                // adds nothing; the first library listing an id wins.
                if (game?.StoreGameId is { } id && seenIds.Add(id))
                {
                    games.Add(game);
                }
            }
        }

        return games;
    }

    /// <summary>
    /// The current-user value is read first; where that is missing, the machine-wide install-folder value is used,
    /// and only while it still points at a real directory.
    /// </summary>
    private string? FindSteamFolder()
    {
        // The 32-bit view is read for the machine-wide value; a relative or empty value left by
        // normalizing is rejected by the directory check below.
        string? path = PathText.Normalize(_registry.ReadString(RegistryRoot.CurrentUser, RegistryBitness.Default, @"Software\Valve\Steam", "SteamPath")
            ?? _registry.ReadString(RegistryRoot.LocalMachine, RegistryBitness.Bit32, @"SOFTWARE\Valve\Steam", "InstallPath"));

        // A folder recorded in the registry but since deleted yields null, so the whole scan
        // returns an empty list rather than failing.
        return path is { } folder && Directory.Exists(folder) ? folder : null;
    }

    /// <summary>
    /// The owning folder first (it always counts), then the additional roots declared in
    /// <c>libraryfolders.vdf</c> — numbered keys whose value, or whose <c>path</c> entry, is the root folder.
    /// </summary>
    private static List<string> FindLibraries(string steamFolder)
    {
        // The owning folder goes in first and is marked seen, so a numbered entry that repeats it
        // is dropped without regard to case.
        List<string> libraries = new() { steamFolder };
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { steamFolder };

        // The steamapps copy is tried before the config copy; a missing or unreadable file falls
        // through to the next.
        foreach (string file in new[]
                 {
                     Path.Combine(steamFolder, "steamapps", "libraryfolders.vdf"),
                     Path.Combine(steamFolder, "config", "libraryfolders.vdf"),
                 })
        {
            ValveDataNode? root = TryParse(file);

            // Either spelling of the block name is accepted.
            ValveDataNode? block = root?["libraryfolders"] ?? root?["LibraryFolders"];
            if (block is null)
            {
                continue;
            }

            // Keys are numbered strings such as "0" or "1"; NumberStyles.None rejects signs and
            // spaces, so only plain digits count.
            foreach ((string key, ValveDataNode node) in block.Children)
            {
                // Only the numbered entries are roots; metadata such as "contentstatsid" is skipped.
                if (int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out _)
                    && PathText.Normalize(node.Value ?? node.GetString("path")) is { } folder
                    && seen.Add(folder))
                {
                    libraries.Add(folder);
                }
            }

            // The first file that holds the block is enough.
            break;
        }

        return libraries;
    }

    /// <summary>Manifest names are <c>appmanifest_&lt;numeric id&gt;.acf</c>, so the file name is the filter.</summary>
    private static string[] ListManifests(string steamApps)
    {
        try
        {
            // A library whose folder is gone or locked gives no manifests instead of ending the
            // scan.
            return Directory.Exists(steamApps)
                ? Directory.GetFiles(steamApps, "appmanifest_*.acf")
                : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// One manifest. Null is returned for anything that is not installed and complete, for the Steamworks
    /// redistribution package, and for files that are malformed rather than merely odd.
    /// </summary>
    private static DetectedGame? ReadManifest(string manifestPath, string steamApps)
    {
        ValveDataNode? state = TryParse(manifestPath)?["AppState"];
        if (state is null)
        {
            return null;
        }

        string? appId = state.GetString("appid")?.Trim();
        string? name = state.GetString("name")?.Trim();
        if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Both tests are needed: the named package is caught by id, other redistributables only by
        // their name.
        if (appId == RedistributablesAppId || name.Contains("redistributable", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A readable StateFlags value counts as installed only when its 4 bit is set.
        if (long.TryParse(state.GetString("StateFlags"), NumberStyles.None, CultureInfo.InvariantCulture, out long stateFlags)
            && (stateFlags & FullyInstalledFlag) == 0)
        {
            return null;
        }

        string? installDir = state.GetString("installdir")?.Trim();

        // An absent or unreadable size leaves zero; the Max below keeps the reported size from
        // going negative.
        _ = long.TryParse(state.GetString("SizeOnDisk"), NumberStyles.None, CultureInfo.InvariantCulture, out long size);

        return new DetectedGame
        {
            Name = name,
            Store = GameStores.Steam,
            DetectionSource = DetectionSources.SteamLibrary,
            StoreGameId = appId,
            InstallLocation = string.IsNullOrEmpty(installDir)
                ? null
                : Path.Combine(steamApps, "common", installDir),
            SizeInBytes = Math.Max(size, 0),
        };
    }

    /// <summary>An unreadable or corrupt file is treated like a missing one, so one bad manifest cannot hide the others.</summary>
    private static ValveDataNode? TryParse(string path)
    {
        try
        {
            // A missing file gives null without an exception; FormatException is the parser's
            // signal for a damaged file.
            return File.Exists(path) ? ValveDataFile.Parse(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
    }
}
