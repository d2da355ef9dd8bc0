using System.Diagnostics.CodeAnalysis;
using GameScan.Core.Configuration;

namespace GameScan.Core.Auth;

/// <summary>
/// The session holder shared by the sign-in methods.
///
/// It owns everything the methods have in common: the cached tokens, refreshing them
/// shortly before they lapse, keeping the session across restarts, and dropping it the
/// moment the server says it's dead. Only the parts that really differ (how a grant is
/// refreshed and revoked) live in the subclass.
/// </summary>
public abstract class AuthSessionBase : IAuthSession, ITokenProvider, IDisposable
{
    /// <summary>The one message for "this session is over, sign in again".</summary>
    public const string ExpiredMessage = "Your sign-in has expired. Sign in again.";

    /// <summary>How close to lapsing a token can get before it's refreshed, so a scan never waits on one.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Scheme and host (and a port other than the scheme's default) only, so a saved session
    /// matches its server whatever the API path.
    /// </summary>
    private readonly string _server;
    private readonly ISessionStore _store;
    /// <summary>
    /// One permit: refreshes, restores and sign-outs run one at a time, so two callers never spend
    /// the same refresh token at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SessionTokens? _tokens;

    protected AuthSessionBase(Uri apiBaseUrl, ISessionStore store, TimeProvider? timeProvider)
    {
        ArgumentNullException.ThrowIfNull(apiBaseUrl);
        ArgumentNullException.ThrowIfNull(store);
        _server = apiBaseUrl.GetLeftPart(UriPartial.Authority);
        _store = store;
        Clock = timeProvider ?? TimeProvider.System;
    }

    public bool IsSignedIn => _tokens is not null;

    /// <inheritdoc/>
    public string? DisplayName { get; private set; }

    protected TimeProvider Clock { get; }

    /// <summary>Which sign-in method this session belongs to.</summary>
    public abstract SignInMethod Method { get; }

