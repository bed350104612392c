/*
 * Describes an update package: version, platform, architecture, SHA-256, size, URL, signing and
 * channel.
 */
namespace Melbera.Windows.Models;

public sealed record WindowsUpdateManifest(
    string Version,
    string Platform,
    string Arch,
    string Sha256,
    long SizeBytes,
    string? Url,
    bool Signed,
    string? Channel);
