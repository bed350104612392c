using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Melbera.Windows.Services;

/// <summary>
/// Finds the physical IPv4 path under the tunnel: an interface that is up, is not loopback,
/// a tunnel or MELBERA's own TUN, and has an IPv4 address and an IPv4 default gateway.
/// </summary>
public static class WindowsOutboundInterfaceSelector
{
    public static WindowsOutboundInterfaceSelection? TrySelectDetails()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel
                || IsMelberaTun(nic))
            {
                continue;
            }

            var properties = nic.GetIPProperties();
            var address = properties.UnicastAddresses
                .Select(unicast => unicast.Address)
                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            var gateway = properties.GatewayAddresses
                .Select(entry => entry.Address)
                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork && !ip.Equals(IPAddress.Any));
            if (address is null || gateway is null)
            {
                continue;
            }
            return new WindowsOutboundInterfaceSelection(
                nic.Name, address, gateway, properties.GetIPv4Properties().Index);
        }
        return null;
    }

    /// <summary>MELBERA's own TUN: named melbera…, described MELBERA (see XrayConfigBuilder).</summary>
    internal static bool IsMelberaTun(NetworkInterface nic)
        => nic.Name.StartsWith("melbera", StringComparison.OrdinalIgnoreCase)
           || nic.Description.Contains("MELBERA", StringComparison.OrdinalIgnoreCase);
}
