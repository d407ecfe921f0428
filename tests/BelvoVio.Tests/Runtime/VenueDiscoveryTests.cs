/*
 * Checks VenueDiscovery.RegisterOnceAsync against the shared cloud fixture. A paired device's API
 * registers a listener address and port, and the test reads what the cloud kept through the
 * operator telemetry endpoint. Two local classes implement both serving interfaces: one answers
 * health at once, the other never answers until cancelled. In order, the test covers a loopback
 * address that is not registered, a private address that is, a cloud feature list without stills,
 * and a stalled health check.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelvoVio.Server.Installation;
using BelvoVio.Venue.Runtime;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Tests.Runtime;

[Collection("cloud")]
public sealed class VenueDiscoveryTests(CloudFixture cloud)
{
    private sealed class Healthy : IServingHealthAuthority, IServingCapabilities
    {
        /// <summary>
        /// Health returns at once with both fields null, and stills report active.
        /// </summary>
        public ValueTask<ServingHealth> HealthAsync(CancellationToken cancellation) => new(new ServingHealth(null, null));
        public ValueTask<bool> StillsActiveAsync(CancellationToken cancellation) => new(true);
    }

    private sealed class Stalled : IServingHealthAuthority, IServingCapabilities
    {
        public async ValueTask<ServingHealth> HealthAsync(CancellationToken cancellation)
        {
            // Waits until the token is cancelled, so the call ends only by cancellation, which
            // makes Task.Delay throw; the return below is never reached.
            await Task.Delay(Timeout.Infinite, cancellation);
            return new ServingHealth(null, null);
        }
        public ValueTask<bool> StillsActiveAsync(CancellationToken cancellation) => new(true);
    }

    [Fact]
    public async Task APrivateListenerIsRegisteredAndALoopbackOneIsNot()
    {
        var device = cloud.Paired();
        using var api = new VenueDeviceApi(() => device.Credential, new VenueCloudClock());
        using var cloudApi = new HttpClient { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };
        // Expects exactly one telemetry entry for this server id, because Single throws on none or
        // several.
        async Task<JsonElement> Registration() => (await cloudApi.GetFromJsonAsync<JsonElement>("/operator/telemetry?serverId=" + device.ServerId))
            .EnumerateArray().Single().GetProperty("telemetry").GetProperty("registration");
        var venue = new Healthy();

        Assert.Equal(VenueRegistrationOutcome.NotListening,
            await VenueDiscovery.RegisterOnceAsync(api, IPAddress.Loopback, VenueTlsListener.TablePort, venue, venue, default));
        // After the loopback attempt the cloud keeps a null registration, so nothing was sent.
        Assert.Equal(JsonValueKind.Null, (await Registration()).ValueKind);

        Assert.Equal(VenueRegistrationOutcome.Registered,
            await VenueDiscovery.RegisterOnceAsync(api, IPAddress.Parse("10.20.30.40"), VenueTlsListener.TablePort, venue, venue, default));
        var kept = await Registration();
        Assert.Equal(("10.20.30.40", VenueTlsListener.TablePort), (kept.GetProperty("lanAddress").GetString(), kept.GetProperty("lanPort").GetInt32()));

        // A cloud that knows no stills refuses even the smallest feature list: the address and port go alone.
        await cloudApi.PutAsJsonAsync("/operator/telemetry/features", new { features = new[] { "browser", "sync-v3", "sync-v4" } });
        // The finally restores the full feature list, stills included, so later tests in the
        // "cloud" collection see it even if the assertion fails.
        try
        {
            Assert.Equal(VenueRegistrationOutcome.Registered,
                await VenueDiscovery.RegisterOnceAsync(api, IPAddress.Parse("10.20.30.41"), VenueTlsListener.TablePort, venue, venue, default));
        }
        finally { await cloudApi.PutAsJsonAsync("/operator/telemetry/features", new { features = new[] { "stills", "browser", "sync-v3", "sync-v4" } }); }
        Assert.Equal("10.20.30.41", (await Registration()).GetProperty("lanAddress").GetString());

        // A health check that does not answer within the attempt's ten seconds ends it as HealthFailed.
        var stalled = new Stalled();
        Assert.Equal(VenueRegistrationOutcome.HealthFailed,
            await VenueDiscovery.RegisterOnceAsync(api, IPAddress.Parse("10.20.30.40"), VenueTlsListener.TablePort, stalled, stalled, default));
    }
}
