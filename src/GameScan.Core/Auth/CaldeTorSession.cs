using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using GameScan.Core.Configuration;

namespace GameScan.Core.Auth;

/// <summary>
/// Signs users in through CaldeTor: an authorization-code grant with PKCE, over the system
/// browser and a loopback redirect (RFC 8252), carried out by Duende.IdentityModel.OidcClient.
///
/// This class is the seam around the library: the rest of the app sees
/// <see cref="AuthSessionBase"/>'s sign-in and token calls, and the issuer's errors arrive as
/// <see cref="AuthException"/>s with a clear, settled message rather than raw protocol text.
/// </summary>
public sealed class CaldeTorSession : AuthSessionBase
{
    /// <summary>What the user sees when the issuer can't be reached at all.</summary>
    public const string UnreachableMessage = "Couldn't reach AlviLia sign-in. Try again in a few minutes.";
    /// <summary>Errors that mean the refresh token itself is gone — the session is over, not the network.</summary>
    private static readonly string[] RejectedErrors = ["invalid_grant", "invalid_token", "unauthorized_client", "invalid_client"];

    private readonly CaldeTorSettings _settings;
    private readonly string _authority;
    private readonly bool _allowInsecureHttp;
    private readonly HttpClient _http;
    private readonly Action<Uri> _openBrowser;

    /// <param name="settings">The shipped CaldeTor app registration.</param>
    /// <param name="apiBaseUrl">The GameScan server the session belongs to.</param>
    /// <param name="allowInsecureHttp">The development-only HTTP-issuer escape hatch; release clients don't set it.</param>
    /// <param name="store">Where the refresh token waits between runs.</param>
    /// <param name="http">The shared client, used for the issuer's discovery document and revocation.</param>
    /// <param name="openBrowser">How the sign-in page is opened — injected so the core stays UI-agnostic.</param>
    /// <param name="timeProvider">The session's clock.</param>
    public CaldeTorSession(CaldeTorSettings settings, Uri apiBaseUrl, bool allowInsecureHttp, ISessionStore store, HttpClient http, Action<Uri> openBrowser, TimeProvider? timeProvider = null)
        : base(apiBaseUrl, store, timeProvider)
    {
        _settings = settings;
        _allowInsecureHttp = allowInsecureHttp;
        _http = http;
        _openBrowser = openBrowser;
        // Trimmed so the authority compares and joins the same with or without a trailing slash.
        _authority = _settings.Authority.ToString().TrimEnd('/');
    }

    public override SignInMethod Method => SignInMethod.CaldeTor;

    /// <summary>
    /// Opens the system browser on the CaldeTor login page, waits for the user to finish
    /// there, and takes the tokens off the loopback redirect.
    /// </summary>
    public async Task SignInAsync(CancellationToken cancellationToken)
    {
        var result = await ReachCaldeTorAsync(() => CreateClient().LoginAsync(new LoginRequest(), cancellationToken)).ConfigureAwait(false);

        if (result.IsError)
        {
            // A cancelled sign-in comes back from the library as an ordinary error;
            // it's told apart here by the caller's token.
            cancellationToken.ThrowIfCancellationRequested();

            throw result.Error switch
            {
                "UserCancel" => (Exception)new OperationCanceledException("Sign-in was canceled."),
                "Timeout" => new AuthException("Sign-in timed out. Try again."),
                _ when IsDiscoveryProblem(result.Error) => new AuthException(UnreachableMessage),
                _ => new AuthException("Sign-in couldn't be completed. (" + Describe(result) + ")"),
            };
        }

        // The first of preferred_username, name and email that's present; none present leaves the
        // name null.
        var name = result.User?.FindFirst("preferred_username")?.Value
                   ?? result.User?.FindFirst("name")?.Value
                   ?? result.User?.FindFirst("email")?.Value;

        SetSignedIn(
            new SessionTokens(result.AccessToken, NullIfBlank(result.RefreshToken), ExpiryOf(result.AccessToken, result.AccessTokenExpiration)),
            name);
    }

