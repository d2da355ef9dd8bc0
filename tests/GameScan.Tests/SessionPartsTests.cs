/*
 * Tests three sign-in helpers, each on its own: the protected session store removing its file and
 * any folders that removal leaves empty, the loopback browser that waits on a local port for the
 * sign-in redirect, and the reader that takes an expiry out of a token. Each test builds its own
 * inputs and checks only the outcome. The inputs are a temporary folder tree, a free port with an
 * HTTP client acting as the user's browser, or hand-made tokens.
 */
using System.Buffers.Text;
using System.Net;
using System.Text;
using Duende.IdentityModel.OidcClient.Browser;
using GameScan.Core.Auth;

namespace GameScan.Tests;

public sealed class SessionPartsTests
{
    [Fact]
    public void Uninstall_removes_the_session_and_the_folders_it_leaves_empty()
    {
        using var folder = new TempFolder();
        // The half-written .tmp file beside the session must be removed too, or its folder could
        // not be deleted and the first assertion would fail.
        var alone = folder.Write("AlviLia/GameScan/session.bin", "sealed");
        folder.Write("AlviLia/GameScan/session.bin.tmp", "half written");
        var shared = folder.Write("Shared/GameScan/session.bin", "sealed");
        // A file the store did not write keeps this parent folder non-empty, so removal has to
        // stop at the GameScan folder beneath it.
        folder.Write("Shared/notes.txt", "someone else's");

        new ProtectedSessionStore(alone).RemoveFromThisPc();
        new ProtectedSessionStore(shared).RemoveFromThisPc();

        Assert.False(Directory.Exists(Path.Combine(folder.Path, "AlviLia")));
        Assert.False(Directory.Exists(Path.Combine(folder.Path, "Shared", "GameScan")));
        Assert.True(File.Exists(Path.Combine(folder.Path, "Shared", "notes.txt")));
        // However far removal climbs, the temp root must still exist.
        Assert.True(Directory.Exists(folder.Path));
    }

    [Fact]
    public async Task Loopback_browser_answers_other_paths_with_404_and_hands_back_the_redirects_query()
    {
        // A loopback port with no listener, so the browser under test can bind it.
        var port = Loopback.FreePort();
        using var browser = new HttpClient();
        var pages = new List<Task<HttpResponseMessage>>();
        // The callback runs where a real browser would be opened. It requests an unrelated path
        // first and sends the redirect only after that finishes, so the listener sees a stray
        // request before the real one.
        var loopback = new LoopbackBrowser(new Uri($"http://127.0.0.1:{port}/callback"), _ =>
        {
            pages.Add(browser.GetAsync($"http://127.0.0.1:{port}/favicon.ico"));
            pages.Add(pages[0].ContinueWith(_ => browser.GetAsync($"http://127.0.0.1:{port}/callback?code=abc&state=xyz")).Unwrap());
        });

        var result = await loopback.InvokeAsync(new BrowserOptions("https://id.example/authorize", $"http://127.0.0.1:{port}/callback"));

        Assert.Equal(BrowserResultType.Success, result.ResultType);
        // The result carries the redirect's query string, including its leading question mark.
        Assert.Equal("?code=abc&state=xyz", result.Response);
        Assert.Equal(HttpStatusCode.NotFound, (await pages[0]).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await pages[1]).StatusCode);
    }

    [Fact]
    public async Task Loopback_browser_reports_a_cancelled_wait_as_the_users_cancel()
    {
        using var cancel = new CancellationTokenSource();
        // Opening the browser only schedules a cancel 100 ms later, so no redirect ever arrives
        // and the wait can end only through the token.
        var loopback = new LoopbackBrowser(new Uri($"http://127.0.0.1:{Loopback.FreePort()}/callback"), _ => cancel.CancelAfter(TimeSpan.FromMilliseconds(100)));

        var result = await loopback.InvokeAsync(new BrowserOptions("https://id.example/authorize", "http://127.0.0.1/callback"), cancel.Token);

        Assert.Equal(BrowserResultType.UserCancel, result.ResultType);
    }

    [Fact]
    public void Jwt_expiry_reads_exp_and_falls_back_to_five_minutes()
    {
        var now = new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero);
        // Builds a three-part dotted token whose middle part is the JSON payload in base64url,
        // which is the part the reader looks at.
        string Jwt(string payload) => "e30." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload)) + ".sig";

        // exp is read as seconds since the Unix epoch and returned as that exact instant, whatever
        // now is.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), JwtExpiry.Read(Jwt("""{"sub":"ada","exp":1700000000}"""), now));
        // Every unreadable case gives now plus five minutes: no dots, a middle part that is not
        // base64url, a non-numeric exp, or a null token.
        Assert.Equal(now.AddMinutes(5), JwtExpiry.Read("opaque-refreshable-token", now));
        Assert.Equal(now.AddMinutes(5), JwtExpiry.Read("a.!!not-base64!!.c", now));
        Assert.Equal(now.AddMinutes(5), JwtExpiry.Read(Jwt("""{"exp":"tomorrow"}"""), now));
        Assert.Equal(now.AddMinutes(5), JwtExpiry.Read(null, now));
    }
}
