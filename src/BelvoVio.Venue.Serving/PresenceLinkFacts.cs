using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;

namespace BelvoVio.Venue.Serving;

/// <summary>What the platform reports about one network interface.</summary>
/// <param name="Owned">Every IPv4 unicast address the interface answers to, with its prefix length.</param>
/// <param name="Gateways">The configured gateways of the interface.</param>
/// <param name="DhcpServers">The DHCP servers the interface's leases came from.</param>
public sealed record PresenceInterfaceFacts(
    bool Up,
    int Ipv4Index,
    IReadOnlyList<(IPAddress Address, int PrefixLength)> Owned,
    IReadOnlyList<IPAddress> Gateways,
    IReadOnlyList<IPAddress> DhcpServers);

public static class PresenceLinkFacts
{
    /// <summary>
    /// Composes the link only when exactly one interface is given, it is up, has a positive IPv4 index
    /// and owns exactly the bind address. Routers are that interface's gateways, DHCP servers and next
    /// hops, IPv4 only.
    /// </summary>
    public static PresenceLink? Compose(
        IPAddress bind,
        IReadOnlyList<PresenceInterfaceFacts> owners,
        Func<int, IReadOnlyList<IPAddress>> nextHops)
    {
        // Only IPv4 binds are handled; zero or several owning interfaces make the link ambiguous,
        // so none is given.
        if (bind.AddressFamily != AddressFamily.InterNetwork || owners.Count != 1) return null;
        var owner = owners[0];
        // An interface with further IPv4 addresses is rejected, so the prefix length taken always
        // belongs to the bind address.
        if (!owner.Up || owner.Ipv4Index <= 0 || owner.Owned.Count != 1 || !owner.Owned[0].Address.Equals(bind)) return null;

        var routers = new HashSet<IPAddress>();
        foreach (var gateway in owner.Gateways) AddV4(routers, gateway);
        foreach (var dhcp in owner.DhcpServers) AddV4(routers, dhcp);
        foreach (var hop in nextHops(owner.Ipv4Index)) AddV4(routers, hop);
        // The bind address is this host, never one of its routers.
        routers.Remove(bind);
        return new(bind, owner.Owned[0].PrefixLength, routers);
    }

    static void AddV4(HashSet<IPAddress> set, IPAddress address)
    {
        // A mapped route next hop would otherwise miss an IPv4 bound link.
        var v4 = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        // Drops IPv6 and the unspecified address, which an interface may report in place of a real
        // gateway.
        if (v4.AddressFamily == AddressFamily.InterNetwork && !v4.Equals(IPAddress.Any)) set.Add(v4);
    }
}
