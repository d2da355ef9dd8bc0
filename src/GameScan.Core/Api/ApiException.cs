namespace GameScan.Core.Api;

/// <summary>A request to AlviLia that didn't work, with a message meant for the person.</summary>
public sealed class ApiException : Exception
{
    public ApiException(string message) : base(message) { }

    public ApiException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
