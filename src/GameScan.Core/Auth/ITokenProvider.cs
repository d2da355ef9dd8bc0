namespace GameScan.Core.Auth;

/// <summary>
/// The only thing the API client consumes.
/// </summary>
public interface ITokenProvider
{
    /// <summary>Current access token.</summary>
    /// <returns>
    /// null when the user is signed out or no token is available.
    /// </returns>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken);

    /// <summary>Force a refresh. Same null semantics.</summary>
    Task<string?> ForceRefreshAsync(CancellationToken cancellationToken);
}
