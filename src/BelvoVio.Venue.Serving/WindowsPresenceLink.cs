using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace BelvoVio.Venue.Serving;

/// <summary>
/// Reads the link from the adapters Windows reports: the interfaces owning the bind address, with
/// their IPv4 addresses, gateways and DHCP servers. Route next hops are not read.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsPresenceLink(IPAddress bindAddress) : IPresenceLinkSource
{
    public PresenceLink? Read()
    {
        try
        {
            var owners = new List<PresenceInterfaceFacts>();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                var properties = adapter.GetIPProperties();
                var owned = properties.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => (a.Address, a.PrefixLength)).ToList();
                if (!owned.Any(a => a.Address.Equals(bindAddress))) continue;
                owners.Add(new PresenceInterfaceFacts(
                    adapter.OperationalStatus == OperationalStatus.Up,
                    properties.GetIPv4Properties()?.Index ?? 0,
                    owned,
                    properties.GatewayAddresses.Select(g => g.Address).ToList(),
                    properties.DhcpServerAddresses.ToList()));
            }
            return PresenceLinkFacts.Compose(bindAddress, owners, _ => []);
        }
        catch (NetworkInformationException) { return null; }
    }
}
