/*
 * Carries an update check's outcome: current version, optional manifest, availability flag and
 * message.
 */
namespace Melbera.Windows.Models;

public sealed record UpdateCheckResult(
    string CurrentVersion,
    WindowsUpdateManifest? Manifest,
    bool UpdateAvailable,
    string Message);
