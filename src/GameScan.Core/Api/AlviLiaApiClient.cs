/*
 * Talks to the AlviLia web API with JSON over HTTP, reading the user profile and posting detected
 * games for catalog sync. Both public calls go through one send loop that attaches the bearer
 * token, builds a fresh request for each attempt, and turns failures into ApiException or
 * AuthException with text meant for the user. Sync first turns each DetectedGame into a trimmed,
 * length-limited payload, then maps the server's per-game results back onto the input list by
 * position. Waits between retries go through a replaceable delay function.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameScan.Core.Auth;
using GameScan.Core.Detection;

namespace GameScan.Core.Api;

/// <summary>
/// The AlviLia API: the signed-in user's profile and the catalog sync
/// (<c>POST /api/v1/gamescan/sync/</c>), over the bearer token from
/// <see cref="ITokenProvider"/>. A 401 forces one token refresh and retries the
/// request once; network failures, timeouts, 408, 429 and server errors are
/// retried up to three times with waits of 1, 2 and 4 seconds.
/// </summary>
public sealed class AlviLiaApiClient
{
    /// <summary>
    /// These strings are public so that callers can compare them with an exception's message.
    /// </summary>
    public const string UnreachableMessage = "Couldn't reach AlviLia. Check your internet connection.";
    public const string ServerTroubleMessage = "AlviLia is having trouble right now. Try again in a few minutes.";
    public const string UnreadableMessage = "AlviLia sent a reply GameScan couldn't read.";

    /// <summary>
    /// Indexed by the count of retries already made, so its length also caps retries at three,
    /// which gives at most four attempts per request.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(4),
    ];

    /// <summary>
    /// Web defaults write camelCase property names and read them without regard to case; null
    /// properties are left out of the JSON entirely.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // Field length limits for the sync request.
    private const int MaxNameLength = 255;
    private const int MaxGameIdLength = 100;
    private const int MaxClientVersionLength = 100;
    private const int MaxOsVersionLength = 200;
    private const int MaxDeviceNameLength = 200;

    private readonly HttpClient _http;
    private readonly Uri _profileUrl;
    private readonly Uri _syncUrl;
    private readonly ITokenProvider _tokens;
    private readonly ClientInfo _clientInfo;
    /// <summary>
    /// Takes the wait time and the caller's token; a cancelled wait ends the retry loop by
    /// throwing.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public AlviLiaApiClient(
        HttpClient http,
        Uri apiBaseUrl,
        ITokenProvider tokens,
        ClientInfo clientInfo,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _http = http;
        _tokens = tokens;
        _clientInfo = clientInfo;
        // Relative URI resolution replaces the base's last path segment unless the base path ends
        // in a slash, so a base like host/x resolves to host/api/v1/me/profile/.
        _profileUrl = new Uri(apiBaseUrl, "api/v1/me/profile/");
        _syncUrl = new Uri(apiBaseUrl, "api/v1/gamescan/sync/");
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Reads the signed-in user's profile.</summary>
    public async Task<UserProfile> GetProfileAsync(CancellationToken cancellationToken)
    {
        return await SendAsync<UserProfile>(HttpMethod.Get, _profileUrl, body: null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Syncs the given games, matching what the server reports back to each one.</summary>
    public async Task<SyncOutcome> SyncGamesAsync(IReadOnlyList<DetectedGame> games, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(games);

        // An empty list is rejected before any token is fetched or any request is made.
        if (games.Count == 0)
        {
            throw new ApiException("Choose at least one game to sync.");
        }

        var request = new SyncRequest
        {
            Games = [.. games.Select(ToPayload)],
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ClientVersion = Limit(_clientInfo.ClientVersion, MaxClientVersionLength),
            OsVersion = Limit(_clientInfo.OsVersion, MaxOsVersionLength),
            DeviceName = Limit(_clientInfo.DeviceName, MaxDeviceNameLength),
        };

        var reply = await SendAsync<SyncReply>(HttpMethod.Post, _syncUrl, request, cancellationToken).ConfigureAwait(false);

        // The results list and the games list run parallel; a game without a
        // matching result is reported as failed.
        var results = reply.Results ?? [];
        var mapped = new List<GameSyncResult>(games.Count);

        for (var i = 0; i < games.Count; i++)
        {
            // For example, with three games and two results the third game gets Failed with no
            // title or error; results beyond the game count are ignored.
            var result = i < results.Count ? results[i] : null;
            mapped.Add(new GameSyncResult(games[i], StatusOf(result?.Status), result?.MatchedGameTitle, result?.Error));
        }

        return new SyncOutcome(reply.SyncedCount, reply.ErrorCount, reply.SessionId, mapped);
    }

    internal static GamePayload ToPayload(DetectedGame game)
    {
        // A whitespace-only id trims to empty and is then sent as null.
        var gameId = game.StoreGameId?.Trim();

        return new GamePayload
        {
            Name = Limit(game.Name, MaxNameLength) ?? string.Empty,
            Publisher = game.Publisher,
            InstallLocation = game.InstallLocation,
            Version = game.Version,
            Platform = "PC",
            Store = game.Store,
            InstallDate = game.InstallDate,
            SizeInBytes = game.SizeInBytes > 0 ? game.SizeInBytes : null,
            DetectionSource = game.DetectionSource,
            DisplayIconPath = game.IconPath,
            PlatformGameId = string.IsNullOrEmpty(gameId) || gameId.Length > MaxGameIdLength ? null : gameId,
        };
    }

    /// <summary>
    /// Trims first, then cuts to length: a 300-character name becomes its first 255 characters, and
    /// null stays null.
    /// </summary>
    private static string? Limit(string? value, int length)
    {
        var trimmed = value?.Trim();
        return trimmed is not null && trimmed.Length > length ? trimmed[..length] : trimmed;
    }

    /// <summary>
    /// Compared without regard to case, so created maps to Added; a missing status or any other
    /// word counts as Failed.
    /// </summary>
    private static SyncStatus StatusOf(string? status) => status?.ToUpperInvariant() switch
    {
        "CREATED" => SyncStatus.Added,
        "UPDATED" => SyncStatus.Updated,
        _ => SyncStatus.Failed,
    };

    /// <summary>
    /// Only 408, 429 and any 5xx code are retried; other 4xx codes fail at once.
    /// </summary>
    private static bool IsWorthRetrying(HttpStatusCode status) =>
        status == HttpStatusCode.RequestTimeout
        || status == HttpStatusCode.TooManyRequests
        || (int)status >= 500;

    /// <summary>
    /// A 429 or 5xx code reaches this only after all retries are used up.
    /// </summary>
    private static string ProblemFor(HttpStatusCode status) => (int)status switch
    {
        401 or 402 => $"AlviLia couldn't complete the request. (Error {(int)status})",
        403 => "Your AlviLia account doesn't have permission to sync games.",
        400 => "AlviLia couldn't accept this list of games. Scan again, then sync.",
        404 => "This AlviLia server doesn't support GameScan sync.",
        429 => "AlviLia is busy. Try again in a few minutes.",
        < 500 => $"AlviLia couldn't complete the request. (Error {(int)status})",
        _ => ServerTroubleMessage,
    };

    private async Task<T> SendAsync<T>(HttpMethod method, Uri url, object? body, CancellationToken cancellationToken)
    {
        // The token is fetched once, and replaced only by the forced refresh below.
        var token = await _tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);

        var refreshed = false;
        // The one 401 refresh does not count toward the retry limit, so a 401 followed by three
        // 500 replies still gets all three waits.
        var retries = 0;

        while (true)
        {
            HttpResponseMessage? response = null;
            Exception? networkProblem = null;

            try
            {
                // A request message can be sent only once, so a new one is built on each pass and
                // disposed at the end of the try block.
                using var request = new HttpRequestMessage(method, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (body is not null)
                {
                    request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);

                    // Serialize the body before sending.
                    await request.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
                }

                response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException problem)
            {
                networkProblem = problem;
            }
            catch (TaskCanceledException problem) when (!cancellationToken.IsCancellationRequested)
            {
                // HttpClient also reports its own timeout as a cancellation.
                networkProblem = problem;
            }

            // Disposing the response before waiting frees its connection during the delay; a null
            // response is allowed here.
            using (response)
            {
                if (response is not null && response.IsSuccessStatusCode)
                {
                    return await ReadAsync<T>(response, cancellationToken).ConfigureAwait(false);
                }

                if (response is not null && response.StatusCode == HttpStatusCode.Unauthorized && !refreshed)
                {
                    refreshed = true;
                    token = await _tokens.ForceRefreshAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (response is not null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new AuthException("Your sign-in has expired. Sign in again.", sessionRejected: true);
                }

                // A null response means a network failure or timeout, which is always retried
                // while retries remain.
                var shouldRetry = retries < RetryDelays.Length
                    && (response is null || IsWorthRetrying(response.StatusCode));

                if (!shouldRetry)
                {
                    // After the last retry a network failure keeps the original exception as the
                    // inner one.
                    throw response is not null
                        ? new ApiException(ProblemFor(response.StatusCode))
                        : new ApiException(UnreachableMessage, networkProblem);
                }
            }

            // For example, three network failures in a row wait 1, 2 and then 4 seconds, and a
            // fourth failure throws UnreachableMessage.
            await _delay(RetryDelays[retries], cancellationToken).ConfigureAwait(false);
            retries++;
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // A body that is the JSON literal null deserializes to null and is reported as
            // unreadable.
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new ApiException(UnreadableMessage);
        }
        catch (Exception problem) when (problem is JsonException or NotSupportedException)
        {
            throw new ApiException(UnreadableMessage, problem);
        }
    }

    /// <summary>
    /// The per-game shape inside the sync body, written in camelCase with null properties omitted.
    /// </summary>
    internal sealed record GamePayload
    {
        public required string Name { get; init; }
        public string? Publisher { get; init; }
        public string? InstallLocation { get; init; }
        public string? Version { get; init; }
        public string? Platform { get; init; }
        public string? Store { get; init; }
        public DateTimeOffset? InstallDate { get; init; }
        public long? SizeInBytes { get; init; }
        public string? DetectionSource { get; init; }
        public string? DisplayIconPath { get; init; }
        public string? PlatformGameId { get; init; }
    }

    /// <summary>The body of the sync request.</summary>
    private sealed record SyncRequest
    {
        public required IReadOnlyList<GamePayload> Games { get; init; }
        public long Timestamp { get; init; }
        public string? ClientVersion { get; init; }
        public string? OsVersion { get; init; }
        public string? DeviceName { get; init; }
    }

    private sealed record SyncReply
    {
        public int SyncedCount { get; init; }
        public int ErrorCount { get; init; }
        /// <summary>
        /// Nullable, so a reply without a session id still deserializes.
        /// </summary>
        public int? SessionId { get; init; }
        public List<SyncReplyResult>? Results { get; init; }
    }

    /// <summary>
    /// One entry per sent game, matched by index rather than by any id.
    /// </summary>
    private sealed record SyncReplyResult
    {
        public string? Status { get; init; }
        public string? MatchedGameTitle { get; init; }
        public string? Error { get; init; }
    }
}
