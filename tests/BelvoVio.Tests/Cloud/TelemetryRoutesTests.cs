using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.Cloud;
using BelvoVio.Server.Installation;
using BelvoVio.Venue.Runtime;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Tests.Cloud;

// The server's own heartbeat, lot telemetry and discovery clients against the cloud stand-in.
[Collection("cloud")]
public sealed class TelemetryRoutesTests(CloudFixture cloud) : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("belvovio-telemetry-").FullName;
    private readonly VenueCloudClock clock = new();
    private static readonly HttpClient Operator = new() { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };

    public void Dispose() => Directory.Delete(directory, recursive: true);

    private sealed class Venue : IServingHealthAuthority, IServingCapabilities
    {
        public ValueTask<ServingHealth> HealthAsync(CancellationToken cancellation) => new(new ServingHealth(null, null));
        public ValueTask<bool> StillsActiveAsync(CancellationToken cancellation) => new(true);
    }

    private Device Pair() => cloud.State.Change(data =>
    {
        var serverId = Guid.NewGuid();
        var device = new Device
        {
            ServerId = serverId, VenueId = Guid.NewGuid(), PairingId = Guid.NewGuid(), ServerName = "front-desk",
            Credential = $"tvv_{serverId:N}." + PairingRoutes.Base64Url(RandomNumberGenerator.GetBytes(32)), CredentialRevision = Guid.NewGuid(),
        };
        data.Devices.Add(device);
        return device;
    });

    private VenueHeartbeatSender Heartbeat(VenueDeviceApi api, Device device, VenueHeartbeatSnapshot snapshot) =>
        new(api, new VenueHeartbeatSequence(directory, device.VenueId, device.ServerId, device.CredentialRevision, _ => { }), clock,
            _ => ValueTask.FromResult<VenueHeartbeatSnapshot?>(snapshot));

    private static async Task<JsonElement> Kept(Device device) =>
        (await Operator.GetFromJsonAsync<JsonElement>("/operator/telemetry?serverId=" + device.ServerId)).EnumerateArray().Single().GetProperty("telemetry");

    [Fact]
    public async Task HeartbeatsLotsAndRegistrationAreKeptForTheOperator()
    {
        var device = Pair();
        using var api = new VenueDeviceApi(() => device.Credential, clock);
        var heartbeat = Heartbeat(api, device, new(VenueHeartbeatWire.HostVersion, 1, 1000, 400, 500, 0, 0, true, false,
            [new("disk", "pass")], "private", "1.0.0", SyncProfile: 4));
        Assert.True(await heartbeat.SendAsync(default));
        Assert.True(await heartbeat.SendAsync(default));

        // Lots are taken for a sale assigned to the venue, under its assignment revision.
        var saleId = Random.Shared.Next(1000, 1_000_000);
        var folder = Directory.CreateDirectory(Path.Combine(cloud.StateDirectory, "sales", saleId.ToString())).FullName;
        foreach (var lot in new[] { 101, 102 }) File.WriteAllBytes(Path.Combine(folder, $"{lot}-front.jpg"), [0xFF, 0xD8, 0xFF, 0xE0, (byte)lot]);
        var assigned = await (await Operator.PutAsJsonAsync($"/operator/sales/{saleId}", new { venueId = device.VenueId })).Content.ReadFromJsonAsync<JsonElement>();
        var scope = new SyncScope(device.VenueId, device.ServerId, saleId, device.CredentialRevision, assigned.GetProperty("assignmentRevision").GetGuid(), 4);
        ImmutableArray<VenueLotReport> reports = [new(101, new(10, 4, 5, 1), new(2, 2, 0, 0), new(1, 0, 1, 0)), new(102, new(3, 3, 0, 0), new(0, 0, 0, 0), new(0, 0, 0, 0))];
        var lots = new VenueLotTelemetrySender(api, new VenueHeartbeatSequence(directory, device.VenueId, device.ServerId, device.CredentialRevision, _ => { }, name: "lots.json"), clock, _ => false);
        Assert.Equal(VenueLotTelemetrySender.Spacing, await lots.StepAsync([scope], _ => reports, default));
        Assert.Empty(lots.Pending(saleId));

        var venue = new Venue();
        Assert.Equal(VenueRegistrationOutcome.Registered,
            await VenueDiscovery.RegisterOnceAsync(api, IPAddress.Parse("10.20.30.40"), VenueTlsListener.TablePort, venue, venue, default));

        var kept = await Kept(device);
        var beats = kept.GetProperty("heartbeats").EnumerateArray().ToArray();
        Assert.Equal(2, beats.Length);
        Assert.True(beats[1].GetProperty("sequence").GetInt64() > beats[0].GetProperty("sequence").GetInt64());
        Assert.Equal((1000, 400, "private"), (beats[1].GetProperty("body").GetProperty("capacityBytes").GetInt64(),
            beats[1].GetProperty("body").GetProperty("usedBytes").GetInt64(), beats[1].GetProperty("body").GetProperty("networkCategory").GetString()));
        var sale = kept.GetProperty("sales").GetProperty(saleId.ToString());
        Assert.Equal(scope.AssignmentRevision, sale.GetProperty("assignmentRevision").GetGuid());
        Assert.Equal([101, 102], sale.GetProperty("horses").EnumerateObject().Select(h => int.Parse(h.Name)));
        var xray = sale.GetProperty("horses").GetProperty("101").GetProperty("xray");
        Assert.Equal((10, 4, 5, 1), (xray.GetProperty("total").GetInt32(), xray.GetProperty("held").GetInt32(),
            xray.GetProperty("pending").GetInt32(), xray.GetProperty("failing").GetInt32()));
        var registration = kept.GetProperty("registration");
        Assert.Equal(("10.20.30.40", VenueTlsListener.TablePort), (registration.GetProperty("lanAddress").GetString(), registration.GetProperty("lanPort").GetInt32()));
        Assert.Equal(["stills", "sync-v3", "sync-v4"], registration.GetProperty("features").EnumerateArray().Select(f => f.GetString()));
        Assert.InRange(registration.GetProperty("expiresUtc").GetDateTime(), DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));
    }

    [Fact]
    public async Task AnOlderCloudRefusesUnknownFeaturesAndTheClientsStepDown()
    {
        var device = Pair();
        using var api = new VenueDeviceApi(() => device.Credential, clock);
        Assert.True((await Operator.PutAsJsonAsync("/operator/telemetry/features", new { features = new[] { "stills", "sync-v3" } })).IsSuccessStatusCode);
        try
        {
            // The heartbeat drops browser, then sync-v4 on each 400 venue_features_invalid; the refused attempts are not kept.
            var heartbeat = Heartbeat(api, device, new(VenueHeartbeatWire.HostVersion, 1, 1000, 400, 500, 0, 0, true, false, SyncProfile: 2, Browser: true));
            Assert.True(await heartbeat.SendAsync(default));
            // The registration steps down to tier 1, without browser and sync-v4.
            var fallbacks = 0;
            var lifetime = await api.RegisterAsync("192.168.1.20", 7443, new VenueRegistrationSignals(true, false, true), () => fallbacks++, default);
            Assert.InRange(lifetime, 1, 300_000);
            Assert.Equal(1, fallbacks);

            var kept = await Kept(device);
            var beat = Assert.Single(kept.GetProperty("heartbeats").EnumerateArray());
            Assert.Equal(["stills", "sync-v3"], beat.GetProperty("body").GetProperty("features").EnumerateArray().Select(f => f.GetString()));
            Assert.Equal(["stills", "sync-v3"], kept.GetProperty("registration").GetProperty("features").EnumerateArray().Select(f => f.GetString()));
        }
        finally
        {
            await Operator.PutAsJsonAsync("/operator/telemetry/features", new { features = TelemetryRoutes.AllFeatures });
        }
    }
}
