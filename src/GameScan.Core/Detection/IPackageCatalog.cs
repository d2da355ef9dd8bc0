namespace GameScan.Core.Detection;

/// <summary>
/// Store/uninstall inventory of installed packages.
/// </summary>
public interface IPackageCatalog
{
    /// <summary>
    /// Callers receive a read-only list and must not expect to modify it.
    /// </summary>
    IReadOnlyList<InstalledPackage> ListPackages(CancellationToken cancellationToken);
}
