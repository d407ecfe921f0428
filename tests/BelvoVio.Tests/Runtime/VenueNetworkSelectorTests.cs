using System.Net;
using BelvoVio.Venue.Runtime;

namespace BelvoVio.Tests.Runtime;

public sealed class VenueNetworkSelectorTests
{
    [Fact]
    public void ChoosesThePinnedOrTheOnePrivateAddress()
    {
        // A pinned address is taken as is when this machine has it, loopback included. A pinned
        // address it lacks gives PinnedUnavailable.
        Assert.Equal((VenueNicOutcome.Selected, IPAddress.Loopback), VenueNetworkSelector.Select(IPAddress.Loopback));
        Assert.Equal((VenueNicOutcome.PinnedUnavailable, null), VenueNetworkSelector.Select(IPAddress.Parse("10.255.255.254")));

        var lan = IPAddress.Parse("172.31.0.9");
        (bool, IReadOnlyList<IPAddress>) loopback = (true, [IPAddress.Loopback]), wan = (false, [IPAddress.Parse("172.32.0.1"), IPAddress.Parse("192.0.2.2")]);
        Assert.Equal((VenueNicOutcome.NoPrivateAdapter, null), VenueNetworkSelector.Select(null, [loopback, wan]));
        Assert.Equal((VenueNicOutcome.Selected, lan), VenueNetworkSelector.Select(null, [loopback, wan, (false, [lan, IPAddress.IPv6Loopback])]));
        // Two adapters with a private address each give Ambiguous rather than either one.
        Assert.Equal((VenueNicOutcome.Ambiguous, null), VenueNetworkSelector.Select(null, [(false, [lan]), (false, [IPAddress.Parse("192.168.1.2")])]));
    }
}
