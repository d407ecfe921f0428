using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;

namespace BelvoVio.Venue.Serving;

/// <summary>
/// The LINK the advertising socket sends from: its IPv4 address, its subnet prefix, and the routers
/// of the interface that owns that address.
/// </summary>
/// <param name="BindAddress">The socket's local IPv4 address.</param>
/// <param name="PrefixLength">Of the subnet BindAddress is on.</param>
/// <param name="Routers">Gateways, DHCP servers and route next hops of the interface that owns BindAddress, without BindAddress itself.</param>
public sealed record PresenceLink(IPAddress BindAddress, int PrefixLength, IReadOnlySet<IPAddress> Routers);
