/*
 * Reads the Windows MachineGuid from the registry and returns the lowercase hex SHA-256 of a fixed
 * prefix plus the lowercased GUID; also builds a display name from the host name.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Melbera.Windows.Services;

/// <summary>
/// Stable per-installation hardware hash.
/// The raw MachineGuid is not returned; only its SHA-256 digest is.
/// </summary>
public static class WindowsDeviceIdentity
{
    public static string GetHwidHash()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing key or value becomes null, so it throws like a blank one.
        var machineGuid = key?.GetValue("MachineGuid")?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(machineGuid))
            throw new InvalidOperationException("Windows MachineGuid is unavailable.");
        // Lowercasing means GUIDs that differ only in case give the same 64-character hash.
        var salted = $"melbera.windows.v1:{machineGuid.ToLowerInvariant()}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(salted));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string SuggestedDisplayName()
    {
        var host = Environment.MachineName.Trim();
        return string.IsNullOrWhiteSpace(host) ? "MELBERA · Windows" : $"MELBERA · {host}";
    }
}
