using GameScan.Core.Detection;

namespace GameScan.Core.Api;

/// <summary>What the server reported for one sync: its totals and one result a game sent.</summary>
public sealed record SyncOutcome(int SyncedCount, int ErrorCount, int? SessionId, IReadOnlyList<GameSyncResult> Results);

/// <summary>What became of one game.</summary>
/// <param name="MatchedGameTitle">The AlviLia catalog title the game was matched to, if any.</param>
/// <param name="Error">The server's reason when <paramref name="Status"/> is Failed.</param>
public sealed record GameSyncResult(DetectedGame Game, SyncStatus Status, string? MatchedGameTitle, string? Error);
