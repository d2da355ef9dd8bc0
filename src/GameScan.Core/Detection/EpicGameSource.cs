using System.Text.Json;
using System.Text.Json.Serialization;

namespace GameScan.Core.Detection;

/// <summary>
/// Reads the Epic Games Launcher's install manifests: one <c>*.item</c> JSON file per installed
/// item. Add-ons, unfinished installs and items that aren't games are left out.
/// </summary>
public sealed class EpicGameSource : IGameSource
{
    private readonly string _manifestFolder;

    /// <param name="manifestFolder">Where the manifests are; null means the launcher's own folder.</param>
    public EpicGameSource(string? manifestFolder)
    {
        _manifestFolder = manifestFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
    }

    public string Name => GameStores.Epic;

    public IReadOnlyList<DetectedGame> FindGames(CancellationToken cancellationToken)
    {
        // No launcher, or one that has never installed anything.
        if (!Directory.Exists(_manifestFolder))
        {
            return Array.Empty<DetectedGame>();
        }

        var games = new List<DetectedGame>();
        // A game can leave more than one manifest behind; the first one found counts.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string path in Directory.GetFiles(_manifestFolder, "*.item"))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (ReadManifest(path) is { StoreGameId: { } id } game && seen.Add(id))
            {
                games.Add(game);
            }
        }

        return games;
    }

    /// <summary>One manifest, or null when it isn't a complete, installed game or can't be read.</summary>
    private static DetectedGame? ReadManifest(string path)
    {
        EpicManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<EpicManifest>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // One bad manifest can't hide the others.
            return null;
        }

        string? appName = manifest?.AppName?.Trim();
        string? name = manifest?.DisplayName?.Trim();
        if (manifest is null || string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(name) || manifest.IsIncompleteInstall)
        {
            return null;
        }

        // An add-on names the game it belongs to; the game itself names itself or nothing.
        bool isAddOn = !string.IsNullOrEmpty(manifest.MainGameAppName)
            && !string.Equals(manifest.MainGameAppName, appName, StringComparison.OrdinalIgnoreCase);
        bool isGame = manifest.AppCategories?.Contains("games", StringComparer.OrdinalIgnoreCase) == true;
        if (isAddOn || !isGame)
        {
            return null;
        }

        string? installLocation = PathText.Normalize(manifest.InstallLocation);
        return new DetectedGame
        {
            Name = name,
            Store = GameStores.Epic,
            DetectionSource = DetectionSources.EpicManifest,
            StoreGameId = appName,
            InstallLocation = installLocation,
            Version = manifest.AppVersionString,
            SizeInBytes = Math.Max(manifest.InstallSize, 0),
            IconPath = installLocation is null || string.IsNullOrWhiteSpace(manifest.LaunchExecutable)
                ? null
                : PathText.Normalize(Path.Combine(installLocation, manifest.LaunchExecutable)),
        };
    }

    /// <summary>The fields of a launcher manifest that GameScan reads.</summary>
    private sealed record EpicManifest
    {
        public string? DisplayName { get; init; }
        public string? AppName { get; init; }
        public string? MainGameAppName { get; init; }
        public string? InstallLocation { get; init; }
        public string? LaunchExecutable { get; init; }
        public string? AppVersionString { get; init; }
        public long InstallSize { get; init; }

        [JsonPropertyName("bIsIncompleteInstall")]
        public bool IsIncompleteInstall { get; init; }

        public List<string>? AppCategories { get; init; }
    }
}
