/*
 * Tests LibraryViewModel and AlviLiaApiClient against TestApp's fake server. Each test's handler
 * answers chosen paths itself and passes every other request to TestApp.Answer, which handles
 * sign-in and default replies. The tests cover the profile summary, sync results on each row,
 * selection counts, retry waits, token refresh on 401, and error messages. GogScanner provides
 * scanned games in a fixed order, so rows can be matched to sync results by position.
 */
using System.Net;
using GameScan.App.ViewModels;
using GameScan.Core.Api;
using GameScan.Core.Auth;
using GameScan.Core.Detection;

namespace GameScan.Tests;

public sealed class LibraryTests
{
    private const string SyncPath = "/api/v1/gamescan/sync/";
    private const string ProfilePath = "/api/v1/me/profile/";

    /// <summary>
    /// The three cases are a count with a sync time, zero with no sync, and a server error. The
    /// error still lets scanning go ahead.
    /// </summary>
    [Theory]
    [InlineData("""{"digitalGameCount":3,"lastGamescanSyncAt":"2026-03-01T12:00:00Z"}""", "3 games in your AlviLia library · Last synced 1 March 2026")]
    [InlineData("""{"digitalGameCount":0,"lastGamescanSyncAt":null}""", "Nothing synced to your AlviLia library yet.")]
    [InlineData(null, "Couldn't load your AlviLia library. You can still scan.")]
    public async Task Welcome_text_shows_the_librarys_size_and_last_sync(string? profile, string expected)
    {
        // Only the profile path is overridden. Sign-in requests still go through TestApp.Answer.
        using var app = new TestApp((request, body) => request.RequestUri!.AbsolutePath != ProfilePath
            ? TestApp.Answer(request, body)
            : profile is null ? new HttpResponseMessage(HttpStatusCode.InternalServerError) : FakeServer.Json(HttpStatusCode.OK, profile));
        await app.Session.SignInAsync("ada@example.com", "right", CancellationToken.None);
        var library = app.CreateLibrary(_ => { });

        await library.LoadProfileAsync();

        Assert.Equal(expected, library.ProfileSummary);
    }

    [Fact]
    public async Task Sync_sends_the_ticked_games_shows_each_result_and_reloads_the_profile()
    {
        // The profile reply changes only once sync has run, so the count of 5 proves the profile
        // was loaded again after syncing.
        var synced = false;
        using var app = new TestApp((request, body) =>
        {
            if (request.RequestUri!.AbsolutePath == SyncPath)
            {
                synced = true;
                // Results line up by position with the three ticked games sent: Dishonored
                // created, Disco Elysium updated, Hades failed. A matchedGameTitle makes "In the
                // AlviLia catalog" the detail.
                return FakeServer.Json(HttpStatusCode.OK, """
                    {"syncedCount":2,"errorCount":1,"sessionId":7,"results":[
                      {"status":"CREATED","matchedGameTitle":"Dishonored"},
                      {"status":"UPDATED"},
                      {"status":"ERROR","error":"This game is already in another library."}]}
                    """);
            }

            return request.RequestUri.AbsolutePath == ProfilePath && synced
                ? FakeServer.Json(HttpStatusCode.OK, """{"digitalGameCount":5,"lastGamescanSyncAt":null}""")
                : TestApp.Answer(request, body);
        }, scanner: GogScanner("Dishonored", "Cyberpunk 2077", "Disco Elysium", "Hades"));
        await app.SignInAsync();
        var library = app.Library;
        await library.ScanCommand.ExecuteAsync();
        var rows = library.Stores.Single().Games;
        // Unticking Cyberpunk 2077 leaves 3 of 4 selected. That row then gets no status, as the
        // null entries below expect.
        rows[1].IsSelected = false;
        Assert.Equal("Sync 3 games to AlviLia", library.SyncButtonText);

        await library.SyncCommand.ExecuteAsync();

        var sent = app.Server.Requests.Single(request => request.Path == SyncPath).Body;
        Assert.Contains("\"name\":\"Dishonored\"", sent);
        Assert.DoesNotContain("Cyberpunk 2077", sent);
        Assert.Equal(["Added", null, "Updated", "Couldn't sync"], rows.Select(row => row.StatusText));
        Assert.Equal(["In the AlviLia catalog", null, null, "This game is already in another library."], rows.Select(row => row.StatusDetail));
        // The summary uses syncedCount 2 and errorCount 1 from the reply.
        Assert.Equal("2 games synced to your AlviLia library. 1 game couldn't be synced; the reason is shown next to each one.", library.SyncSummary);
        // With lastGamescanSyncAt null, the summary leaves out the last-synced part.
        Assert.Equal("5 games in your AlviLia library", library.ProfileSummary);
        Assert.Null(library.StatusMessage);
    }

