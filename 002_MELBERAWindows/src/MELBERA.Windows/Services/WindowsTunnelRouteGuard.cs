/*
 * Adds host routes through route.exe for each IPv4 address of each distinct node host, using the
 * underlay gateway and interface index. Each added address and gateway pair is recorded so
 * ClearAsync can delete exactly those routes. PrepareAsync throws at the first ADD that fails, and
 * routes added before the failure stay recorded. ClearAsync ignores exit codes and then forgets
 * every route.
 */
using System.Net;
using System.Net.Sockets;

namespace Melbera.Windows.Services;

/// <summary>
/// Pins /32 routes to the MELBERA servers through the physical gateway, so that the tunnel's
/// own traffic stays on the physical network under the TUN's 0.0.0.0/0 route.
/// </summary>
public sealed class WindowsTunnelRouteGuard
{
    private const string HostMask = "255.255.255.255";
    private readonly IStartupTaskCommandRunner _route = new WindowsCommandRunner("route.exe");
    private readonly List<(IPAddress Address, IPAddress Gateway)> _added = [];

    public async Task PrepareAsync(
        IReadOnlyList<VlessNode> nodes,
        WindowsOutboundInterfaceSelection underlay,
        CancellationToken ct = default)
    {
        // Host names are compared case-insensitively, so nodes sharing one name resolve only once.
        foreach (var host in nodes.Select(node => node.Host).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A literal IP address is used as it is, with no DNS query. Names resolve to IPv4
            // addresses only.
            var addresses = IPAddress.TryParse(host, out var literal)
                ? [literal]
                : await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct);
            foreach (var address in addresses.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork))
            {
                // Skips an address this guard already routed, including one reached through a
                // different host name.
                if (_added.Any(route => route.Address.Equals(address)))
                {
                    continue;
                }
                // Маршрут, оставшийся после аварийного завершения MELBERA, заменяется новым.
                await _route.RunAsync(["DELETE", address.ToString(), "MASK", HostMask], ct);
                var result = await _route.RunAsync(
                [
                    "ADD", address.ToString(), "MASK", HostMask, underlay.Gateway.ToString(),
                    "IF", underlay.InterfaceIndex.ToString()
                ], ct);
                if (result.ExitCode != 0)
                {
                    throw new InvalidOperationException(
                        $"Не удалось закрепить маршрут к серверу {host} ({address}): {result.Output} {result.Error}".Trim());
                }
                // Keeping the gateway lets ClearAsync pass it along with each DELETE.
                _added.Add((address, underlay.Gateway));
            }
        }
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        foreach (var (address, gateway) in _added)
        {
            await _route.RunAsync(["DELETE", address.ToString(), "MASK", HostMask, gateway.ToString()], ct);
        }
        // The list is emptied even when some deletions failed, so a later ClearAsync won't retry
        // them.
        _added.Clear();
    }
}
