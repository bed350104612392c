/*
 * Tests UpdateService against a RecordingHandler. CheckAsync must send exactly one request and
 * report a 404, a newer or equal version, or a bad manifest as a result message rather than an
 * exception. CompareVersions must order prerelease labels. DownloadAndLaunchAsync must refuse an
 * unsigned package before it downloads anything, and must refuse a package marked signed whose
 * installer has no verified signature.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Melbera.Windows.Models;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class UpdateServiceTests
{
    /// <summary>
    /// Builds manifest JSON for the given version and platform, with a hash of 64 'a' characters, a
    /// size of 1048576 bytes and signed set to true.
    /// </summary>
    private static string Manifest(string version, string platform = "windows") => $$"""
        {"version": "{{version}}", "platform": "{{platform}}", "arch": "x64",
         "sha256": "{{new string('a', 64)}}", "sizeBytes": 1048576,
         "url": "https://downloads.example/MELBERA-{{version}}.zip", "signed": true, "channel": "stable"}
        """;

    private static async Task<UpdateCheckResult> CheckAgainst(HttpResponseMessage answer)
    {
        var handler = new RecordingHandler(_ => answer);
        var result = await new UpdateService(new HttpClient(handler)).CheckAsync();
        // Every check must send a single request.
        Assert.Single(handler.Requests);
        return result;
    }

    [Fact]
    public async Task ChannelNotPublishedYet()
    {
        // A 404 means the channel has no manifest yet, so the result has no update and no
        // manifest, only a message.
        var result = await CheckAgainst(new HttpResponseMessage(HttpStatusCode.NotFound));
        Assert.False(result.UpdateAvailable);
        Assert.Null(result.Manifest);
        Assert.Contains("не опубликован", result.Message);
    }

    [Fact]
    public async Task NewerVersionIsOffered()
    {
        var result = await CheckAgainst(RecordingHandler.Json(Manifest("9.0.0")));
        Assert.True(result.UpdateAvailable);
        Assert.Equal(("9.0.0", 1048576L, true), (result.Manifest!.Version, result.Manifest.SizeBytes, result.Manifest.Signed));
        Assert.Equal("Доступна MELBERA 9.0.0. Пакет подписан.", result.Message);
    }

    [Fact]
    public async Task SameVersionIsNotOffered()
    {
        // The manifest version is set equal to the running version, so equal versions must not
        // count as an update.
        Assert.Equal("0.1.0", UpdateService.CurrentVersion());
        var result = await CheckAgainst(RecordingHandler.Json(Manifest("0.1.0")));
        Assert.False(result.UpdateAvailable);
        Assert.Contains("актуальная версия", result.Message);
    }

    [Fact]
    public async Task InvalidManifestIsReportedNotThrown()
    {
        // A manifest for another platform is handled like text that is not JSON: Manifest is null
        // and a message is returned instead of a throw.
        var wrongPlatform = await CheckAgainst(RecordingHandler.Json(Manifest("9.0.0", platform: "linux")));
        Assert.Null(wrongPlatform.Manifest);
        Assert.Contains("некорректные данные", wrongPlatform.Message);

        var notJson = await CheckAgainst(RecordingHandler.Json("<html>"));
        Assert.Contains("некорректные данные", notJson.Message);
    }

    /// <summary>
    /// A plain release sorts after its prerelease labels, beta2 comes before beta10, alpha comes
    /// before beta, 1.10 comes after 1.9, and case is ignored. Only the sign of the result is
    /// compared.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.2.0-beta3", 1)]
    [InlineData("1.2.0-beta2", "1.2.0-beta10", -1)]
    [InlineData("1.2.0-alpha9", "1.2.0-beta1", -1)]
    [InlineData("1.10.0", "1.9.9", 1)]
    [InlineData("1.2.0-RC1", "1.2.0-rc1", 0)]
    public void CompareVersionsOrdersLabels(string left, string right, int expected)
        => Assert.Equal(expected, Math.Sign(UpdateService.CompareVersions(left, right)));

    [Fact]
    public async Task UnsignedPublicPackageIsNeverDownloaded()
    {
        // The handler would answer OK, but the test requires that no request reaches it.
        var handler = new RecordingHandler(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var manifest = new WindowsUpdateManifest("9.0.0", "windows", "x64", new string('a', 64), 10,
            "https://downloads.example/MELBERA.zip", Signed: false, Channel: "stable");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new UpdateService(new HttpClient(handler)).DownloadAndLaunchAsync(manifest));

        Assert.Contains("неподписанного", error.Message);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task PackageCalledSignedIsNotStartedWithoutAVerifiedSignature()
    {
        // Builds a real zip holding an unsigned Setup.exe, with a matching SHA-256 and size, so
        // the download and hash checks pass and only the signature check can reject it.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("MELBERA Setup.exe").Open()))
            writer.Write("MZ not signed");
        var bytes = zip.ToArray();
        var handler = new RecordingHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
        var manifest = new WindowsUpdateManifest("9.0.0", "windows", "x64", Convert.ToHexString(SHA256.HashData(bytes)),
            bytes.Length, "https://downloads.example/MELBERA.zip", Signed: true, Channel: "stable");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new UpdateService(new HttpClient(handler)).DownloadAndLaunchAsync(manifest));

        Assert.Contains("подпись установщика", error.Message);
        // The single request shows the download took place before the refusal.
        Assert.Single(handler.Requests);
    }
}