    [Fact]
    public async Task Ticks_and_each_stores_select_all_and_none_drive_the_counts_and_the_sync_button()
    {
        using var app = new TestApp(scanner: GogScanner("Hades", "Celeste", "Inside"));
        var library = app.CreateLibrary(_ => { });
        await library.ScanCommand.ExecuteAsync();
        var store = library.Stores.Single();

        // With nothing ticked, the button falls back to its plain text and sync can't run.
        store.SelectNoneCommand.Execute(null);
        Assert.Equal("0 of 3 selected", store.SelectionText);
        Assert.Equal("Sync to AlviLia", library.SyncButtonText);
        Assert.False(library.SyncCommand.CanExecute(null));

        store.Games[2].IsSelected = true;
        Assert.Equal("1 of 3 selected", store.SelectionText);
        // One ticked game gives the singular "game".
        Assert.Equal("Sync 1 game to AlviLia", library.SyncButtonText);
        Assert.True(library.SyncCommand.CanExecute(null));

        store.SelectAllCommand.Execute(null);
        Assert.Equal(3, library.SelectedCount);
    }

    [Fact]
    public void View_library_opens_the_collection_page_on_the_web()
    {
        using var app = new TestApp();

        app.CreateLibrary(_ => { }).ViewLibraryCommand.Execute(null);

        // TestApp records opened addresses instead of launching a browser.
        Assert.Equal(new Uri("https://alvilia.test/app/collection"), Assert.Single(app.Opened));
    }

    [Fact]
    public async Task Requests_that_fail_on_the_way_are_retried_with_growing_waits()
    {
        // One 503 and then success: exactly one wait of 1 second.
        var answers = new Queue<HttpStatusCode>([HttpStatusCode.ServiceUnavailable, HttpStatusCode.OK]);
        using var flaky = new TestApp((request, body) => request.RequestUri!.AbsolutePath == ProfilePath
            ? FakeServer.Json(answers.Dequeue(), """{"digitalGameCount":1}""")
            : TestApp.Answer(request, body));
        await flaky.Session.SignInAsync("ada@example.com", "right", CancellationToken.None);

        Assert.Equal(1, (await flaky.Api.GetProfileAsync(CancellationToken.None)).DigitalGameCount);
        Assert.Equal([TimeSpan.FromSeconds(1)], flaky.Waits);

        using var offline = new TestApp((request, body) => request.RequestUri!.AbsolutePath == ProfilePath
            ? throw new HttpRequestException("No route to host.")
            : TestApp.Answer(request, body));
        await offline.Session.SignInAsync("ada@example.com", "right", CancellationToken.None);

        var problem = await Assert.ThrowsAsync<ApiException>(() => offline.Api.GetProfileAsync(CancellationToken.None));
        Assert.Equal(AlviLiaApiClient.UnreachableMessage, problem.Message);
        // When the host is never reached, the waits double (1, 2, 4 seconds) before
        // UnreachableMessage is thrown.
        Assert.Equal([1, 2, 4], offline.Waits.Select(wait => wait.TotalSeconds));
    }

