namespace GameScan.Core.Auth;

/// <summary>Signing in or renewing a session didn't work, with a message meant for the person.</summary>
public sealed class AuthException : Exception
{
    /// <param name="sessionRejected">True when the server refused the session itself, so it must be forgotten.</param>
    public AuthException(string message, bool sessionRejected = false, Exception? innerException = null)
        : base(message, innerException)
    {
        SessionRejected = sessionRejected;
    }

    /// <summary>
    /// True when the server turned the session down; false for trouble reaching it, which keeps
    /// the saved session.
    /// </summary>
    public bool SessionRejected { get; }
}
