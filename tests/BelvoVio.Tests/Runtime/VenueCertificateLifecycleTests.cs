/*
 * Tests VenueCertificateLifecycle in memory, with one Api object serving as both the certificate
 * API and the certificate store. The Api signs a submitted request with its own P-256 CA the next
 * time it is read. The lifecycle's first step therefore submits and gets PendingPoll, and its
 * second step finds the issued chain, installs it and saves the record. The test checks the poll
 * intervals, the single submit, and that the saved record names the lifecycle's DNS name.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelvoVio.Venue.Runtime;

namespace BelvoVio.Tests.Runtime;

public sealed class VenueCertificateLifecycleTests
{
    /// <summary>A certificate API whose CA signs the submitted request on the next read.</summary>
    sealed class Api : IVenueCertificateApi, IVenueCertificateStore
    {
        /// <summary>
        /// CA key made once per Api; Issue builds its self-signed CA certificate from it.
        /// </summary>
        readonly ECDsa caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string? csr, chain;
        public int Submits;
        public VenueCertificateRecord? Stored;

        public Task<VenueCertificateStatus> ReadAsync(CancellationToken cancellation)
        {
            // Issues once, on the first read after a submit, then keeps returning the same chain.
            if (csr is not null && chain is null) chain = Issue(csr);
            return Task.FromResult(chain is not null ? new VenueCertificateStatus(VenueCertificatePhase.Issued, chain)
                : new(csr is null ? VenueCertificatePhase.NoCertificate : VenueCertificatePhase.Pending));
        }

        public Task<VenueCertificateStatus> SubmitAsync(string csrPem, CancellationToken cancellation)
        {
            Submits++;
            // Holds the latest CSR for the next read to sign.
            csr = csrPem;
            return Task.FromResult(new VenueCertificateStatus(VenueCertificatePhase.Pending));
        }

        string Issue(string pem)
        {
            var root = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
            // Marks the root as a critical CA with no path-length limit.
            root.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // The CA is valid from a day ago for 400 days.
            using var ca = root.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(400));
            // UnsafeLoadCertificateExtensions keeps the extensions the CSR asks for, so they reach
            // the leaf along with the two added here.
            var request = CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            // The leaf is valid from a day ago for 90 days, is signed by the CA, and has serial 01
            // 02 03.
            using var leaf = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90), [1, 2, 3]);
            // Chain PEM with the leaf first, then the CA.
            return leaf.ExportCertificatePem() + "\n" + ca.ExportCertificatePem();
        }

        /// <summary>
        /// Returns the record last saved, or null before any Save.
        /// </summary>
        public VenueCertificateRecord Load() => Stored!;
        public void Save(VenueCertificateRecord record) => Stored = record;
    }

    [Fact]
    public async Task OrdersOnceThenInstallsTheIssuedChainAndWaitsForRenewal()
    {
        var api = new Api();
        // The identity check ignores its fourth argument and validates only the name, key and
        // chain.
        using var lifecycle = new VenueCertificateLifecycle(Guid.NewGuid(), Guid.NewGuid(),
            VenueTlsKey.FromPkcs8(VenueCertificateMaterial.NewKey()), api, api, () => DateTimeOffset.UtcNow,
            check: (name, key, chain, _) => VenueCertificateMaterial.ValidateIdentity(name, key, chain));

        // Step one submits: the attempt is recorded, but nothing is installed yet.
        Assert.Equal(VenueCertificateLifecycle.PendingPoll, await lifecycle.StepAsync(default));
        Assert.Equal("submitted", Assert.Single(lifecycle.Attempts).Outcome);
        Assert.Null(lifecycle.Current);

        // Step two reads the signed chain and installs it.
        Assert.Equal(VenueCertificateLifecycle.IssuedPoll, await lifecycle.StepAsync(default));
        Assert.Equal(VenueCertificatePhase.Issued, lifecycle.Phase);
        Assert.NotNull(lifecycle.Current);
        // The installed record was saved under the lifecycle's DNS name.
        Assert.Equal(lifecycle.DnsName, api.Stored!.DnsName);
        Assert.Equal(1, api.Submits);
    }
}
