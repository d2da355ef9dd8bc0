using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace GameScan.App.Updates;

/// <summary>
/// One version GameScan knows how to put in place: a version number and the
/// handle to install it. Nothing outside the updater should have to know
/// which feed produced it.
/// </summary>
public sealed record AvailableUpdate(string Version, object? Handle = null);

/// <summary>
/// Finds, downloads and applies newer versions of GameScan.
/// </summary>
public interface IAppUpdater
{
    /// <summary>False when this copy is not an installed one, so there is
    /// nothing to update.</summary>
    bool IsInstalled { get; }

    /// <summary>Newest version, or null when this copy is already the newest one.</summary>
    Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken);

    /// <summary>Downloads every file the update needs.</summary>
    Task DownloadAsync(AvailableUpdate update, Action<int> progress, CancellationToken cancellationToken);

    /// <summary>Applies the downloaded update and restarts into it.</summary>
    void RestartInto(AvailableUpdate update);
}

/// <summary>An updater with nothing to update.
/// Makes "Check for updates" a quiet no instead of an error.</summary>
public sealed class NoUpdater : IAppUpdater
{
    public bool IsInstalled => false;

    public Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken) =>
        Task.FromResult<AvailableUpdate?>(null);

    public Task DownloadAsync(AvailableUpdate update, Action<int> progress, CancellationToken cancellationToken) =>
        Task.CompletedTask;

    public void RestartInto(AvailableUpdate update)
    {
    }
}

/// <summary>Velopack-backed updater: checks the given feed folder or address,
/// downloads a newer version and applies it on restart.</summary>
[SupportedOSPlatform("windows")]
public sealed class VelopackUpdater : IAppUpdater
{
    private readonly UpdateManager _manager;

    public VelopackUpdater(Uri feed)
    {
        _manager = new UpdateManager(CreateSource(feed));
    }

    public bool IsInstalled => _manager.IsInstalled;

    public async Task<AvailableUpdate?> CheckAsync(CancellationToken cancellationToken)
    {
        var info = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        // Velopack's check takes no token, so cancellation is only noticed after the check
        // returns.
        cancellationToken.ThrowIfCancellationRequested();
        // A feed can report its newest release even when it equals or is older than this copy;
        // that case counts as up to date, not as an update.
        if (info is null || (_manager.CurrentVersion is { } current && info.TargetFullRelease.Version <= current))
            return null;

        // The Velopack info rides along as the handle so download and restart can use it without
        // callers knowing the type.
        return new AvailableUpdate(info.TargetFullRelease.Version.ToString(), info);
    }

    public Task DownloadAsync(AvailableUpdate update, Action<int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        return _manager.DownloadUpdatesAsync(InfoOf(update), progress, cancellationToken);
    }

    public void RestartInto(AvailableUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        _manager.ApplyUpdatesAndRestart(InfoOf(update).TargetFullRelease);
    }

    /// <summary>
    /// Only updates made by CheckAsync carry an UpdateInfo; one built elsewhere, or from NoUpdater,
    /// throws here.
    /// </summary>
    private static UpdateInfo InfoOf(AvailableUpdate update) =>
        update.Handle as UpdateInfo
        ?? throw new InvalidOperationException("This update did not come from the update folder.");

    /// <summary>
    /// HTTP(S) address or a local or mirrored folder containing Velopack's
    /// releases and packages. SimpleFileSource takes the folder;
    /// SimpleWebSource takes any direct feed URL.
    /// </summary>
    private static IUpdateSource CreateSource(Uri feed)
    {
        ArgumentNullException.ThrowIfNull(feed);
        return feed.IsFile
            ? new SimpleFileSource(new DirectoryInfo(feed.LocalPath))
            : new SimpleWebSource(feed.AbsoluteUri);
    }
}
