/*
 * Builds a plain-text diagnostics report covering the version, tunnel state, routing revision, the
 * physical interface, whether the xray executable exists, and the external IP. The IP lookup is
 * the only awaited step. A failed lookup prints a fixed placeholder, but cancellation propagates.
 */
using System.IO;
using System.Text;

namespace Melbera.Windows.Services;

public static class DiagnosticsService
{
    public const string UnknownIp = "не удалось определить";

    public static async Task<string> GetExternalIpAsync(CancellationToken ct = default)
        => (await IpGeolocationService.GetCurrentAsync(ct))?.Ip ?? UnknownIp;

    public static async Task<string> RunAsync(bool tunnelRunning, int? routingRevision, CancellationToken ct = default)
    {
        // This is null when no up, non-tunnel interface has both an IPv4 address and a gateway,
        // and the report says so instead.
        var underlay = WindowsOutboundInterfaceSelector.TrySelectDetails();
        var xrayPath = XrayRuntime.DefaultExecutablePath;
        var report = new StringBuilder()
            .AppendLine("MELBERA diagnostics")
            .AppendLine($"Версия: {UpdateService.CurrentVersion()}")
            .AppendLine($"Туннель: {(tunnelRunning ? "подключён" : "не подключён")}")
            .AppendLine($"Умный маршрут: {(routingRevision is { } revision ? $"rev {revision}" : "не загружен")}")
            .AppendLine(underlay is null
                ? "Физическая сеть: IPv4-интерфейс со шлюзом не найден"
                : $"Физическая сеть: {underlay.Name} · {underlay.Ipv4Address} · шлюз {underlay.Gateway}")
            .AppendLine($"Xray: {(File.Exists(xrayPath) ? xrayPath : "xray.exe не найден")}")
            .Append($"Внешний IP: {await GetExternalIpAsync(ct)}");
        return report.ToString();
    }
}
