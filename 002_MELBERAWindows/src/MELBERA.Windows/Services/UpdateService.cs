/*
 * Checks a JSON manifest on the update server against the running build's version. When asked, it
 * downloads that package, verifies it and starts its installer elevated. CheckAsync does not throw
 * for timeouts, network errors or malformed manifests; it turns them into an UpdateCheckResult
 * with a user-facing message. DownloadAndLaunchAsync validates the manifest again itself. Both
 * paths share Validate and the ordering in CompareVersions. Downloads are staged under the data
 * folder's Updates directory, one subfolder per version.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Melbera.Windows.Models;

namespace Melbera.Windows.Services;

public sealed class UpdateService
{
    private static readonly Uri ManifestUri = new("https://downloads.example/downloads/client-windows.json");
    /// <summary>
    /// Accepts major.minor.patch with an optional letters-only label and optional trailing number,
    /// e.g. 2.1.0, 2.1.0-beta or 2.1.0-rc3; build metadata after '+' does not match, which is why
    /// CurrentVersion strips it.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"^(?<major>\d+)\.(?<minor>\d+)\.(?<patch>\d+)(?:-(?<label>[a-z]+)(?<number>\d+)?)?$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly HttpClient _http;

    public UpdateService(HttpClient? http = null)
    {
        // The 15-minute timeout bounds the whole package download; the manifest check applies its
        // own shorter limit.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var current = CurrentVersion();
        // A linked source lets the check give up after 20 seconds while still honouring the
        // caller's token; the exception filter below tells the two apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUri);
            // No-cache asks intermediaries not to serve a stale manifest.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token);
            // A 404 means no manifest is published yet and is reported as a normal state, not an
            // error.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new UpdateCheckResult(current, null, false,
                    "Windows-канал обновлений ещё не опубликован.");
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(timeout.Token);
            var manifest = JsonSerializer.Deserialize<WindowsUpdateManifest>(json,
                               new JsonSerializerOptions(JsonSerializerDefaults.Web))
                           ?? throw new InvalidOperationException("Windows update manifest is empty.");
            Validate(manifest);
            var comparison = CompareVersions(manifest.Version, current);
            if (comparison < 0)
                return new UpdateCheckResult(current, manifest, false,
                    "Установленная версия новее версии на сервере. Более новое обновление в канале пока не опубликовано.");
            if (comparison == 0)
                return new UpdateCheckResult(current, manifest, false,
                    "Обновлений нет. Установлена актуальная версия.");
            var trust = manifest.Signed ? "Пакет подписан." : "Тестовый пакет без цифровой подписи Windows.";
            return new UpdateCheckResult(current, manifest, true,
                $"Доступна MELBERA {manifest.Version}. {trust}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal 20-second timeout lands here; a cancellation requested by the
            // caller propagates.
            return new UpdateCheckResult(current, null, false,
                "Сервер обновлений не ответил вовремя. Повторите проверку.");
        }
        catch (HttpRequestException)
        {
            return new UpdateCheckResult(current, null, false,
                "Не удалось проверить обновление: сервер недоступен.");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException
            or OverflowException or FormatException)
        {
            // This also covers a current version that does not match the pattern, because
            // ParseVersion throws InvalidOperationException, and a null Sha256, for which
            // Regex.IsMatch throws an ArgumentNullException.
            return new UpdateCheckResult(current, null, false,
                "Сервер вернул некорректные данные обновления. Установка не запущена.");
        }
    }

    public async Task<string> DownloadAndLaunchAsync(
        WindowsUpdateManifest manifest,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        Validate(manifest);
        if (string.IsNullOrWhiteSpace(manifest.Url))
            throw new InvalidOperationException("Сервер обновлений не указал адрес пакета.");
        // Unsigned packages are installed automatically only from the owner-beta channel, matched
        // without regard to case.
        if (!manifest.Signed && !string.Equals(manifest.Channel, "owner-beta", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Автоматическая установка неподписанного публичного пакета запрещена.");

        var updatesRoot = Path.Combine(MelberaDataFolder.FullPath, "Updates");
        Directory.CreateDirectory(updatesRoot);
        // Removes staging folders of other versions; this version's folder is then deleted and
        // recreated empty, so files from an earlier attempt cannot mix with the new download.
        CleanupOldUpdateFolders(updatesRoot, manifest.Version);
        var updateRoot = Path.Combine(updatesRoot, SafeVersionSegment(manifest.Version));
        if (Directory.Exists(updateRoot))
            Directory.Delete(updateRoot, true);
        Directory.CreateDirectory(updateRoot);
        var zipPath = Path.Combine(updateRoot, "update.zip");
        var extractDir = Path.Combine(updateRoot, "package");

        // Headers-only completion streams the body to disk instead of buffering the whole package
        // in memory.
        using (var response = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, true);
            var buffer = new byte[131072];
            long received = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer, ct);
                if (read <= 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                if (manifest.SizeBytes > 0)
                {
                    // Example: 50,000,000 of 200,000,000 bytes gives 25; the clamp holds the value
                    // at 100 if the server sends more than declared, which the size check below
                    // then rejects.
                    var percent = (int)Math.Clamp(received * 100 / manifest.SizeBytes, 0, 100);
                    progress?.Report(percent);
                }
            }
        }

        // The response and file stream are disposed by now, so the length covers every written
        // byte.
        var actualSize = new FileInfo(zipPath).Length;
        if (actualSize != manifest.SizeBytes)
            throw new InvalidOperationException($"Размер обновления не совпал: {actualSize} вместо {manifest.SizeBytes} байт.");
        // Hashing runs only after the size matches, so a truncated download fails without reading
        // the whole file again.
        var sha = await ComputeSha256Async(zipPath, ct);
        if (!string.Equals(sha, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("SHA256 обновления не совпал. Установка отменена.");

        Directory.CreateDirectory(extractDir);
        // Overwrite is enabled, though the freshly emptied staging folder holds no earlier files.
        ZipFile.ExtractToDirectory(zipPath, extractDir, true);
        var installer = Path.Combine(extractDir, "MELBERA Setup.exe");
        if (!File.Exists(installer))
            throw new InvalidOperationException("В обновлении отсутствует MELBERA Setup.exe.");
        // The Authenticode check runs only when the manifest claims a signature; an unsigned
        // owner-beta package skips it.
        if (manifest.Signed && !HasTrustedSignature(installer))
            throw new InvalidOperationException("Цифровая подпись установщика обновления не подтверждена. Установка отменена.");

        progress?.Report(100);
        // Shell execution is required for the runas verb, which requests elevation; the installer
        // gets this process id after --wait-pid.
        var startInfo = new ProcessStartInfo
        {
            FileName = installer,
            Arguments = $"--update --wait-pid {Environment.ProcessId}",
            WorkingDirectory = extractDir,
            UseShellExecute = true,
            Verb = "runas"
        };
        // Disposing the Process object only releases its handle; the installer keeps running.
        using var process = Process.Start(startInfo)
                      ?? throw new InvalidOperationException("Не удалось запустить установщик обновления.");
        return $"Обновление MELBERA {manifest.Version} запущено.";
    }

    public static string CurrentVersion()
    {
        // An informational version like 1.4.0-beta3+abc123 is cut at the first '+' to 1.4.0-beta3.
        // Without one, the assembly version's first three parts are used, or 0.0.0 if none exists.
        var info = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var normalized = info?.Split('+', 2)[0].Trim();
        if (!string.IsNullOrWhiteSpace(normalized))
            return normalized;
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// Rejects anything that is not for Windows x64, a version outside VersionPattern, a SHA256
    /// that is not 64 hex digits, or a non-positive size. An empty Url passes here and is rejected
    /// separately by DownloadAndLaunchAsync. A non-empty Url must be an absolute HTTPS address.
    /// </summary>
    private static void Validate(WindowsUpdateManifest manifest)
    {
        if (!string.Equals(manifest.Platform, "windows", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Update manifest platform mismatch.");
        if (!string.Equals(manifest.Arch, "x64", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Update manifest architecture mismatch.");
        if (string.IsNullOrWhiteSpace(manifest.Version) || !VersionPattern.IsMatch(manifest.Version))
            throw new InvalidOperationException("Update manifest version is invalid.");
        if (!Regex.IsMatch(manifest.Sha256, "^[0-9a-fA-F]{64}$"))
            throw new InvalidOperationException("Update manifest SHA256 is invalid.");
        if (manifest.SizeBytes <= 0)
            throw new InvalidOperationException("Update manifest size is invalid.");
        if (!string.IsNullOrWhiteSpace(manifest.Url)
            && (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("Update URL must use HTTPS.");
        }
    }

    /// <summary>Authenticode check of the installer (WinVerifyTrust, WINTRUST_ACTION_GENERIC_VERIFY_V2).</summary>
    private static bool HasTrustedSignature(string path)
    {
        // Off Windows no Authenticode check is possible, so a signed manifest always fails
        // verification there.
        if (!OperatingSystem.IsWindows())
            return false;
        var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        // The file info is marshaled to unmanaged memory because WinTrustData refers to it by
        // pointer.
        var filePointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var data = new WinTrustData
            {
                Size = Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                File = filePointer,
                StateAction = 1 // WTD_STATEACTION_VERIFY
            };
            // An hwnd of -1 means no interactive window; status 0 means the signature was
            // accepted.
            var status = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // The close call releases state data allocated by the verify call; its result is
            // ignored.
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return status == 0;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of FilePath before the block itself is
            // released.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Field order and types mirror the native WINTRUST_FILE_INFO layout; Size carries the
    /// marshaled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA layout field for field; fields not set by the caller stay
    /// zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProvFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, ct);
        // Produces 64 lower-case hex characters; the comparison with the manifest ignores case
        // anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>Folder name under Updates\ is derived from the version string.</summary>
    private static string SafeVersionSegment(string version)
    {
        // Keeps letters, digits, '-' and '.'; a version already accepted by VersionPattern, such
        // as 2.0.1-rc2, comes through unchanged.
        var safe = new string(version.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.').ToArray());
        if (string.IsNullOrWhiteSpace(safe))
            throw new InvalidOperationException("Update version path is invalid.");
        return safe;
    }

    /// <summary>Remove old update staging dirs (keeps current attempt).</summary>
    private static void CleanupOldUpdateFolders(string updatesRoot, string keepVersion)
    {
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(updatesRoot))
            {
                // Names are compared ignoring case with the sanitized version being installed, so
                // that folder survives this loop.
                if (string.Equals(Path.GetFileName(dir), SafeVersionSegment(keepVersion), StringComparison.OrdinalIgnoreCase))
                    continue;
                // A folder that cannot be deleted, e.g. with a file still in use, is skipped, so
                // cleanup never stops an update.
                try { Directory.Delete(dir, true); } catch { /* ignore */ }
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Returns negative, zero or positive like CompareTo. Cores compare numerically, so 1.10.0 &gt;
    /// 1.9.0. With equal cores a release outranks any prerelease (1.2.3 &gt; 1.2.3-beta2). Labels
    /// then compare alphabetically (alpha &lt; beta), then by number (beta2 &lt; beta10), with a
    /// missing number counting as 0.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        var l = ParseVersion(left);
        var r = ParseVersion(right);
        var core = l.Core.CompareTo(r.Core);
        if (core != 0) return core;
        if (l.Label is null && r.Label is null) return 0;
        if (l.Label is null) return 1;
        if (r.Label is null) return -1;
        var label = string.Compare(l.Label, r.Label, StringComparison.OrdinalIgnoreCase);
        if (label != 0) return label;
        return l.Number.CompareTo(r.Number);
    }

    private static ParsedVersion ParseVersion(string value)
    {
        // Unmatched input throws InvalidOperationException, and int.Parse can throw
        // OverflowException on oversized digit runs; CheckAsync's filter handles both.
        var match = VersionPattern.Match(value.Trim());
        if (!match.Success)
            throw new InvalidOperationException("Unsupported version format: " + value);
        var core = new Version(
            int.Parse(match.Groups["major"].Value),
            int.Parse(match.Groups["minor"].Value),
            int.Parse(match.Groups["patch"].Value));
        // Labels are lower-cased so letter case never affects ordering.
        var label = match.Groups["label"].Success ? match.Groups["label"].Value.ToLowerInvariant() : null;
        var number = match.Groups["number"].Success ? int.Parse(match.Groups["number"].Value) : 0;
        return new ParsedVersion(core, label, number);
    }

    private sealed record ParsedVersion(Version Core, string? Label, int Number);
}
