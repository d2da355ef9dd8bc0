namespace GameScan.Core.Detection;

/// <summary>
/// State of a source row on the scan screen.
/// </summary>
public enum SourceState { Waiting, Scanning, Done, Failed }