    [Fact]
    public async Task A_401_refreshes_the_token_once_and_a_second_sends_the_person_back_to_sign_in()
    {
        var syncRejects = false;
        // The first access token is refused on the profile, so one refresh follows and the retry
        // succeeds. Later, every sync is refused: one refresh and retry, then a second 401 ends
        // the session.
        using var app = new TestApp((request, body) => request.RequestUri!.AbsolutePath switch
        {
            // The first token is turned down; the refreshed one works, until sync turns everything down.
            ProfilePath when request.Headers.Authorization?.Parameter == "access-1" => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            SyncPath when syncRejects => new HttpResponseMessage(HttpStatusCode.Unauthorized),
            _ => TestApp.Answer(request, body),
        }, scanner: GogScanner("Hades"));
        await app.Session.SignInAsync("ada@example.com", "right", CancellationToken.None);

        Assert.Equal(3, (await app.Api.GetProfileAsync(CancellationToken.None)).DigitalGameCount);
        Assert.Single(app.Server.Requests, request => request.Path == "/api/v1/auth/token/refresh/");

        await app.Shell.StartAsync();
        await app.Library.ScanCommand.ExecuteAsync();
        syncRejects = true;
        await app.Library.SyncCommand.ExecuteAsync();

        Assert.False(app.Shell.IsSignedIn);
        Assert.Equal(AuthSessionBase.ExpiredMessage, app.SignIn.ErrorMessage);
        // Two sync requests: the first attempt and the single retry after refreshing.
        Assert.Equal(2, app.Server.Requests.Count(request => request.Path == SyncPath));
    }

    [Fact]
    public async Task Sync_problems_have_their_own_messages()
    {
        // The lambda captures reply, so Problem can swap the answer between calls.
        var reply = new HttpResponseMessage(HttpStatusCode.BadRequest);
        using var app = new TestApp((request, body) => request.RequestUri!.AbsolutePath == SyncPath ? reply : TestApp.Answer(request, body));
        await app.Session.SignInAsync("ada@example.com", "right", CancellationToken.None);
        DetectedGame[] games = [new() { Name = "Hades", Store = GameStores.Steam }, new() { Name = "Celeste", Store = GameStores.Steam }];

        async Task<string> Problem(HttpResponseMessage answer)
        {
            reply = answer;
            return (await Assert.ThrowsAsync<ApiException>(() => app.Api.SyncGamesAsync(games, CancellationToken.None))).Message;
        }

        Assert.Equal("AlviLia couldn't accept this list of games. Scan again, then sync.", await Problem(new HttpResponseMessage(HttpStatusCode.BadRequest)));
        Assert.Equal("Your AlviLia account doesn't have permission to sync games.", await Problem(new HttpResponseMessage(HttpStatusCode.Forbidden)));
        // A 200 whose body isn't the expected JSON gives UnreadableMessage.
        Assert.Equal(AlviLiaApiClient.UnreadableMessage, await Problem(FakeServer.Json(HttpStatusCode.OK, "<html>Maintenance</html>")));
        Assert.Equal("Choose at least one game to sync.", (await Assert.ThrowsAsync<ApiException>(() => app.Api.SyncGamesAsync([], CancellationToken.None))).Message);

        // One lowercase result for two games sent. The status still maps to Added regardless of
        // case, and the game with no result is marked Failed.
        reply = FakeServer.Json(HttpStatusCode.OK, """{"syncedCount":1,"errorCount":0,"results":[{"status":"created"}]}""");
        var outcome = await app.Api.SyncGamesAsync(games, CancellationToken.None);
        Assert.Equal([SyncStatus.Added, SyncStatus.Failed], outcome.Results.Select(result => result.Status));
        Assert.Equal(["Hades", "Celeste"], outcome.Results.Select(result => result.Game.Name));
    }

    /// <summary>A scanner over GOG's registry entries, holding the given games.</summary>
    private static GameScanner GogScanner(params string[] names)
    {
        var registry = new FakeRegistry();
        // Each name becomes a GOG entry keyed by its index, so scan order follows the names given.
        registry.SubKeys[@"SOFTWARE\GOG.com\Games"] = [.. names.Select((name, index) => FakeRegistry.Entry(index.ToString(), ("gameName", name)))];
        return new GameScanner([new GogGameSource(registry)]);
    }
}
