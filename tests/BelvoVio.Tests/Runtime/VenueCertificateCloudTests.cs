/*
 * Runs VenueCertificateLifecycle against the shared cloud fixture, with a VenueDeviceApi and a
 * certificate store in a temporary directory. The first test orders a certificate for a device
 * paired there. It checks the leaf's DNS name and issuer against the cloud CA in the fixture's
 * state directory. It then builds a second lifecycle over the same store and key, which loads the
 * chain and steps without ordering again. The second test shows that a credential the cloud does
 * not know and an order for another server's name each end in their own phase and poll interval.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelvoVio.Cloud;
using BelvoVio.Venue.Runtime;

namespace BelvoVio.Tests.Runtime;

[Collection("cloud")]
public sealed class VenueCertificateCloudTests(CloudFixture cloud) : IDisposable
{
    /// <summary>
    /// Store directory shared by both lifecycles in the first test.
    /// </summary>
    readonly string directory = Directory.CreateTempSubdirectory("belvovio-cert-").FullName;
    readonly Guid installation = Guid.NewGuid();

    /// <summary>
    /// Each lifecycle here has a fixed installation id for the test instance and checks chains
    /// against the trust store without revocation.
    /// </summary>
    VenueCertificateLifecycle Lifecycle(Guid serverId, byte[] key, VenueDeviceApi api) =>
        new(installation, serverId, VenueTlsKey.FromPkcs8(key), new VenueCertificateApi(api), new VenueCertificateStore(directory),
            () => DateTimeOffset.UtcNow, check: VenueCertificateLifecycle.TrustStoreWithoutRevocation);

    [Fact]
    public async Task OrdersAChainFromTheCloudCaAndANewLifecycleReloadsItWithoutASecondOrder()
    {
        var device = cloud.Paired();
        var key = VenueCertificateMaterial.NewKey();
        using var api = new VenueDeviceApi(() => device.Credential, new VenueCloudClock());
        using (var lifecycle = Lifecycle(device.ServerId, key, api))
        {
            // A single step both submits and installs: the cloud has the chain issued before the
            // step returns.
            Assert.Equal(VenueCertificateLifecycle.IssuedPoll, await lifecycle.StepAsync(default));
            Assert.Equal(VenueCertificatePhase.Issued, lifecycle.Phase);
            var leaf = lifecycle.Current!.TargetCertificate;
            using var root = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(cloud.StateDirectory, "ca.crt"));
            // The leaf names the server id as 32 hex digits under venue.belvovio.example and is
            // issued by the cloud CA.
            Assert.Equal(($"{device.ServerId:N}.venue.belvovio.example", root.Subject), (leaf.GetNameInfo(X509NameType.DnsName, false), leaf.Issuer));
        }

        // Same store directory and key, so the chain is loaded at construction, before any step.
        using var again = Lifecycle(device.ServerId, key, api);
        Assert.NotNull(again.Current);
        Assert.Equal(VenueCertificateLifecycle.IssuedPoll, await again.StepAsync(default));
        // A single attempt, marked submitted, shows no second order was placed.
        Assert.Equal("submitted", Assert.Single(again.Attempts).Outcome);
    }

    [Fact]
    public async Task ARejectedCredentialAndARefusedNameBecomeTheirPhases()
    {
        // A credential the cloud does not know (401) orders nothing and waits for a new one.
        var unknown = $"tvv_{Guid.NewGuid():N}." + PairingRoutes.Base64Url(RandomNumberGenerator.GetBytes(32));
        using var rejected = new VenueDeviceApi(() => unknown, new VenueCloudClock());
        using (var lifecycle = Lifecycle(Guid.NewGuid(), VenueCertificateMaterial.NewKey(), rejected))
        {
            Assert.Equal(VenueCertificateLifecycle.CredentialPoll, await lifecycle.StepAsync(default));
            Assert.Equal(VenueCertificatePhase.CredentialRejected, lifecycle.Phase);
            Assert.Empty(lifecycle.Attempts);
        }

        // An order for another server's name is refused (422) and resolved so, freeing its slot.
        var device = cloud.Paired();
        using var api = new VenueDeviceApi(() => device.Credential, new VenueCloudClock());
        // A random server id rather than the device's, so the name ordered belongs to another
        // server.
        using var refused = Lifecycle(Guid.NewGuid(), VenueCertificateMaterial.NewKey(), api);
        Assert.Equal(VenueCertificateLifecycle.MinimumWait, await refused.StepAsync(default));
        Assert.Equal(VenueCertificatePhase.NameRefused, refused.Phase);
        Assert.Equal("refused", Assert.Single(refused.Attempts).Outcome);
    }

    public void Dispose() => Directory.Delete(directory, true);
}
