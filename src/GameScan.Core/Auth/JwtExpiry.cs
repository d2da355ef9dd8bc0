using System.Buffers.Text;
using System.Text.Json;

namespace GameScan.Core.Auth;

/// <summary>
/// Reads an access token's <c>exp</c> claim — a courtesy for keeping the cache fresh, never
/// a security decision: nothing here checks the signature, and nothing should rely on that.
///
/// When <c>exp</c> can't be read, the token is treated as lapsing five minutes from now.
/// </summary>
public static class JwtExpiry
{
    private static readonly TimeSpan Fallback = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The token's <c>exp</c> as a UTC instant.
    /// An unreadable token is treated as expiring five minutes after <paramref name="now"/>.
    /// </summary>
    public static DateTimeOffset Read(string? token, DateTimeOffset now)
    {
        // A JWS has exactly three dot-separated parts; an opaque or encrypted token goes straight
        // to the fallback.
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return now + Fallback;
        }

        try
        {
            // The payload is unpadded base64url, which a plain base64 decoder would reject.
            using var document = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("exp", out var exp)
                && exp.ValueKind == JsonValueKind.Number
                && exp.TryGetInt64(out var seconds))
            {
                // A numeric exp of 1700000000 becomes that count of seconds after 1970-01-01 UTC.
                return DateTimeOffset.FromUnixTimeSeconds(seconds);
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentOutOfRangeException)
        {
            // Malformed payload — fall through to the fallback.
        }

        // Also reached when exp is missing or isn't a whole number.
        return now + Fallback;
    }
}
