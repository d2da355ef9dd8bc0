namespace GameScan.Core.Configuration;

/// <summary>Raised when the configuration is missing, malformed, or lacks a required value.</summary>
public sealed class SettingsException : Exception
{
    public SettingsException(string message) : base(message) { }

    public SettingsException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// The parameterless constructor leaves the message to the base exception's default.
    /// </summary>
    public SettingsException()
    {
    }
}

/// <summary>
/// CaldeTor account connection settings.
/// </summary>
public sealed record CaldeTorSettings(
    Uri Authority,
    string ClientId,
    Uri RedirectUri,
    string Scope);
