using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BelvoVio.Cloud;
using BelvoVio.Server.Installation;
using BelvoVio.Venue.Runtime;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Tests.Cloud;

[Collection("cloud")]
public sealed class VenueAuthorityRoutesTests(CloudFixture cloud)
{
    sealed class Credential(string value) : ISyncDeviceCredential
    {
        public string ReadCurrent(SyncScope scope) => value;
    }

    [Fact]
    public async Task GrantsVerifyWithTheJwksTheFeedFoldsAndRevokesAndAnOrderedCertificateChainsToTheCa()
    {
        var device = new Device { ServerId = Guid.NewGuid(), VenueId = Guid.NewGuid(), PairingId = Guid.NewGuid(), ServerName = "venue-pc", CredentialRevision = Guid.NewGuid() };
        device.Credential = $"tvv_{device.ServerId:N}." + PairingRoutes.Base64Url(RandomNumberGenerator.GetBytes(32));
        cloud.State.Change(data => { data.Devices.Add(device); return 0; });
        var origin = new Uri(ChannelIdentity.Compiled.ApiOrigin + "/");
        using var operatorApi = new HttpClient { BaseAddress = origin };
        var clock = new VenueCloudClock();
        using var api = new VenueDeviceApi(() => device.Credential, clock);

        // A grant from the operator route verifies with the key the jwks publishes.
        var keys = await api.KeysAsync(default);
        var issued = await (await operatorApi.PostAsJsonAsync("/operator/grants",
            new { venueId = device.VenueId, saleId = 5, memberId = 7, audiences = new[] { "vet" } })).Content.ReadFromJsonAsync<JsonElement>();
        var grant = VenueGrantVerifier.Parse(issued.GetProperty("grant").GetString())!;
        Assert.True(VenueGrantVerifier.Verify(grant, keys[grant.Kid]));
        Assert.Equal(("urn:belvovio:venue-grant:production", device.VenueId, 7, 5), (grant.Issuer, grant.VenueId, grant.MemberId, grant.Sales.Single().SaleId));

        // The snapshot folds to Complete; a session revoked after it shows in the next change page.
        var server = new ServingServerBinding(device.VenueId, device.ServerId, device.CredentialRevision.ToString("D"));
        var retained = new ServingAuthoritySnapshot(server, ServingSyncMode.Serving, 0, 0, ImmutableDictionary<int, long>.Empty,
            ImmutableDictionary<int, long>.Empty, [], [], ImmutableDictionary<string, ServingPublicKey>.Empty,
            ImmutableDictionary<ServingIdentity, ServingManifestEntry>.Empty);
        using var transport = new HttpSyncTransport(origin, [origin], new Credential(device.Credential), TimeProvider.System);
        var reader = new AuthorityFeedReader(transport, new SyncScope(device.VenueId, device.ServerId, 5, device.CredentialRevision, Guid.NewGuid()),
            ChannelIdentity.Compiled.Name, () => retained, clock);
        var first = Assert.IsType<AuthorityChangesResult.Complete>(await reader.ReadCompleteAsync(new(1, server, true, null), default));
        Assert.Equal(1, first.Snapshot.SaleEpochs[5]);
        Assert.DoesNotContain(grant.Session, first.Snapshot.RevokedSessions);
        (await operatorApi.PostAsJsonAsync("/operator/authority/revoke-session", new { sid = grant.Session })).EnsureSuccessStatusCode();
        retained = first.Snapshot;
        var next = Assert.IsType<AuthorityChangesResult.Complete>(await reader.ReadCompleteAsync(new(2, server, true, first.Checkpoint), default));
        Assert.Contains(grant.Session, next.Snapshot.RevokedSessions);

        // A CSR for the server's name comes back as a chain its own checks accept, trusting the stand-in's CA.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var name = VenueCertificateMaterial.ExpectedName(device.ServerId);
        var order = await api.ExchangeAsync(HttpMethod.Post, "/api/venue-certificates/order",
            JsonSerializer.SerializeToUtf8Bytes(new { csr = VenueCertificateMaterial.Csr(name, key) }), new HashSet<int> { 200 }, default);
        var chain = VenueCertificateMaterial.ParseChain(JsonDocument.Parse(order.Body).RootElement.GetProperty("chainPem").GetString()!);
        using var root = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(cloud.StateDirectory, "ca.crt"));
        VenueCertificateMaterial.ValidateIdentity(name, key, chain);
        using var check = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck } };
        check.ChainPolicy.CustomTrustStore.Add(root);
        check.ChainPolicy.ExtraStore.AddRange(chain);
        Assert.True(check.Build(chain[0]));
        var current = await api.ExchangeAsync(HttpMethod.Get, "/api/venue-certificates/current", null, new HashSet<int> { 200 }, default);
        Assert.Equal("issued", JsonDocument.Parse(current.Body).RootElement.GetProperty("state").GetString());
    }
}