    /// <inheritdoc/>
    protected override async Task<SessionTokens> RefreshCoreAsync(string refreshToken, CancellationToken cancellationToken)
    {
        var result = await ReachCaldeTorAsync(() => CreateClient().RefreshTokenAsync(refreshToken, cancellationToken: cancellationToken)).ConfigureAwait(false);

        if (result.IsError)
        {
            // Cancelled, not "refused": a session shouldn't be forgotten just because
            // a refresh was abandoned mid-flight.
            cancellationToken.ThrowIfCancellationRequested();

            // Only these codes end the session; any other issuer error is reported as unreachable
            // and the saved session is kept.
            var rejected = RejectedErrors.Any(error => string.Equals(result.Error, error, StringComparison.OrdinalIgnoreCase));
            throw new AuthException(rejected ? ExpiredMessage : UnreachableMessage, sessionRejected: rejected);
        }

        return new SessionTokens(result.AccessToken, NullIfBlank(result.RefreshToken), ExpiryOf(result.AccessToken, result.AccessTokenExpiration));
    }

    /// <inheritdoc/>
    protected override async Task RevokeCoreAsync(string refreshToken, CancellationToken cancellationToken)
    {
        // Endpoints come from the issuer's own discovery document rather than hardcoded
        // guesses, and an issuer that doesn't publish revocation just means there's
        // nothing to tell it: a local sign-out, which is what the user asked for.
        using var discoveryRequest = new DiscoveryDocumentRequest { Address = _authority };
        // Matches the policy in CreateClient, so revocation finds the issuer wherever sign-in did.
        discoveryRequest.Policy.RequireHttps = !_allowInsecureHttp;
        var discovery = await _http.GetDiscoveryDocumentAsync(discoveryRequest, cancellationToken).ConfigureAwait(false);
        if (discovery.IsError || string.IsNullOrEmpty(discovery.RevocationEndpoint))
        {
            return;
        }

        using var revocation = new TokenRevocationRequest
        {
            Address = discovery.RevocationEndpoint,
            ClientId = _settings.ClientId,
            Token = refreshToken,
            TokenTypeHint = "refresh_token",
        };

        // The response isn't checked: SignOutAsync has already signed out locally.
        await _http.RevokeTokenAsync(revocation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs an issuer operation, turning "the issuer couldn't be reached" into an
    /// <see cref="AuthException"/> with <see cref="UnreachableMessage"/>.
    /// The library reports a discovery document it couldn't load as an
    /// InvalidOperationException; to a user that reads like a network failure, so it's
    /// treated as one.
    /// </summary>
    private static async Task<T> ReachCaldeTorAsync<T>(Func<Task<T>> call)
    {
        try
        {
            return await call().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is InvalidOperationException && IsDiscoveryProblem(ex.Message)))
        {
            // SessionRejected is false, so network trouble never clears a saved session.
            throw new AuthException(UnreachableMessage, false, ex);
        }
    }

    /// <summary>
    /// The library's phrasing for a discovery document that couldn't be loaded.
    /// </summary>
    private static bool IsDiscoveryProblem(string? error) =>
        error?.StartsWith("Error loading discovery document", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Only called on error results, where Error is set.
    /// </summary>
    private static string Describe(Result result) =>
        string.IsNullOrWhiteSpace(result.ErrorDescription) ? result.Error! : result.Error + ": " + result.ErrorDescription;

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Some issuers report no lifetime for the access token; the token's own <c>exp</c> is
    /// then the truth. Reported values that are already in the past count as missing, too.
    /// </summary>
    private DateTimeOffset ExpiryOf(string? accessToken, DateTimeOffset reported) =>
        reported > Clock.GetUtcNow() ? reported : JwtExpiry.Read(accessToken, Clock.GetUtcNow());

    /// <summary>
    /// A fresh client per call rather than one held for the session's life.
    /// </summary>
    private OidcClient CreateClient() => new(new OidcClientOptions
    {
        Authority = _authority,
        ClientId = _settings.ClientId,
        Scope = _settings.Scope,
        RedirectUri = _settings.RedirectUri.ToString(),
        // Loopback only: this is not reachable from anywhere but this machine.
        Browser = new LoopbackBrowser(_settings.RedirectUri, _openBrowser),
        DisablePushedAuthorization = true,
        LoadProfile = false,
        IdentityTokenValidator = new NoValidationIdentityTokenValidator(),
        Policy = { RequireIdentityTokenSignature = false, Discovery = { RequireHttps = !_allowInsecureHttp } },
    });
}
