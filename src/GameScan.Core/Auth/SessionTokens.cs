using GameScan.Core.Configuration;

namespace GameScan.Core.Auth;

/// <summary>The tokens of a signed-in session.</summary>
/// <param name="RefreshToken">Null when the issuer gave none; the session then can't be renewed.</param>
public sealed record SessionTokens(string AccessToken, string? RefreshToken, DateTimeOffset AccessTokenExpiresAt);

/// <summary>What is kept on disk between runs: never the access token.</summary>
/// <param name="Server">Scheme, host and port of the API the session belongs to.</param>
public sealed record StoredSession(string Server, SignInMethod Method, string RefreshToken, string? DisplayName);
