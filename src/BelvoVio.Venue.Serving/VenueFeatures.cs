/*
 * Lists the feature strings a venue server offers and builds the ordered feature lists it sends
 * when hosting, registering and sending heartbeats. Registration and Heartbeat both fill their
 * lists through Offer, which always adds features in the order stills, browser, sync-v3, sync-v4.
 */
using System;
using System.Collections.Generic;

namespace BelvoVio.Venue.Serving;

public static class VenueFeatures
{
    public const string Stills = "stills";
    public const string Browser = "browser";
    public const string SyncV3 = "sync-v3";
    public const string SyncV4 = "sync-v4";
    public const int LastRegistrationTier = 2;

    public static IReadOnlyList<string> All { get; } = [Stills, SyncV3, SyncV4, Browser];
    public static string Channel { get; } = "prod";

    /// <summary>
    /// Every combination includes sync-v4, with stills placed before browser when both are set.
    /// </summary>
    public static string[] Host(bool stills, bool browser) => (stills, browser) switch { (false, false) => [SyncV4], (true, false) => [Stills, SyncV4], (false, true) => [Browser, SyncV4], _ => [Stills, Browser, SyncV4] };
    private static void Offer(List<string> values, bool stills, bool browser, bool v3, bool v4) { if (stills) values.Add(Stills); if (browser) values.Add(Browser); if (v3) values.Add(SyncV3); if (v4) values.Add(SyncV4); }
    /// <summary>
    /// The tier decides what is offered: tier 0 gives browser if requested, sync-v3 and sync-v4;
    /// tier 1 gives sync-v3 only; tier 2 gives neither. Stills follows its flag at every tier, so
    /// tier 1 with stills gives [stills, sync-v3].
    /// </summary>
    public static string[] Registration(bool stills, bool browser, int tier) { if (tier is < 0 or > LastRegistrationTier) throw new ArgumentOutOfRangeException(nameof(tier)); var values = new List<string>(4); Offer(values, stills, tier == 0 && browser, tier < LastRegistrationTier, tier == 0); return values.ToArray(); }
    public static string[] Heartbeat(bool stills, bool browser, bool syncV3, bool syncV4) { var values = new List<string>(4); Offer(values, stills, browser, syncV3, syncV4); return values.ToArray(); }
}
