namespace GameScan.Core.Detection;

/// <summary>
/// Abstraction over Windows registry access.
/// </summary>
public interface IRegistryReader
{
    /// <summary>
    /// Single-value read. Null on any miss.
    /// </summary>
    string? ReadString(RegistryRoot root, RegistryBitness bitness, string keyPath, string valueName);

    /// <summary>
    /// Enumerate subkey names of a key. Caller filters by prefix.
    /// </summary>
    IReadOnlyList<RegistryEntry> ReadSubKeys(RegistryRoot root, RegistryBitness bitness, string keyPath);
}

/// <summary>Which registry view to read.</summary>
public enum RegistryBitness { Default, Bit64, Bit32 }

/// <summary>
/// Combined with RegistryBitness, this picks which hive and view each read targets.
/// </summary>
public enum RegistryRoot { CurrentUser, LocalMachine }
