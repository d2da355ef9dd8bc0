/*
 * Drives the shell view model through sign-out and the update flow, using the test app's wiring
 * with a fake updater. One test adds a scan source that blocks until released. The update tests
 * check the texts and commands shown after a check that finds an update, finds none, or fails.
 * They also check that restarting into an update is held back while a library scan is running.
 */
using GameScan.App.Updates;
using GameScan.App.ViewModels;
using GameScan.Core.Detection;

namespace GameScan.Tests;

public sealed class ShellTests
{
    [Fact]
    public async Task Sign_out_forgets_the_session_and_shows_sign_in()
    {
        using var app = new TestApp();
        await app.SignInAsync();
        Assert.NotNull(app.Store.Saved);

        // Sign-out must clear the stored session and leave no stale error on the sign-in screen it
        // returns to.
        await app.Shell.SignOutCommand.ExecuteAsync();

        Assert.Null(app.Store.Saved);
        Assert.False(app.Session.IsSignedIn);
        Assert.False(app.Shell.IsSignedIn);
        Assert.Null(app.Shell.UserName);
        Assert.Null(app.SignIn.ErrorMessage);
    }

    [Fact]
    public async Task A_found_update_is_downloaded_and_restart_waits_while_the_library_scans()
    {
        // Completing this task is the only thing that lets the blocked source return, so the scan
        // runs until the test decides.
        var scanning = new TaskCompletionSource();
        var updater = new FakeUpdater { Offer = new AvailableUpdate("2.0.0") };
        using var app = new TestApp(scanner: new GameScanner([new WaitingSource(scanning.Task)]), updater: updater);
        await app.SignInAsync();
        var updates = app.Shell.Updates;

        // Even a quiet check downloads a found update at once, so it is ready with no further
        // call.
        await updates.CheckAsync(quiet: true);

        Assert.Same(updater.Offer, updater.Downloaded);
        Assert.True(updates.IsUpdateReady);
        Assert.Equal("GameScan 2.0.0 is ready to install.", updates.ReadyText);
        Assert.False(updates.ShowCheck);
        Assert.Null(updates.StatusText);

        // Not awaited, so the scan stays in progress while restart is tried.
        var scan = app.Library.ScanCommand.ExecuteAsync();
        Assert.False(updates.RestartCommand.CanExecute(null));
        // Executing while disabled must do nothing, so no restart is recorded.
        updates.RestartCommand.Execute(null);
        Assert.Null(updater.RestartedInto);

        scanning.SetResult();
        await scan;
        Assert.True(updates.RestartCommand.CanExecute(null));
        updates.RestartCommand.Execute(null);
        Assert.Same(updater.Offer, updater.RestartedInto);
    }

    [Theory]
    [InlineData(false, false, UpdateViewModel.UpToDateText)]
    [InlineData(true, false, UpdateViewModel.TryLaterText)]
    [InlineData(false, true, null)]
    [InlineData(true, true, null)]
    public async Task A_check_that_finds_nothing_or_fails_says_so_unless_quiet(bool fails, bool quiet, string? expected)
    {
        // Built directly, without a shell. The updater reports itself installed and offers
        // nothing, or throws when fails is set. Quiet checks leave the status empty either way,
        // and only loud ones report up to date or try later.
        var updates = new UpdateViewModel("1.0.0", new FakeUpdater { Fails = fails }, () => false);

        await updates.CheckAsync(quiet);

        Assert.Equal(expected, updates.StatusText);
        Assert.False(updates.IsUpdateReady);
        Assert.True(updates.ShowCheck);
    }

    /// <summary>A source that holds the scan until the test lets it go.</summary>
    private sealed class WaitingSource(Task release) : IGameSource
    {
        public string Name => "Waiting";

        public IReadOnlyList<DetectedGame> FindGames(CancellationToken cancellationToken)
        {
            // Blocks the scanning thread on the release task. A cancelled token ends the wait with
            // an OperationCanceledException instead.
            release.Wait(cancellationToken);
            return [];
        }
    }
}
