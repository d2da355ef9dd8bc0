/*
 * Builds the app's parts around one fake HTTP handler. The handler backs the client, and the
 * client backs both the account session and the API client. The shell gets factories that build
 * the sign-in and library screens on demand. Tests reach each part through properties, and browser
 * opens and retry waits are recorded in lists. Disposal releases the session before the client it
 * was built on.
 */
using System.Net;
using GameScan.App.Updates;
using GameScan.App.ViewModels;
using GameScan.Core.Api;
using GameScan.Core.Auth;
using GameScan.Core.Configuration;
using GameScan.Core.Detection;

namespace GameScan.Tests;

/// <summary>
/// The app's parts joined as App.OnStartup joins them for the email sign-in method, over an
/// in-test AlviLia, an in-memory session store and a retry wait that doesn't sleep.
/// </summary>
internal sealed class TestApp : IDisposable
{
    public static readonly Uri ApiBaseUrl = new("https://api.alvilia.test/");
    public static readonly Uri WebBaseUrl = new("https://alvilia.test/");

    /// <summary>
    /// Kept so that each new library screen gets the scanner's source names and scan method.
    /// </summary>
    private readonly GameScanner _scanner;
    private readonly string? _savePath;

    public TestApp(Func<HttpRequestMessage, string, HttpResponseMessage>? answer = null, GameScanner? scanner = null, IAppUpdater? updater = null, string? savePath = null)
    {
        // A test-supplied answer replaces the default account for every path, not just some.
        Server = new FakeServer(answer ?? Answer);
        Http = new HttpClient(Server);
        // Store is set by its property initializer, which runs before this constructor body, so it
        // is ready here.
        Session = new AccountSession(Http, ApiBaseUrl, Store);
        // The last argument is the retry wait. It records the delay and completes at once, so
        // retry tests never sleep and can check the delays they asked for.
        Api = new AlviLiaApiClient(Http, ApiBaseUrl, Session, new ClientInfo("1.0.0", "Test OS", "TEST-PC"), (wait, _) =>
        {
            Waits.Add(wait);
            return Task.CompletedTask;
        });
        _scanner = scanner ?? new GameScanner([]);
        _savePath = savePath;
        // The sign-in factory passes on the shell's signed-in callback. The account form is wired
        // to the session's sign-in, and the other method's action does nothing.
        Shell = new ShellViewModel(
            Session,
            signedIn => new SignInViewModel(SignInMethod.Account, null, _ => Task.CompletedTask, Session.SignInAsync, signedIn),
            CreateLibrary,
            "1.0.0",
            updater ?? new NoUpdater());
    }

    public FakeServer Server { get; }

    public HttpClient Http { get; }

    public MemorySessionStore Store { get; } = new();

    public AccountSession Session { get; }

    public AlviLiaApiClient Api { get; }

    public ShellViewModel Shell { get; }

    public List<TimeSpan> Waits { get; } = [];

    public List<Uri> Opened { get; } = [];

    /// <summary>
    /// Assert.IsType throws when the shell shows another screen, so a test fails at the point of
    /// use.
    /// </summary>
    public LibraryViewModel Library => Assert.IsType<LibraryViewModel>(Shell.CurrentView);

    public SignInViewModel SignIn => Assert.IsType<SignInViewModel>(Shell.CurrentView);

    /// <summary>An account whose password is "right", with three games in its library.</summary>
    public static HttpResponseMessage Answer(HttpRequestMessage request, string body) => request.RequestUri!.AbsolutePath switch
    {
        "/api/v1/auth/token/" when body.Contains("\"password\":\"right\"") => FakeServer.Json(HttpStatusCode.OK, """{"access":"access-1","refresh":"refresh-1"}"""),
        "/api/v1/auth/token/" => FakeServer.Json(HttpStatusCode.Unauthorized, """{"detail":"No active account"}"""),
        "/api/v1/auth/token/refresh/" => FakeServer.Json(HttpStatusCode.OK, """{"access":"access-2","refresh":"refresh-2"}"""),
        "/api/v1/me/profile/" => FakeServer.Json(HttpStatusCode.OK, """{"digitalGameCount":3,"lastGamescanSyncAt":"2026-03-01T12:00:00Z"}"""),
        _ => new HttpResponseMessage(HttpStatusCode.NotFound),
    };

    /// <summary>The library screen as App makes it.</summary>
    public LibraryViewModel CreateLibrary(Action<string?> sessionExpired) =>
        new(_scanner.SourceNames, _scanner.ScanAsync, Api, WebBaseUrl, () => _savePath, Opened.Add, sessionExpired);

    /// <summary>Starts the shell and signs in with the email form.</summary>
    public async Task SignInAsync(string password = "right")
    {
        // StartAsync must run first, so the shell is showing the sign-in screen that the next
        // lines cast to.
        await Shell.StartAsync();
        SignIn.Username = "ada@example.com";
        await SignIn.SignInWithAccountAsync(password);
    }

    public void Dispose()
    {
        // The session was built over Http, so it is disposed before the client.
        Session.Dispose();
        Http.Dispose();
    }
}
