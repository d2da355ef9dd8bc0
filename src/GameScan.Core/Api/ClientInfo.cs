namespace GameScan.Core.Api;

/// <summary>What the sync request says about this copy of GameScan and the PC it runs on.</summary>
public sealed record ClientInfo(string? ClientVersion, string? OsVersion, string? DeviceName);
