using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Enumerates this host's usable LAN IPv4 interface addresses. Best-effort: interface
/// enumeration can fail, so the caller must tolerate an empty result.
/// </summary>
public static class ServerLanAddresses
{
    /// <summary>
    /// Up, non-loopback, non-tunnel interfaces' usable-for-clients IPv4 unicast addresses (no
    /// port, no scheme). Prefers interfaces with a default gateway but falls back to any
    /// eligible address when no interface has one. Distinct, deterministically sorted.
    /// </summary>
    public static IReadOnlyList<string> Current()
    {
        try
        {
            // Loopback and tunnel interfaces are excluded because clients on the LAN cannot reach
            // the host through them.
            var found = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .SelectMany(n =>
                {
                    var properties = n.GetIPProperties();
                    var hasGateway = properties.GatewayAddresses
                        .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork &&
                                  !g.Address.Equals(IPAddress.Any));
                    return properties.UnicastAddresses
                        .Where(a => IsLanAddress(a.Address))
                        .Select(a => (Address: a.Address.ToString(), HasGateway: hasGateway));
                })
                .ToList();

            // When at least one interface has a gateway, addresses from gateway-less interfaces
            // are dropped; when none has one, every eligible address is kept.
            var anyGateway = found.Any(f => f.HasGateway);
            return found
                .Where(f => f.HasGateway || !anyGateway)
                .Select(f => f.Address)
                .Distinct()
                .Order(StringComparer.Ordinal)
                .ToList();
        }
        catch (NetworkInformationException)
        {
            // Enumeration failure yields an empty list rather than an exception, as the class
            // promises.
            return Array.Empty<string>();
        }
    }

    /// <summary>True for a usable IPv4 client address: not loopback, not APIPA link-local.</summary>
    public static bool IsLanAddress(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        if (IPAddress.IsLoopback(address)) return false;
        var bytes = address.GetAddressBytes();
        // Excludes 169.254.x.x, the range a host assigns itself when it gets no address from DHCP.
        return !(bytes[0] == 169 && bytes[1] == 254);
    }
}
