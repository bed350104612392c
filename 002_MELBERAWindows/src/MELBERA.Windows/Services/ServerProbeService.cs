using System.Diagnostics;
using System.Net.Sockets;

namespace Melbera.Windows.Services;

public sealed record ServerDisplayItem(VlessNode Node, long? LatencyMs, bool Reachable)
{
    public string Country => ServerLocationCatalog.Resolve(Node).CountryName;

    public override string ToString() => LatencyMs is { } latency
        ? $"{Country} · {latency} мс"
        : Reachable ? Country : $"{Country} · недоступен";
}

/// <summary>
/// TCP connect time to each node's host and port, probed in parallel within a timeout.
/// </summary>
public static class ServerProbeService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    public static async Task<IReadOnlyList<ServerDisplayItem>> ProbeAsync(
        IReadOnlyList<VlessNode> nodes,
        CancellationToken ct = default)
        => await Task.WhenAll(nodes.Select(node => ProbeAsync(node, ct)));

    private static async Task<ServerDisplayItem> ProbeAsync(VlessNode node, CancellationToken ct)
    {
        // Linking the sources lets either the caller's token or the 3-second limit abort the
        // connect.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        using var client = new TcpClient();
        var clock = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(node.Host, node.Port, timeout.Token);
            // The measured time includes host name resolution as well as the TCP handshake.
            return new ServerDisplayItem(node, clock.ElapsedMilliseconds, true);
        }
        catch (Exception ex) when (ex is SocketException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            return new ServerDisplayItem(node, null, false);
        }
    }
}
