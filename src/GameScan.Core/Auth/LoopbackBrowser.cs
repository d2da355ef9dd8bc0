using System.Net;
using System.Text;
using Duende.IdentityModel.OidcClient.Browser;

namespace GameScan.Core.Auth;

/// <summary>
/// Opens the sign-in page and receives the reply on a one-shot local listener.
///
/// The issuer redirects back to a loopback URI (RFC 8252): the browser holds the user's
/// sign-in, this process just needs to notice the redirect, answer it with a page that says
/// what happened, and hand the URL over.
/// </summary>
public sealed class LoopbackBrowser : IBrowser
{
    /// <summary>How long to wait for the user to finish signing in before giving up.</summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);
    private readonly Uri _redirectUri;
    private readonly Action<Uri> _openBrowser;
    private readonly TimeSpan _timeout;

    /// <param name="redirectUri">The loopback URI the issuer redirects to; must be <c>http</c> on a local host.</param>
    /// <param name="openBrowser">Opens a URI in the user's default browser.</param>
    /// <param name="timeout">How long to wait; defaults to five minutes.</param>
    public LoopbackBrowser(Uri redirectUri, Action<Uri> openBrowser, TimeSpan? timeout = null)
    {
        _redirectUri = redirectUri;
        _openBrowser = openBrowser;
        // A null timeout means five minutes, so a sign-in left unfinished in the browser doesn't
        // hold the listener open for good.
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <inheritdoc/>
    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        using var listener = new HttpListener();

        // Loopback only: this is not reachable from anywhere but this machine. The prefix
        // covers the whole host, so a request for a different path still gets answered.
        listener.Prefixes.Add($"http://{_redirectUri.Host}:{_redirectUri.Port}/");

        try
        {
            // Started before the browser opens, so the redirect can't arrive before anything is
            // listening.
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            // The port's taken. Nothing touching the network happened, so say so rather
            // than calling this a connection problem.
            return Failed($"GameScan couldn't finish signing in because another program is using port {_redirectUri.Port}. Close it and try again. ({ex.Message})");
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One token covers both the caller's cancellation and the time limit; which one fired is
        // sorted out in the catch below.
        linked.CancelAfter(_timeout);

        // Cancelling or timing out stops the listener, which ends an in-flight GetContextAsync.
        using var reg = linked.Token.Register(() => listener.Stop());

        try
        {
            // A browser that can't be opened returns before the wait, so the user isn't left
            // waiting five minutes on a page that never appeared.
            _openBrowser(new Uri(options.StartUrl));
        }
        catch (Exception ex)
        {
            return Failed("GameScan couldn't open your browser. (" + ex.Message + ")");
        }

        try
        {
            // Loops until the callback path is hit; other requests are answered and ignored.
            while (true)
            {
                // Takes no token itself; the registration that stops the listener is what ends
                // this wait.
                var context = await listener.GetContextAsync().ConfigureAwait(false);

                // Browsers often pre-connect or ask for other paths; anything that isn't the
                // callback gets a 404 so it can never be mistaken for the redirect.
                if (context.Request.Url is not { } received
                    || !string.Equals(received.AbsolutePath, _redirectUri.AbsolutePath, StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    context.Response.Close();
                    continue;
                }

                // Decides only which page the browser shows; the full query goes back either way
                // and the library reads the real outcome from it.
                var succeeded = !received.Query.Contains("error=", StringComparison.OrdinalIgnoreCase);
                await WritePageAsync(context.Response, succeeded).ConfigureAwait(false);

                // Reported as Success even when the query carries an error, so the issuer's own
                // error reaches the caller.
                return new BrowserResult { ResultType = BrowserResultType.Success, Response = received.Query };
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
        {
            // The listener stops when the caller cancels or when the wait runs out;
            // anything else comes back as Failed with the real cause.
            if (cancellationToken.IsCancellationRequested)
            {
                return new BrowserResult { ResultType = BrowserResultType.UserCancel };
            }

            return linked.IsCancellationRequested
                ? new BrowserResult { ResultType = BrowserResultType.Timeout }
                : Failed("GameScan stopped waiting for the sign-in page's reply. (" + ex.Message + ")");
        }
    }

    /// <summary>A completed but unusable browser exchange, phrased for someone holding a dialog.</summary>
    private static BrowserResult Failed(string message) => new() { ResultType = BrowserResultType.UnknownError, Error = message };

    /// <summary>Answers the browser so the user isn't left on a blank page afterwards.</summary>
    private static async Task WritePageAsync(HttpListenerResponse response, bool completed)
    {
        var heading = completed ? "You're signed in" : "Sign-in wasn't completed";
        var detail = completed
            ? "You can close this tab and go back to GameScan."
            : "Go back to GameScan and try again.";

        // The doubled braces and $$ let the CSS keep its single braces while heading and detail
        // are interpolated.
        var html = $$"""
            <!doctype html>
            <html lang="en">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>GameScan</title>
            <style>
              body { margin: 0; min-height: 100vh; display: grid; place-items: center; background: #FAF5FF;
                     font-family: Inter, "Segoe UI", system-ui, sans-serif; color: #0F0720; }
              main { background: #fff; border: 1px solid rgba(0,0,0,.1); border-radius: 12px; padding: 40px 48px;
                     max-width: 420px; text-align: center; }
              .mark { font-size: 22px; margin-bottom: 24px; }
              .mark b { font-weight: 600; color: #7C3AED; } .mark span { font-weight: 300; color: #2563EB; }
              h1 { font-size: 24px; font-weight: 600; margin: 0 0 8px; }
              p { margin: 0; color: #7C7C8A; line-height: 1.5; }
            </style>
            </head>
            <body>
            <main>
              <div class="mark"><b>Game</b><span>Scan</span></div>
              <h1>{{heading}}</h1>
              <p>{{detail}}</p>
            </main>
            </body>
            </html>
            """;

        var bytes = Encoding.UTF8.GetBytes(html);
        response.StatusCode = (int)HttpStatusCode.OK;
        response.ContentType = "text/html; charset=utf-8";
        // Set before writing, so the response is sent with a known length instead of chunked.
        response.ContentLength64 = bytes.Length;
        // no-store keeps the browser from caching the redirect's reply page.
        response.Headers["Cache-Control"] = "no-store";
        try
        {
            await response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The tab went away before we could reply; the redirect already arrived, so
            // the sign-in itself is unaffected.
        }
    }
}
