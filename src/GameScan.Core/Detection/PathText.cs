namespace GameScan.Core.Detection;

/// <summary>
/// Path handling shared by the store readers: cleaning raw registry and manifest
/// values and comparing paths that differ only by case or a trailing separator.
/// </summary>
internal static class PathText
{
    /// <summary>
    /// Trimmed and expanded, with any trailing separator removed (a bare drive root
    /// such as <c>C:\</c> keeps it). Null when the value cannot be a path.
    /// </summary>
    public static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Quotes are stripped between trims, so a value like  "C:\Games\X"  still parses.
        var trimmed = path.Trim().Trim('"').Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        try
        {
            var full = Path.GetFullPath(trimmed);
            var root = Path.GetPathRoot(full);
            // Example: "C:\Games\" becomes "C:\Games", but "C:\" stays "C:\" because it is only
            // its root.
            return full.Length > (root?.Length ?? 0) ? Path.TrimEndingDirectorySeparator(full) : full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Upper-invariant keys make "c:\games\" and "C:\Games" compare equal.
    /// </summary>
    public static string? ComparisonKey(string? path) => Normalize(path)?.ToUpperInvariant();
}
