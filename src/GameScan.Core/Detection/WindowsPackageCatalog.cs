using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace GameScan.Core.Detection;

/// <summary>Packages for the current user, read from Windows' own package database.</summary>
public sealed class WindowsPackageCatalog : IPackageCatalog
{
    public IReadOnlyList<InstalledPackage> ListPackages(CancellationToken cancellationToken)
    {
        var packages = new List<InstalledPackage>();

        // Empty string = the current user.
        foreach (var package in new PackageManager().FindPackagesForUser(string.Empty))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A package can be removed between the listing and reading its properties.
            // Skip it rather than taking the whole scan down with it.
            var familyName = Read(() => package.Id.FamilyName);
            var name = Read(() => package.Id.Name);
            if (string.IsNullOrWhiteSpace(familyName) || string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            packages.Add(new InstalledPackage
            {
                FamilyName = familyName,
                Name = name,
                DisplayName = Read(() => package.DisplayName),
                PublisherDisplayName = Read(() => package.PublisherDisplayName)
                    ?? Read(() => package.Id.Publisher),
                InstallLocation = Read(() => package.InstalledLocation?.Path),
                Version = Read(() => FormatVersion(package.Id.Version)),
                InstalledDate = ReadValue(() => package.InstalledDate),
                IsFramework = ReadValue(() => package.IsFramework) ?? false,
                IsResourcePackage = ReadValue(() => package.IsResourcePackage) ?? false,
                IsSystem = ReadValue(() => package.SignatureKind == PackageSignatureKind.System) ?? false,
                LogoPath = Read(() =>
                {
                    // Only a file URI yields a path; any other logo scheme leaves LogoPath null.
                    var logo = package.Logo;
                    return logo is { IsFile: true } ? logo.LocalPath : null;
                }),
            });
        }

        return packages;
    }

    private static string FormatVersion(PackageVersion version)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}");

    /// <summary>
    /// Reads one piece of package data, turning a vanished package into "not available"
    /// rather than a failed scan. Programming errors still propagate.
    /// </summary>
    private static string? Read(Func<string?> read)
    {
        try
        {
            // Whitespace-only text becomes null, so callers never see an empty string.
            var value = read()?.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (Exception ex) when (IsPackageReadProblem(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Struct results become nullable so a failed read is distinguishable from a real false or
    /// default.
    /// </summary>
    private static T? ReadValue<T>(Func<T> read) where T : struct
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (IsPackageReadProblem(ex))
        {
            return null;
        }
    }

    /// <summary>
    /// Only these exception types count as a vanished or unreadable package; anything else ends the
    /// scan.
    /// </summary>
    private static bool IsPackageReadProblem(Exception ex)
        => ex is COMException or System.IO.IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException;
}
