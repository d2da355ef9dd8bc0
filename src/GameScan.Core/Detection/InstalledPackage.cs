/*
 * Immutable record of one package's identity and metadata, filled by WindowsPackageCatalog, which
 * leaves optional fields null when a property cannot be read.
 */
namespace GameScan.Core.Detection;

/// <summary>One package installed for the current user, as Windows reports it.</summary>
public sealed record InstalledPackage
{
    public required string FamilyName { get; init; }

    public required string Name { get; init; }

    public string? DisplayName { get; init; }

    public string? PublisherDisplayName { get; init; }

    public string? InstallLocation { get; init; }

    public string? Version { get; init; }

    public DateTimeOffset? InstalledDate { get; init; }

    public bool IsFramework { get; init; }

    public bool IsResourcePackage { get; init; }

    /// <summary>
    /// True when the package signature kind is System, and false when it could not be read.
    /// </summary>
    public bool IsSystem { get; init; }

    public string? LogoPath { get; init; }
}
