namespace GameScan.Core.Api;

/// <summary>What the signed-in account's library holds, from <c>GET /api/v1/me/profile/</c>.</summary>
/// <param name="LastGamescanSyncAt">Null until GameScan has synced to this account.</param>
public sealed record UserProfile(int DigitalGameCount, DateTimeOffset? LastGamescanSyncAt);
