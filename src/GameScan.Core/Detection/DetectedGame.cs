namespace GameScan.Core.Detection;

/// <summary>One installed game, as a store's own records describe it.</summary>
public sealed record DetectedGame
{
    /// <summary>The title as the store shows it.</summary>
    public required string Name { get; init; }

    /// <summary>One of <see cref="GameStores"/>.</summary>
    public required string Store { get; init; }

    /// <summary>One of <see cref="DetectionSources"/>: where on this PC the game was found.</summary>
    public string? DetectionSource { get; init; }

    /// <summary>The store's own id for the game, when it has one.</summary>
    public string? StoreGameId { get; init; }

    public string? Publisher { get; init; }

    public string? InstallLocation { get; init; }

    public string? Version { get; init; }

    public DateTimeOffset? InstallDate { get; init; }

    /// <summary>Zero when the store doesn't say.</summary>
    public long SizeInBytes { get; init; }

    public string? IconPath { get; init; }
}
