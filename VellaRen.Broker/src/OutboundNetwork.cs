using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace VellaRen.Broker;

internal sealed record OutboundNetwork(string Dns, bool Ipv6)
{
    /// <summary>
    /// Returns 0 on success, and index receives the interface that routes to destination.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    private static extern uint GetBestInterface(uint destination, out uint index);

    public static OutboundNetwork Current()
    {
        try
        {
            // The interface named VellaRen is filtered out here, so it can never be picked.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            n.Name != "VellaRen")
                .ToArray();
            NetworkInterface? interfaceWithIpv4Route = null;
            // On a little-endian host this keeps the address bytes in network order, which
            // GetBestInterface expects.
            var destination = BitConverter.ToUInt32(IPAddress.Parse("1.1.1.1").GetAddressBytes());
            if (GetBestInterface(destination, out var index) == 0)
                interfaceWithIpv4Route = interfaces.FirstOrDefault(n => n.Supports(NetworkInterfaceComponent.IPv4) &&
                                                                        n.GetIPProperties().GetIPv4Properties()?.Index == index);

            interfaceWithIpv4Route ??= interfaces.FirstOrDefault(n => n.GetIPProperties().GatewayAddresses.Any());
            if (interfaceWithIpv4Route == null) return new OutboundNetwork("1.1.1.1", false);

            var properties = interfaceWithIpv4Route.GetIPProperties();
            var dns = properties.DnsAddresses
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?
                .ToString() ?? "1.1.1.1";

            // IPv6 counts only when there is a non-unspecified IPv6 gateway and a global unicast
            // address. The mask drops fc00::/7: fd12:: gives 0xfd & 0xfe = 0xfc and is excluded,
            // while 2001:: gives 0x20 and is kept.
            var ipv6 = properties.GatewayAddresses.Any(g =>
                           g.Address.AddressFamily == AddressFamily.InterNetworkV6 && !g.Address.Equals(IPAddress.IPv6Any)) &&
                       properties.UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                                                            !a.Address.IsIPv6LinkLocal && !IPAddress.IsLoopback(a.Address) &&
                                                            (a.Address.GetAddressBytes()[0] & 0xfe) != 0xfc);
            return new OutboundNetwork(dns, ipv6);
        }
        catch (NetworkInformationException)
        {
            return new OutboundNetwork("1.1.1.1", false);
        }
    }
}
