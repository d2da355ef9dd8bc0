/*
 * Reads the Windows registry and turns each subkey under a path into a RegistryEntry holding its
 * text values. Each public call opens the requested hive in the chosen 32- or 64-bit view through
 * OpenBase, converts values with ToText and disposes the keys before it returns. Security,
 * permission and IO failures are caught by IsAccessProblem and become null or a shorter list
 * rather than exceptions.
 */
using System.Globalization;
using Microsoft.Win32;

namespace GameScan.Core.Detection;

/// <summary>
/// Reads <c>HKLM</c>/<c>HKCU</c> via <see cref="Microsoft.Win32"/>, which exposes the
/// 64/32-bit views and gives direct access to registry value kinds.
/// Missing keys, values or inaccessible hives are empty.
/// </summary>
public sealed class WindowsRegistryReader : IRegistryReader
{
    public string? ReadString(RegistryRoot root, RegistryBitness bitness, string keyPath, string valueName)
    {
        try
        {
            using var baseKey = OpenBase(root, bitness);
            using var key = baseKey.OpenSubKey(keyPath);

            // ToText returns null for a missing key or value and for binary data, so both end as
            // null, and any surrounding whitespace is trimmed.
            var text = ToText(key?.GetValue(valueName));
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch (Exception ex) when (IsAccessProblem(ex))
        {
            return null;
        }
    }

    public IReadOnlyList<RegistryEntry> ReadSubKeys(
        RegistryRoot root,
        RegistryBitness bitness,
        string keyPath)
    {
        var entries = new List<RegistryEntry>();

        try
        {
            using var baseKey = OpenBase(root, bitness);
            using var key = baseKey.OpenSubKey(keyPath);
            if (key is null)
            {
                return entries;
            }

            // A subkey that cannot be read is skipped on its own, while a failure during
            // enumeration still returns the entries already gathered.
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                var entry = ReadEntry(key, subKeyName);
                if (entry is not null)
                {
                    entries.Add(entry);
                }
            }
        }
        catch (Exception ex) when (IsAccessProblem(ex))
        {
            // Inaccessible hives cannot contribute games.
        }

        return entries;
    }

    private static RegistryEntry? ReadEntry(RegistryKey parent, string name)
    {
        try
        {
            using var key = parent.OpenSubKey(name);
            if (key is null)
            {
                return null;
            }

            // Windows treats registry value names without regard to case, so the dictionary
            // matches that: Get("DisplayName") finds the value however it is cased.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var valueName in key.GetValueNames())
            {
                // Only string-like values leave the reader.
                var text = ToText(key.GetValue(valueName));
                if (text is not null)
                {
                    values[valueName] = text;
                }
            }

            return new RegistryEntry(name, values);
        }
        catch (Exception ex) when (IsAccessProblem(ex))
        {
            return null;
        }
    }

    private static RegistryKey OpenBase(RegistryRoot root, RegistryBitness bitness)
    {
        var hive = root == RegistryRoot.LocalMachine
            ? RegistryHive.LocalMachine
            : RegistryHive.CurrentUser;

        // Default follows the bitness of the running process, and RegistryGameSource uses it for
        // HKCU.
        var view = bitness switch
        {
            RegistryBitness.Bit64 => RegistryView.Registry64,
            RegistryBitness.Bit32 => RegistryView.Registry32,
            _ => RegistryView.Default,
        };

        return RegistryKey.OpenBaseKey(hive, view);
    }

    /// <summary>
    /// Multi-string values are joined with spaces, so ["a","b"] becomes "a b". Binary values are
    /// dropped, and DWORD or QWORD numbers become invariant digits, so an EstimatedSize of 2048
    /// reads as "2048".
    /// </summary>
    private static string? ToText(object? value) => value switch
    {
        null => null,
        string text => text,
        string[] texts => string.Join(' ', texts),
        byte[] => null,
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };

    private static bool IsAccessProblem(Exception ex)
        => ex is System.Security.SecurityException or UnauthorizedAccessException or IOException;
}
