// A stand-in for AlviLia's API and for CaldeTor's sign-in service, so GameScan can be started and
// used on one machine. It is neither real service: everything is kept in memory, CaldeTor's part
// signs in the first configured account without asking, and its tokens carry no signature.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlviLiaServer;

/// <summary>An AlviLia account, from this server's appsettings.json.</summary>
public sealed record Account(string Email, string Password, string Name);

public sealed record Credentials(string? Username, string? Password);

public sealed record RefreshRequest(string? Refresh);

public sealed record SyncRequest(List<SyncGame>? Games);

public sealed record SyncGame(string? Name, string? Store, string? PlatformGameId);

/// <summary>
/// The routes GameScan calls: email sign-in and its refresh, an OpenID Connect issuer at the
/// server's own address (discovery, authorize, token, revocation, an empty key set), the profile,
/// the sync, and the library page that View library opens.
/// </summary>
public static class AlviLiaStandIn
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var state = new StandInState(
            app.Configuration.GetSection("Accounts").Get<Account[]>() ?? [],
            app.Configuration.GetSection("Catalog").Get<string[]>() ?? []);

        app.MapPost("/api/v1/auth/token/", (Credentials body) =>
            state.Find(body.Username, body.Password) is { } account
                ? Pair(state.Issue(account))
                : Results.Json(new { detail = "No active account found with the given credentials." }, statusCode: 401));

        app.MapPost("/api/v1/auth/token/refresh/", (RefreshRequest body) =>
            state.Rotate(body.Refresh) is { } pair
                ? Pair(pair)
                : Results.Json(new { detail = "Token is invalid or expired." }, statusCode: 401));

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = IssuerOf(request);
            return Results.Json(new
            {
                issuer,
                authorization_endpoint = issuer + "/connect/authorize",
                token_endpoint = issuer + "/connect/token",
                revocation_endpoint = issuer + "/connect/revocation",
                jwks_uri = issuer + "/.well-known/jwks",
                response_types_supported = new[] { "code" },
                subject_types_supported = new[] { "public" },
                id_token_signing_alg_values_supported = new[] { "none" },
                code_challenge_methods_supported = new[] { "S256" },
                grant_types_supported = new[] { "authorization_code", "refresh_token" },
            });
        });

        app.MapGet("/.well-known/jwks", () => Results.Json(new { keys = Array.Empty<object>() }));

        app.MapGet("/connect/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string redirectUri = query["redirect_uri"].ToString();
            if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out var redirect) || !redirect.IsLoopback || redirect.Scheme != "http")
            {
                return Results.BadRequest("redirect_uri must be an http address on this machine.");
            }

            string escapedState = Uri.EscapeDataString(query["state"].ToString());
            if (query["response_type"] != "code" || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"]))
            {
                return Results.Redirect($"{redirectUri}?error=invalid_request&state={escapedState}");
            }

            var code = state.NewCode(new Grant(query["client_id"].ToString(), redirectUri, query["code_challenge"].ToString(), query["nonce"].ToString()));
            return code is null
                ? Results.Redirect($"{redirectUri}?error=access_denied&state={escapedState}")
                : Results.Redirect($"{redirectUri}?code={code}&state={escapedState}");
        });

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (state.TakeCode(form["code"].ToString()) is not (Account account, Grant grant)
                        || grant.RedirectUri != form["redirect_uri"]
                        || grant.ClientId != form["client_id"]
                        || ChallengeOf(form["code_verifier"].ToString()) != grant.CodeChallenge)
                    {
                        return InvalidGrant();
                    }

                    var (access, refresh) = state.Issue(account);
                    var now = DateTimeOffset.UtcNow;
                    var idToken = StandInState.Jwt(new
                    {
                        iss = IssuerOf(request),
                        aud = grant.ClientId,
                        sub = account.Email,
                        nonce = grant.Nonce,
                        iat = now.ToUnixTimeSeconds(),
                        exp = (now + StandInState.AccessTokenLifetime).ToUnixTimeSeconds(),
                        preferred_username = account.Name,
                    });
                    return TokenReply(access, refresh, idToken);

                case "refresh_token":
                    return state.Rotate(form["refresh_token"].ToString()) is { } pair ? TokenReply(pair.Access, pair.Refresh, null) : InvalidGrant();

                default:
                    return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            }
        });

        app.MapPost("/connect/revocation", async (HttpRequest request) =>
        {
            state.Revoke((await request.ReadFormAsync())["token"].ToString());
            return Results.Ok();
        });

        app.MapGet("/api/v1/me/profile/", (HttpRequest request) =>
            state.Caller(request) is { } account ? Results.Json(state.Profile(account)) : Results.Unauthorized());

        app.MapPost("/api/v1/gamescan/sync/", (HttpRequest request, SyncRequest body) =>
        {
            if (state.Caller(request) is not { } account)
            {
                return Results.Unauthorized();
            }

            return body.Games is null or []
                ? Results.Json(new { detail = "No games were sent." }, statusCode: 400)
                : Results.Json(state.Sync(account, body.Games));
        });

        app.MapGet("/app/collection", () => Results.Content(state.CollectionPage(), "text/html; charset=utf-8"));

        return app;
    }

    /// <summary>The issuer is wherever this server is reached, so discovery matches the address GameScan was given.</summary>
    private static string IssuerOf(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static string ChallengeOf(string verifier) =>
        Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static IResult Pair((string Access, string Refresh) pair) => Results.Json(new { access = pair.Access, refresh = pair.Refresh });

    private static IResult TokenReply(string access, string refresh, string? idToken) => Results.Json(new
    {
        access_token = access,
        refresh_token = refresh,
        token_type = "Bearer",
        expires_in = (int)StandInState.AccessTokenLifetime.TotalSeconds,
        id_token = idToken,
    });

    private static IResult InvalidGrant() => Results.Json(new { error = "invalid_grant" }, statusCode: 400);
}

