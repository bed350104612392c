/*
 * Identifies one outbound IPv4 path by adapter name, address, gateway and interface index;
 * SamePath compares all four, the name ignoring case.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace Melbera.Windows.Services;

public sealed record WindowsOutboundInterfaceSelection(
    string Name,
    IPAddress Ipv4Address,
    IPAddress Gateway,
    int InterfaceIndex)
{
    public bool SamePath(WindowsOutboundInterfaceSelection other) =>
        string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase) &&
        Ipv4Address.Equals(other.Ipv4Address) &&
        Gateway.Equals(other.Gateway) &&
        InterfaceIndex == other.InterfaceIndex;
}
