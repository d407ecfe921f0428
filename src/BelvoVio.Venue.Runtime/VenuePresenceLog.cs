using BelvoVio.Venue.Serving;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Venue.Runtime;

/// <summary>The presence advertiser's events in the service log; an unavailable responder is a warning.</summary>
internal sealed class VenuePresenceLog(ILogger logger) : IPresenceLog
{
    public void Write(PresenceEvent presence, PresenceLinkReason reason) =>
        logger.Log(presence == PresenceEvent.MdnsUnavailable ? LogLevel.Warning : LogLevel.Information,
            "Presence {Event} ({Reason})", presence, reason);
}
