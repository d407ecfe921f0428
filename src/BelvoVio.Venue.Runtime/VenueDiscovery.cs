/*
 * Registers this venue's listening address and port with the device API once and reports the
 * result as a VenueRegistrationOutcome. It checks the endpoint, then serving health, then stills
 * capability, and only registers if all three pass. One linked 10-second deadline bounds all three
 * steps. A timeout becomes an outcome value, while a cancellation by the caller is rethrown.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoVio.Venue.Runtime;

using BelvoVio.Venue.Sync;

internal static class VenueDiscovery
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    internal static async Task<VenueRegistrationOutcome> RegisterOnceAsync(
        VenueDeviceApi api, IPAddress? listening, int port,
        BelvoVio.Venue.Serving.IServingHealthAuthority health,
        BelvoVio.Venue.Serving.IServingCapabilities capabilities,
        CancellationToken cancellation,
        Action? signalsUnsupported = null)
    {
        // A missing or non-private address, or a port outside 1024–65535 such as 80, returns
        // NotListening before any call is made.
        if (listening is null || !VenueNetworkSelector.IsPrivate(listening)
            || port is < 1024 or > 65535)
            return VenueRegistrationOutcome.NotListening;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var status = default(BelvoVio.Venue.Serving.ServingHealth);
        bool stills;
        // The deadline is set once and not reset, so time spent on the health check is taken from
        // what is left for the registration call.
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        // The deadline ends a health check or capabilities query that does not answer in time
        // with HealthFailed; only the caller's cancellation propagates.
        try
        {
            status = await health.HealthAsync(deadline.Token);
            if (status.Failure is not null) return VenueRegistrationOutcome.HealthFailed;
            // A sync time outside 0 to 9_007_199_254_740, for example -1, is rejected before
            // capabilities are queried.
            if (status.LastSyncedAt is not null
                && status.LastSyncedAt.Value is < 0 or > 9_007_199_254_740)
                return VenueRegistrationOutcome.InvalidSyncTime;
            stills = await capabilities.StillsActiveAsync(deadline.Token);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return VenueRegistrationOutcome.HealthFailed; }
        try
        {
            // The signals combine the awaited stills result, the health status's UpgradeRequired
            // flag and the synchronous BrowserActive value.
            await api.RegisterAsync(listening.ToString(), port,
                new VenueRegistrationSignals(stills, status.UpgradeRequired,
                    capabilities.BrowserActive),
                signalsUnsupported, deadline.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // If the deadline expires here, or registration fails in any other way, the result is
            // Refused rather than an exception.
            throw;
        }
        catch { return VenueRegistrationOutcome.Refused; }
        return VenueRegistrationOutcome.Registered;
    }
}
