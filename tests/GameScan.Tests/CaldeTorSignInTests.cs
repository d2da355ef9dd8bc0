using System.Net;
using System.Net.Sockets;
using AlviLiaServer;
using GameScan.App.Updates;
using GameScan.App.ViewModels;
using GameScan.Core.Api;
using GameScan.Core.Auth;
using GameScan.Core.Configuration;
using GameScan.Core.Detection;

namespace GameScan.Tests;

public sealed class CaldeTorSignInTests
{
    [Fact]
    public async Task Signing_in_with_CaldeTor_in_the_browser_opens_the_library_under_the_accounts_name()
    {
        await using var server = AlviLiaStandIn.Create(
        [
            "--urls=http://127.0.0.1:0",
            "--Accounts:0:Email=grace@example.com",
            "--Accounts:0:Password=unused",
            "--Accounts:0:Name=Grace Hopper",
            "--Logging:LogLevel:Default=Warning",
        ]);
        await server.StartAsync();
        var address = new Uri(server.Urls.Single() + "/");
        var settings = new CaldeTorSettings(address, "alvilia-gamescan", new Uri($"http://127.0.0.1:{FreePort()}/callback"), "openid profile email offline_access");

        using var http = new HttpClient();
        using var browser = new HttpClient();
        var pages = new List<Task<HttpResponseMessage>>();
        var store = new MemorySessionStore();
        // As App joins them, with a browser that follows the sign-in page's redirect.
        using var session = new CaldeTorSession(settings, address, allowInsecureHttp: true, store, http, page => pages.Add(browser.GetAsync(page)));
        var api = new AlviLiaApiClient(http, address, session, new ClientInfo("1.0.0", "Test OS", "TEST-PC"));
        var scanner = new GameScanner([]);
        var shell = new ShellViewModel(
            session,
            signedIn => new SignInViewModel(SignInMethod.CaldeTor, null, session.SignInAsync, (_, _, _) => Task.CompletedTask, signedIn),
            sessionExpired => new LibraryViewModel(scanner.SourceNames, scanner.ScanAsync, api, address, () => null, _ => { }, sessionExpired),
            "1.0.0",
            new NoUpdater());

        await shell.StartAsync();
        var signIn = Assert.IsType<SignInViewModel>(shell.CurrentView);
        await signIn.SignInWithCaldeTorCommand.ExecuteAsync();

        Assert.Null(signIn.ErrorMessage);
        Assert.True(shell.IsSignedIn);
        Assert.Equal("Grace Hopper", shell.UserName);
        Assert.IsType<LibraryViewModel>(shell.CurrentView);
        Assert.Equal(SignInMethod.CaldeTor, store.Saved?.Method);
        using var page = await Assert.Single(pages);
        Assert.Contains("You're signed in", await page.Content.ReadAsStringAsync());
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
