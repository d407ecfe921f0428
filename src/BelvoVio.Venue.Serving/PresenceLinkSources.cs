using System.Collections.Frozen;
using System.Runtime.Versioning;

namespace BelvoVio.Venue.Serving;

public static class PresenceLinkSources
{
    /// <summary>
    /// How long one successful read of the link is reused, so a burst of questions is answered from one
    /// read while a changed link is still noticed soon.
    /// </summary>
    public static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(2);

    public static IPresenceLinkSource ForBindAddress(System.Net.IPAddress bindAddress, TimeProvider? time = null)
    {
        // The link is only read on Windows; elsewhere the source never yields a link.
        if (!OperatingSystem.IsWindows())
            return new UnknownPresenceLink();

        // Wrapped in the short cache, so repeated reads within the lifetime share one platform
        // read.
        return new CachedPresenceLink(new WindowsPresenceLink(bindAddress), time);
    }
}
