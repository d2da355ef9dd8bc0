/*
 * Runs CaldeTor sign-in end to end through ShellViewModel against an in-process server from
 * AlviLiaStandIn.Create, listening on loopback. Each test calls StartShellAsync, which builds a
 * CaldeTorSession, an AlviLiaApiClient and a shell over one shared HttpClient and
 * MemorySessionStore. It takes an openBrowser callback that replaces launching a real browser.
 * xUnit starts the server before each test and disposes it afterwards. The store shows what the
 * sign-in saved on this PC.
 */
using AlviLiaServer;
using GameScan.App.Updates;
using GameScan.App.ViewModels;
using GameScan.Core.Api;
using GameScan.Core.Auth;
using GameScan.Core.Configuration;
using GameScan.Core.Detection;
using Microsoft.AspNetCore.Builder;

namespace GameScan.Tests;

/// <summary>CaldeTor sign-in as App joins it, against the stand-in AlviLia server on a free loopback port.</summary>
public sealed class CaldeTorSignInTests : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the server bind any free port, so tests read the real address from _server.Urls
    /// after start. The single configured account supplies the name the shell should show.
    /// </summary>
    private readonly WebApplication _server = AlviLiaStandIn.Create(
    [
        "--urls=http://127.0.0.1:0",
        "--Accounts:0:Email=grace@example.com",
        "--Accounts:0:Password=unused",
        "--Accounts:0:Name=Grace Hopper",
        "--Logging:LogLevel:Default=Warning",
    ]);

    private readonly HttpClient _http = new();
    private readonly MemorySessionStore _store = new();
    /// <summary>
    /// Set by StartShellAsync so that DisposeAsync and the sign-out test can reach it. It stays
    /// null when a test never starts a shell.
    /// </summary>
    private CaldeTorSession? _session;

    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own server and an empty store.
    /// </summary>
    public Task InitializeAsync() => _server.StartAsync();

    public async Task DisposeAsync()
    {
        _session?.Dispose();
        _http.Dispose();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task Signing_in_with_CaldeTor_in_the_browser_opens_the_library_under_the_accounts_name()
    {
        using var browser = new HttpClient();
        // The GET tasks are kept rather than awaited inside the callback, so openBrowser returns
        // at once while the sign-in waits for the redirect to reach its listener.
        var pages = new List<Task<HttpResponseMessage>>();
        // The browser follows the sign-in page's redirect back to GameScan's loopback listener.
        var shell = await StartShellAsync(page => pages.Add(browser.GetAsync(page)));
        var signIn = Assert.IsType<SignInViewModel>(shell.CurrentView);

        await signIn.SignInWithCaldeTorCommand.ExecuteAsync();

        Assert.Null(signIn.ErrorMessage);
        Assert.True(shell.IsSignedIn);
        Assert.Equal("Grace Hopper", shell.UserName);
        Assert.IsType<LibraryViewModel>(shell.CurrentView);
        Assert.Equal(SignInMethod.CaldeTor, _store.Saved?.Method);
        // Exactly one browser open is expected, and its page is the listener's reply after the
        // redirect.
        using var page = await Assert.Single(pages);
        Assert.Contains("You're signed in", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Cancel_while_the_browser_is_open_leaves_a_ready_sign_in_screen()
    {
        SignInViewModel? signIn = null;
        // Cancel runs from inside openBrowser, that is, while sign-in waits on the browser. signIn
        // is assigned below before the command runs, so the lambda sees it.
        var shell = await StartShellAsync(_ => signIn!.CancelCommand.Execute(null));
        signIn = Assert.IsType<SignInViewModel>(shell.CurrentView);

        await signIn.SignInWithCaldeTorCommand.ExecuteAsync();

        Assert.Null(signIn.ErrorMessage);
        Assert.True(signIn.IsIdle);
        Assert.False(shell.IsSignedIn);
        Assert.Null(_store.Saved);
    }

    [Fact]
    public async Task Signing_out_of_CaldeTor_leaves_the_email_session_saved_on_this_PC_working()
    {
        var address = new Uri(_server.Urls.Single() + "/");
        using var account = new AccountSession(_http, address, _store);
        await account.SignInAsync("grace@example.com", "unused", CancellationToken.None);
        // The callback is never used here. Starting the shell only creates _session over the same
        // store that holds the email sign-in.
        await StartShellAsync(_ => { });

        await _session!.SignOutAsync(CancellationToken.None);

        Assert.True(await account.TryRestoreAsync(CancellationToken.None));
    }

    private async Task<ShellViewModel> StartShellAsync(Action<Uri> openBrowser)
    {
        var address = new Uri(_server.Urls.Single() + "/");
        // The redirect points at a separate free loopback port, where the session listens for the
        // browser's return.
        var redirect = new Uri($"http://127.0.0.1:{Loopback.FreePort()}/callback");
        var settings = new CaldeTorSettings(address, "alvilia-gamescan", redirect, "openid profile email offline_access");
        // allowInsecureHttp is needed because the server answers on plain http over loopback.
        _session = new CaldeTorSession(settings, address, allowInsecureHttp: true, _store, _http, openBrowser);
        var session = _session;
        var api = new AlviLiaApiClient(_http, address, session, new ClientInfo("1.0.0", "Test OS", "TEST-PC"));
        var scanner = new GameScanner([]);
        var shell = new ShellViewModel(
            session,
            signedIn => new SignInViewModel(SignInMethod.CaldeTor, null, session.SignInAsync, (_, _, _) => Task.CompletedTask, signedIn),
            sessionExpired => new LibraryViewModel(scanner.SourceNames, scanner.ScanAsync, api, address, () => null, _ => { }, sessionExpired),
            "1.0.0",
            new NoUpdater());
        // With nothing saved in the store, the shell starts on a SignInViewModel, which the tests
        // assert.
        await shell.StartAsync();
        return shell;
    }
}
