using System.Net.NetworkInformation;
using BelvoVio.Server.Stubs;
using BelvoVio.Venue.Serving;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Venue.Runtime;

// The venue on its network: the listener's address registered with the cloud, and its service record
// announced while the venue serves.
internal sealed partial class VenueRuntime
{
    private const string ServiceType = "_belvovio-venue._tcp";
    private VenueRegistrationOutcome? registration;

    private async Task<TimeSpan> DiscoveryStepAsync(CancellationToken stop)
    {
        var outcome = await VenueDiscovery.RegisterOnceAsync(api, listener!.Bound, listener.Port, authority, Capabilities(), stop,
            () => logger.LogInformation("Venue discovery: the cloud takes fewer registration signals"));
        if (outcome != registration) logger.LogInformation("Venue discovery: {Outcome}", registration = outcome);
        return VenueDiscovery.Interval;
    }

    private Task PresenceAsync(CancellationToken stop) => new PresenceAdvertiser(new LoggedMdnsResponder(logger),
        async ready => listener!.Listening && (await authority.HealthAsync(ready)).Failure is null, Presence,
        new VenuePresenceLog(logger)).RunAsync(stop);

    // The listener's address and port under the certificate's name, on the interface owning the address.
    private MdnsServiceRecord? Presence()
    {
        if (listener!.Bound is not { } address) return null;
        var owner = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(a => a.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(address)));
        return owner is null ? null : new MdnsServiceRecord(enrolled.ServerId.ToString("N"), ServiceType, certificates!.DnsName, address,
            listener.Port, owner.GetIPProperties().GetIPv4Properties().Index, [$"venue={enrolled.VenueId:D}"]);
    }
}
