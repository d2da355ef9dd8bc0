/*
 * Covers email sign-in from start to finish over the in-test server. A good password opens the
 * library and saves the session, and a wrong one stays on the form. A saved session is refreshed
 * at start, and a refused or failed refresh either forgets or keeps that session depending on the
 * status. The last test tells an unreachable server apart from a cancelled attempt.
 */
using System.Net;
using GameScan.Core.Auth;
using GameScan.Core.Configuration;

namespace GameScan.Tests;

public sealed class SignInTests
{
    [Fact]
    public async Task Email_sign_in_shows_the_library_under_the_email_and_keeps_the_session()
    {
        using var app = new TestApp();

        await app.Shell.StartAsync();
        Assert.False(app.Shell.IsSignedIn);
        app.SignIn.Username = "ada@example.com";
        await app.SignIn.SignInWithAccountAsync("right");

        Assert.True(app.Shell.IsSignedIn);
        Assert.Equal("ada@example.com", app.Shell.UserName);
        Assert.IsType<GameScan.App.ViewModels.LibraryViewModel>(app.Shell.CurrentView);
        // The saved session holds the API origin without its trailing slash, the method, the
        // refresh token from the token reply, and the signed-in email.
        Assert.Equal(new StoredSession("https://api.alvilia.test", SignInMethod.Account, "refresh-1", "ada@example.com"), app.Store.Saved);
        // Credentials go to the token endpoint as a JSON body with username and password keys.
        Assert.Contains(("/api/v1/auth/token/", """{"username":"ada@example.com","password":"right"}"""), app.Server.Requests);
    }

    [Fact]
    public async Task A_wrong_password_stays_on_sign_in_with_the_reason()
    {
        using var app = new TestApp();

        await app.SignInAsync(password: "wrong");

        Assert.False(app.Shell.IsSignedIn);
        Assert.Equal(AccountSession.WrongPasswordMessage, app.SignIn.ErrorMessage);
        // The form must be idle again so the user can retry.
        Assert.True(app.SignIn.IsIdle);
        Assert.Null(app.Store.Saved);
    }

    [Fact]
    public async Task A_saved_session_is_refreshed_at_start_and_opens_the_library()
    {
        using var app = new TestApp();
        app.Store.Saved = new StoredSession("https://api.alvilia.test", SignInMethod.Account, "refresh-1", "ada@example.com");

        await app.Shell.StartAsync();

        Assert.True(app.Shell.IsSignedIn);
        Assert.Equal("ada@example.com", app.Shell.UserName);
        // The refresh must be the first request sent and must carry the saved token. Afterwards
        // the store holds the new token from the reply.
        Assert.Equal(("/api/v1/auth/token/refresh/", """{"refresh":"refresh-1"}"""), app.Server.Requests[0]);
        Assert.Equal("refresh-2", app.Store.Saved?.RefreshToken);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, false)]
    [InlineData(HttpStatusCode.ServiceUnavailable, true)]
    public async Task A_refused_refresh_forgets_the_saved_session_and_an_unreachable_server_keeps_it(HttpStatusCode status, bool kept)
    {
        // Every request gets this status, so the refresh at start-up fails with it.
        using var app = new TestApp((_, _) => FakeServer.Json(status, "{}"));
        var saved = new StoredSession("https://api.alvilia.test", SignInMethod.Account, "refresh-1", "ada@example.com");
        app.Store.Saved = saved;

        await app.Shell.StartAsync();

        // Either way the user lands on sign-in. Only 401 clears the store, while 503 keeps the
        // session for a later start.
        Assert.False(app.Shell.IsSignedIn);
        Assert.IsType<GameScan.App.ViewModels.SignInViewModel>(app.Shell.CurrentView);
        Assert.Equal(kept ? saved : null, app.Store.Saved);
    }

    [Fact]
    public async Task Email_sign_in_tells_a_server_it_cant_reach_from_a_cancelled_attempt()
    {
        // A transport failure must become an AuthException with the client's unreachable message,
        // not marked as a rejected session.
        using var down = new TestApp((_, _) => throw new HttpRequestException("No route to host."));
        var unreachable = await Assert.ThrowsAsync<AuthException>(() => down.Session.SignInAsync("ada@example.com", "right", CancellationToken.None));
        Assert.Equal(GameScan.Core.Api.AlviLiaApiClient.UnreachableMessage, unreachable.Message);
        Assert.False(unreachable.SessionRejected);

        using var app = new TestApp();
        // An already-cancelled token must surface as cancellation, not as the unreachable error,
        // so callers can tell the two apart.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => app.Session.SignInAsync("ada@example.com", "right", new CancellationToken(canceled: true)));
    }
}
