// Stands in for the mDNS responder (IMdnsResponder) that would announce the venue's service record on its
// network: it keeps the record it was given and logs what would be announced and withdrawn, and never
// multicasts.
using BelvoVio.Venue.Serving;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Server.Stubs;

public sealed class LoggedMdnsResponder(ILogger logger) : IMdnsResponder
{
    private MdnsServiceRecord? current;

    public Task<bool> RegisterAsync(MdnsServiceRecord record, CancellationToken cancellation)
    {
        Volatile.Write(ref current, record);
        logger.LogInformation("mDNS (not sent): announce {Instance}.{Service} at {Host} {Address}:{Port} on interface {Interface}, TXT {Txt}",
            record.InstanceName, record.ServiceType, record.HostName, record.Address, record.Port, record.InterfaceIndex,
            string.Join(" ", record.Txt));
        return Task.FromResult(true);
    }

    public Task DeregisterAsync(CancellationToken cancellation)
    {
        if (Interlocked.Exchange(ref current, null) is { } record)
            logger.LogInformation("mDNS (not sent): withdraw {Instance}.{Service}", record.InstanceName, record.ServiceType);
        return Task.CompletedTask;
    }
}