/// <summary>What the authorize endpoint was asked, kept until its code is exchanged.</summary>
public sealed record Grant(string ClientId, string RedirectUri, string CodeChallenge, string Nonce);

/// <summary>The accounts, their tokens, codes and libraries, all in memory and behind one lock.</summary>
internal sealed class StandInState(Account[] accounts, string[] catalog)
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(15);

    private readonly Lock _gate = new();
    private readonly Dictionary<string, (Account Account, DateTimeOffset Expires)> _accessTokens = [];
    private readonly Dictionary<string, Account> _refreshTokens = [];
    private readonly Dictionary<string, (Account Account, Grant Grant)> _codes = [];
    private readonly Dictionary<string, Dictionary<string, (string Title, string? Store)>> _libraries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _lastSyncs = new(StringComparer.OrdinalIgnoreCase);
    private int _sessions;

    /// <summary>An unsigned JWT ("alg": "none") carrying the given claims.</summary>
    public static string Jwt(object claims) =>
        Base64Url.EncodeToString("""{"alg":"none","typ":"JWT"}"""u8) + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims)) + ".";

    public Account? Find(string? email, string? password) =>
        accounts.FirstOrDefault(account => string.Equals(account.Email, email, StringComparison.OrdinalIgnoreCase) && account.Password == password);

    /// <summary>A new access token (a JWT with exp) and refresh token for the account.</summary>
    public (string Access, string Refresh) Issue(Account account)
    {
        var expires = DateTimeOffset.UtcNow + AccessTokenLifetime;
        var access = Jwt(new { sub = account.Email, exp = expires.ToUnixTimeSeconds(), jti = RandomId() });
        var refresh = RandomId();
        lock (_gate)
        {
            _accessTokens[access] = (account, expires);
            _refreshTokens[refresh] = account;
        }

        return (access, refresh);
    }

    /// <summary>A new pair for a known refresh token, which stops working; null for any other.</summary>
    public (string Access, string Refresh)? Rotate(string? refresh)
    {
        Account? account;
        lock (_gate)
        {
            if (refresh is null || !_refreshTokens.Remove(refresh, out account))
            {
                return null;
            }
        }

        return Issue(account);
    }

    public void Revoke(string token)
    {
        lock (_gate)
        {
            _refreshTokens.Remove(token);
        }
    }

    /// <summary>A one-time code that signs in the first account, or null when there is none.</summary>
    public string? NewCode(Grant grant)
    {
        if (accounts is [])
        {
            return null;
        }

        var code = RandomId();
        lock (_gate)
        {
            _codes[code] = (accounts[0], grant);
        }

        return code;
    }

    public (Account Account, Grant Grant)? TakeCode(string code)
    {
        lock (_gate)
        {
            return _codes.Remove(code, out var grant) ? grant : null;
        }
    }

    /// <summary>The account of a bearer token that this server issued and that hasn't expired.</summary>
    public Account? Caller(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        lock (_gate)
        {
            return _accessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var token) && token.Expires > DateTimeOffset.UtcNow
                ? token.Account
                : null;
        }
    }

    public object Profile(Account account)
    {
        lock (_gate)
        {
            return new
            {
                digitalGameCount = _libraries.GetValueOrDefault(account.Email)?.Count ?? 0,
                lastGamescanSyncAt = _lastSyncs.TryGetValue(account.Email, out var at) ? at : (DateTimeOffset?)null,
            };
        }
    }

    /// <summary>Adds the games to the account's library, keyed by store and store id (else name).</summary>
    public object Sync(Account account, List<SyncGame> games)
    {
        lock (_gate)
        {
            if (!_libraries.TryGetValue(account.Email, out var library))
            {
                library = new(StringComparer.OrdinalIgnoreCase);
                _libraries[account.Email] = library;
            }

            var results = new List<object>();
            var errors = 0;
            foreach (var game in games)
            {
                var name = game.Name?.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    errors++;
                    results.Add(new { status = "ERROR", error = "A game needs a name." });
                    continue;
                }

                var key = game.Store + "|" + (string.IsNullOrWhiteSpace(game.PlatformGameId) ? name : game.PlatformGameId);
                var status = library.ContainsKey(key) ? "UPDATED" : "CREATED";
                library[key] = (name, game.Store);
                var title = catalog.FirstOrDefault(entry => string.Equals(entry, name, StringComparison.OrdinalIgnoreCase));
                results.Add(new { status, matchedGameTitle = title });
            }

            _lastSyncs[account.Email] = DateTimeOffset.UtcNow;
            return new { syncedCount = games.Count - errors, errorCount = errors, sessionId = ++_sessions, results };
        }
    }

    /// <summary>Every account's synced games, as a plain page.</summary>
    public string CollectionPage()
    {
        var page = new StringBuilder("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><title>AlviLia library</title></head><body>\n<h1>AlviLia library</h1>\n");
        lock (_gate)
        {
            foreach (var account in accounts)
            {
                var games = _libraries.GetValueOrDefault(account.Email)?.Values.OrderBy(game => game.Title).ToList() ?? [];
                page.Append("<h2>").Append(WebUtility.HtmlEncode(account.Name)).Append($" ({games.Count})</h2>\n<ul>\n");
                foreach (var (title, store) in games)
                {
                    page.Append("<li>").Append(WebUtility.HtmlEncode(title)).Append(" <small>").Append(WebUtility.HtmlEncode(store)).Append("</small></li>\n");
                }

                page.Append("</ul>\n");
            }
        }

        return page.Append("</body></html>\n").ToString();
    }

    private static string RandomId() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
}
