using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GameScan.Core.Auth;

/// <summary>
/// Keeps the refresh token encrypted at rest with Windows DPAPI for the current user.
///
/// Failures are deliberately swallowed into "no saved session": a missing or corrupt
/// file should mean a fresh sign-in, never an unusable app.
/// </summary>
public sealed class ProtectedSessionStore : ISessionStore
{
    /// <summary>Salt for the protected-storage call — binds the data to GameScan itself.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("AlviLia.GameScan.Session.v1");
    private readonly string _path;

    /// <param name="path">Where the encrypted session lives; defaults to <see cref="DefaultPath"/>.</param>
    public ProtectedSessionStore(string? path = null)
    {
        _path = path ?? DefaultPath;
    }

    /// <summary>The standard per-user location: <c>%LocalAppData%\AlviLia\GameScan\session.bin</c>.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AlviLia", "GameScan", "session.bin");

    /// <inheritdoc/>
    public StoredSession? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(_path);
            // CurrentUser scope: a file copied to another account or machine fails here and reads
            // as no session.
            var json = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<StoredSession>(json);
            // A record missing either field counts as no saved session rather than a half-usable
            // one.
            return string.IsNullOrWhiteSpace(session?.RefreshToken) || string.IsNullOrWhiteSpace(session.Server)
                ? null
                : session;
        }
        catch (Exception ex) when (IsStorageProblem(ex))
        {
            // Corrupt, tampered or readable only by another user: starting over is the cure.
            return null;
        }
    }

    /// <inheritdoc/>
    public void Save(StoredSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var protectedBytes = ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(session), Entropy, DataProtectionScope.CurrentUser);
            // Written to a side file and then moved over the real one, so a crash mid-write never
            // leaves a truncated session.bin.
            var tempPath = _path + ".tmp";
            File.WriteAllBytes(tempPath, protectedBytes);
            File.Move(tempPath, _path, overwrite: true);
        }
        catch (Exception ex) when (IsStorageProblem(ex))
        {
            // Not being able to remember the sign-in costs a sign-in next time; it never
            // costs the work the caller is in the middle of.
        }
    }

    /// <inheritdoc/>
    public void Clear()
    {
        try
        {
            // Deleting a file that doesn't exist doesn't throw, so Clear on an empty store does
            // nothing.
            File.Delete(_path);
        }
        catch (Exception ex) when (IsStorageProblem(ex))
        {
            // Already gone or unreadable: nothing more to do.
        }
    }

    /// <summary>
    /// Removes the saved session and its temporary file, then the folders it was kept in
    /// (up to two levels) when they're left empty.
    /// </summary>
    public void RemoveFromThisPc()
    {
        try
        {
            File.Delete(_path);
            File.Delete(_path + ".tmp");

            var directory = Path.GetDirectoryName(_path);
            // At most two levels: the GameScan folder, then its parent, and only while each is
            // empty.
            for (var level = 0; level < 2 && !string.IsNullOrEmpty(directory) && Directory.Exists(directory); level++)
            {
                if (Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    break;
                }

                Directory.Delete(directory);
                directory = Path.GetDirectoryName(directory);
            }
        }
        catch (Exception ex) when (IsStorageProblem(ex))
        {
            // Whatever is left behind holds no usable session.
        }
    }

    /// <summary>
    /// Anything outside this list escapes Load, Save, Clear and RemoveFromThisPc unhandled.
    /// </summary>
    private static bool IsStorageProblem(Exception ex) =>
        ex is CryptographicException or IOException or JsonException or UnauthorizedAccessException or NotSupportedException;
}
