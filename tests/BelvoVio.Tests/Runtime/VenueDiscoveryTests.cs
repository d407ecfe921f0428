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
        public ValueTask<ServingHealth> HealthAsync(CancellationToken cancellation) => new(new ServingHealth(null, null));
        public ValueTask<bool> StillsActiveAsync(CancellationToken cancellation) => new(true);
    }

    [Fact]
    public async Task APrivateListenerIsRegisteredAndALoopbackOneIsNot()
    {
        var device = cloud.Paired();
        using var api = new VenueDeviceApi(() => device.Credential, new VenueCloudClock());
        using var cloudApi = new HttpClient { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };
        async Task<JsonElement> Registration() => (await cloudApi.GetFromJsonAsync<JsonElement>("/operator/telemetry?serverId=" + device.ServerId))
            .EnumerateArray().Single().GetProperty("telemetry").GetProperty("registration");
        var venue = new Healthy();

        Assert.Equal(VenueRegistrationOutcome.NotListening,
            await VenueDiscovery.RegisterOnceAsync(api, IPAddress.Loopback, VenueTlsListener.TablePort, venue, venue, default));
        Assert.Equal(JsonValueKind.Null, (await Registration()).ValueKind);

        Assert.Equal(VenueRegistrationOutcome.Registered,
            await VenueDiscovery.RegisterOnceAsync(api, IPAddress.Parse("10.20.30.40"), VenueTlsListener.TablePort, venue, venue, default));
        var kept = await Registration();
        Assert.Equal(("10.20.30.40", VenueTlsListener.TablePort), (kept.GetProperty("lanAddress").GetString(), kept.GetProperty("lanPort").GetInt32()));
    }
}
