/*
 * Stores the signed-in AuthSession as JSON in session.dat, encrypted with Windows DPAPI for the
 * current user plus a fixed entropy. Load returns null when the file is missing or cannot be read,
 * decrypted or parsed, and callers treat that as signed out. Save overwrites the file, and Clear
 * deletes it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Melbera.Windows.Models;

namespace Melbera.Windows.Services;

/// <summary>
/// Signed-in session of this Windows user: JSON protected with DPAPI (CurrentUser).
/// </summary>
public sealed class CredentialSessionStore
{
    /// <summary>
    /// Protect and Unprotect must get the same entropy. If it changes, existing files fail to
    /// decrypt, and Load reports no session.
    /// </summary>
    private static readonly byte[] Entropy = "melbera.windows.session.v1"u8.ToArray();
    private readonly string _path = Path.Combine(MelberaDataFolder.FullPath, "session.dat");

    public AuthSession? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var json = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<AuthSession>(json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException)
        {
            // Повреждённая или чужая сессия: пользователь просто войдёт снова.
            return null;
        }
    }

    public void Save(AuthSession session)
    {
        Directory.CreateDirectory(MelberaDataFolder.FullPath);
        var json = JsonSerializer.SerializeToUtf8Bytes(session);
        File.WriteAllBytes(_path, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
