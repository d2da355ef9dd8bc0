namespace GameScan.Core.Detection;

/// <summary>One subkey of an uninstaller registration. Only string-like values are copied.</summary>
public sealed record RegistryEntry(
    string KeyName,
    IReadOnlyDictionary<string, string> Values)
{
    /// <summary>The value as text. Null, empty or missing are all the same.</summary>
    public string? Get(string name)
        => Values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
}
