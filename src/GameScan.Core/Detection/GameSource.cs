/*
 * Defines fixed text labels for five local game stores, and the interface each store scanner
 * implements to return its detected games as a read-only list.
 */
using System.Collections.Generic;
namespace GameScan.Core.Detection;

public static class DetectionSources
{
    public const string SteamLibrary = "Steam library";
    public const string EpicManifest = "Epic Games manifest";
    public const string GogRegistry = "GOG registry";
    public const string MicrosoftStorePackage = "Microsoft Store package";
    public const string InstalledPrograms = "Windows installed programs";
}

/// <summary>Enumerates installed games from one local store.</summary>
public interface IGameSource
{
    string Name { get; }
    /// <summary>
    /// Runs synchronously; any cancellation depends on the implementation checking the token.
    /// </summary>
    IReadOnlyList<DetectedGame> FindGames(CancellationToken cancellationToken);
}
