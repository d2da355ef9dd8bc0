using GameScan.Core.Configuration;

namespace GameScan.Core.Auth;

/// <summary>
/// Both sign-in methods implement this; UI and sync see only this interface.
/// </summary>
public interface IAuthSession : ITokenProvider
{
    bool IsSignedIn { get; }
    string DisplayName { get; }
    SignInMethod Method { get; }

    /// <summary>Attempt silent restore from cached tokens.</summary>
    Task<bool> TryRestoreAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Signing out leaves IsSignedIn false, so later token requests return null.
    /// </summary>
    Task SignOutAsync(CancellationToken cancellationToken);
}

/// <summary>Where cached tokens live.</summary>
public interface ISessionStore
{
    /// <summary>
    /// Returns null when nothing is cached; callers must then treat the session as signed out.
    /// </summary>
    StoredSession? Load();
    void Save(StoredSession session);
    void Clear();
}