    /// <summary>
    /// Picks up the saved session, if there is one for this method and server.
    ///
    /// The access token never comes off the disk, so this just tries a refresh. If the
    /// session has been revoked since it was saved, it's dropped rather than staying around
    /// to fail on every start.
    /// <para>A server that simply can't be reached right now doesn't cost the saved session.</para>
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken cancellationToken)
    {
        // A session saved for another method or server is left on disk for that one rather than
        // cleared.
        var stored = _store.Load();
        if (!IsOwn(stored))
        {
            return false;
        }

        // Taken only after the cheap checks above, so a call with nothing to restore never waits
        // on the gate.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var tokens = await RefreshCoreAsync(stored.RefreshToken, cancellationToken).ConfigureAwait(false);
            // An issuer that doesn't rotate returns no refresh token; without falling back to the
            // saved one, Apply would never write it to disk again.
            Apply(tokens with { RefreshToken = tokens.RefreshToken ?? stored.RefreshToken }, stored.DisplayName);
            return true;
        }
        catch (AuthException ex)
        {
            // Only a server refusal clears the store; being offline or a cancelled call keeps the
            // session for the next start.
            if (ex.SessionRejected)
            {
                _store.Clear();
            }

            return false;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Never signed in, or forgotten after a refusal: callers get the same rejected error
            // either way.
            var current = _tokens ?? throw new AuthException(ExpiredMessage, sessionRejected: true);

            // With the 60-second margin, a token lapsing at 12:00:00 is served until 11:59:00 and
            // refreshed from then on.
            if (current.AccessTokenExpiresAt - Clock.GetUtcNow() > RefreshMargin)
            {
                return current.AccessToken;
            }

            // Holding the gate here means concurrent callers wait for one refresh and then reuse
            // its result.
            return (await RefreshAsync(current, cancellationToken).ConfigureAwait(false)).AccessToken;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<string> ForceRefreshAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Refreshes whatever the expiry says, for when the server has already turned the
            // current token down.
            var current = _tokens ?? throw new AuthException(ExpiredMessage, sessionRejected: true);
            return (await RefreshAsync(current, cancellationToken).ConfigureAwait(false)).AccessToken;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc/>
    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        string? refreshToken;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Falls back to disk so a session saved but not yet restored can still be revoked; one
            // saved for another method or server is never sent here.
            refreshToken = _tokens?.RefreshToken ?? (_store.Load() is var stored && IsOwn(stored) ? stored.RefreshToken : null);
            // Cleared while still inside the gate, so no refresh running alongside can put the
            // tokens back.
            ForgetSession();
        }
        finally
        {
            _gate.Release();
        }

        // No refresh token anywhere means there's nothing for the server to revoke.
        if (refreshToken is null)
        {
            return;
        }

        // Signing out is local first — we're already signed out whatever happens past this
        // line — so a server that can't be reached can't hold the user to being signed in.
        try
        {
            await RevokeCoreAsync(refreshToken, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is AuthException or HttpRequestException or OperationCanceledException)
        {
            // Best effort: there's nothing to undo locally.
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// What each method does to exchange its refresh token for a new pair.
    /// Refused outright should say so with <see cref="AuthException.SessionRejected"/>;
    /// being offline should just throw.
    /// </summary>
    protected abstract Task<SessionTokens> RefreshCoreAsync(string refreshToken, CancellationToken cancellationToken);

    /// <summary>
    /// What each method does to end its refresh token server-side.
    /// Does nothing by default.
    /// </summary>
    protected virtual Task RevokeCoreAsync(string refreshToken, CancellationToken cancellationToken) => Task.CompletedTask;

    protected void SetSignedIn(SessionTokens tokens, string? displayName)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        Apply(tokens, displayName);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _gate.Dispose();
        }
    }

    private async Task<SessionTokens> RefreshAsync(SessionTokens current, CancellationToken cancellationToken)
    {
        if (current.RefreshToken is null)
        {
            // Without a refresh token the session can't be renewed, so it's dropped instead of
            // failing the same way on every call.
            ForgetSession();
            throw new AuthException(ExpiredMessage, sessionRejected: true);
        }

        try
        {
            // Runs while the caller still holds the gate; RefreshCoreAsync must not call back into
            // members that take it.
            var tokens = await RefreshCoreAsync(current.RefreshToken, cancellationToken).ConfigureAwait(false);

            // A grant that doesn't rotate keeps handing back the one it was given.
            var next = tokens with { RefreshToken = tokens.RefreshToken ?? current.RefreshToken };
            Apply(next, DisplayName);
            return next;
        }
        catch (AuthException ex) when (ex.SessionRejected)
        {
            // Only a refusal forgets the session; other failures propagate and leave the cached
            // tokens as they were.
            ForgetSession();
            throw;
        }
    }

    /// <summary>
    /// Installs new tokens: the cache, and the refresh token on disk, but only once there
    /// is one to keep.
    /// </summary>
    private void Apply(SessionTokens tokens, string? displayName)
    {
        _tokens = tokens;
        DisplayName = displayName;

        // A session without a refresh token stays in memory only; whatever is already on disk is
        // left untouched.
        if (tokens.RefreshToken is not null)
        {
            _store.Save(new StoredSession(_server, Method, tokens.RefreshToken, displayName));
        }
    }

    private void ForgetSession()
    {
        _tokens = null;
        DisplayName = null;
        // Clears the disk copy too, so a rejected session isn't restored on the next start; one
        // saved for another method or server is left for that one.
        var stored = _store.Load();
        if (stored is null || IsOwn(stored))
        {
            _store.Clear();
        }
    }

    private bool IsOwn([NotNullWhen(true)] StoredSession? stored) =>
        stored is not null && stored.Method == Method && string.Equals(stored.Server, _server, StringComparison.OrdinalIgnoreCase);
}
