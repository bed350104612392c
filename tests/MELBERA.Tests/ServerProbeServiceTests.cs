/*
 * Probes two loopback nodes, one on a closed port and one on a live listener, and checks that
 * results keep input order, with localized country names and a latency only for the reachable
 * node.
 */
using System.Net;
using System.Net.Sockets;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class ServerProbeServiceTests
{
    [Fact]
    public async Task ListeningServerIsReachableAndClosedPortIsNotInNodeOrder()
    {
        using var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        // Binding port zero lets the system pick a free port, and stopping the listener leaves
        // that port with nothing listening for the probe.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var items = await ServerProbeService.ProbeAsync(
        [
            TestData.Node("127.0.0.1", closedPort, "Sweden"),
            TestData.Node("127.0.0.1", ((IPEndPoint)open.LocalEndpoint).Port, "Finland")
        ]);

        Assert.Equal(("Швеция", false, (long?)null), (items[0].Country, items[0].Reachable, items[0].LatencyMs));
        Assert.Equal(("Финляндия", true), (items[1].Country, items[1].Reachable));
        Assert.InRange(items[1].LatencyMs!.Value, 0, 3000);
        Assert.Equal($"Финляндия · {items[1].LatencyMs} мс", items[1].ToString());
    }
}
