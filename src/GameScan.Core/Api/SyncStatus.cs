namespace GameScan.Core.Api;

/// <summary>
/// The outcome of one upload attempt.
/// </summary>
public enum SyncStatus { Added, Updated, Failed }
