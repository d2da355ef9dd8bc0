using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GameScan.Core.Api;
using GameScan.Core.Configuration;

namespace GameScan.Core.Auth;

/// <summary>
/// Signs in with an AlviLia email and password: the API's own token pair
/// (<c>api/v1/auth/token/</c>), renewed at <c>api/v1/auth/token/refresh/</c>. There is nothing
/// to revoke, so signing out is local.
/// </summary>
public sealed class AccountSession : AuthSessionBase
{
    public const string WrongPasswordMessage = "That email and password don't match an AlviLia account.";

    private readonly HttpClient _http;
    private readonly Uri _tokenUrl;
    private readonly Uri _refreshUrl;

    public AccountSession(HttpClient http, Uri apiBaseUrl, ISessionStore store, TimeProvider? timeProvider = null)
        : base(apiBaseUrl, store, timeProvider)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
        _tokenUrl = new Uri(apiBaseUrl, "api/v1/auth/token/");
        _refreshUrl = new Uri(apiBaseUrl, "api/v1/auth/token/refresh/");
    }

    public override SignInMethod Method => SignInMethod.Account;

    /// <summary>Signs in, keeping the email as the name the app shows.</summary>
    public async Task SignInAsync(string username, string password, CancellationToken cancellationToken)
    {
        var reply = await PostAsync(_tokenUrl, new { username, password }, WrongPasswordMessage, false, cancellationToken).ConfigureAwait(false);
        SetSignedIn(ToTokens(reply), username);
    }

    /// <inheritdoc/>
    protected override async Task<SessionTokens> RefreshCoreAsync(string refreshToken, CancellationToken cancellationToken)
    {
        var reply = await PostAsync(_refreshUrl, new { refresh = refreshToken }, ExpiredMessage, true, cancellationToken).ConfigureAwait(false);
        return ToTokens(reply);
    }

    private SessionTokens ToTokens(TokenReply reply) =>
        new(reply.Access!, reply.Refresh, JwtExpiry.Read(reply.Access, Clock.GetUtcNow()));

    /// <summary>
    /// Posts the body and reads the token pair. A 400 or 401 is a refusal with
    /// <paramref name="refusedMessage"/>; no answer, a timeout or any other failure is trouble
    /// reaching AlviLia, which keeps a saved session. The caller's own cancellation stays an
    /// OperationCanceledException.
    /// </summary>
    private async Task<TokenReply> PostAsync(Uri url, object body, string refusedMessage, bool sessionRejected, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsJsonAsync(url, body, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            throw new AuthException(AlviLiaApiClient.UnreachableMessage, false, ex);
        }

        using (response)
        {
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                throw new AuthException(refusedMessage, sessionRejected);
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new AuthException(AlviLiaApiClient.UnreachableMessage);
            }

            try
            {
                var reply = await response.Content.ReadFromJsonAsync<TokenReply>(cancellationToken).ConfigureAwait(false);
                return string.IsNullOrEmpty(reply?.Access) ? throw new AuthException(AlviLiaApiClient.UnreadableMessage) : reply;
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                throw new AuthException(AlviLiaApiClient.UnreadableMessage, false, ex);
            }
        }
    }

    /// <summary>The token endpoints' reply; a refresh that doesn't rotate leaves Refresh null.</summary>
    private sealed record TokenReply(string? Access, string? Refresh);
}
