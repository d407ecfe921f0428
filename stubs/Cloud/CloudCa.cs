// Part of the cloud stand-in (see Program.cs): its own certificate authority.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelvoVio.Cloud;

/// <summary>
/// The stand-in's own certificate authority: a P-256 root created once in the state folder
/// (ca.pfx, ca.crt), which issues the stand-in's TLS certificate and signs certificate requests.
/// </summary>
internal sealed class CloudCa
{
    private readonly X509Certificate2 root;

    private CloudCa(X509Certificate2 root, string certificatePath)
    {
        this.root = root;
        CertificatePath = certificatePath;
    }

    internal string CertificatePath { get; }

    internal X509Certificate2 Root => root;

    internal static CloudCa Open(string stateDirectory)
    {
        Directory.CreateDirectory(stateDirectory);
        var pfx = Path.Combine(stateDirectory, "ca.pfx");
        var pem = Path.Combine(stateDirectory, "ca.crt");
        if (!File.Exists(pfx))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=BelvoVio Cloud Stand-in CA", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(pfx + ".tmp", created.Export(X509ContentType.Pkcs12));
            File.Move(pfx + ".tmp", pfx, overwrite: true);
        }
        var root = X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.Exportable);
        File.WriteAllText(pem, root.ExportCertificatePem() + "\n");
        return new CloudCa(root, pem);
    }

    /// <summary>
    /// A TLS server certificate for this machine's loopback names, with its private key.
    /// </summary>
    internal X509Certificate2 IssueServer()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var issued = Sign(request, TimeSpan.FromDays(30));
        using var withKey = issued.CopyWithPrivateKey(key);
        // Kestrel on Linux needs the key in an exportable, loadable form.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
    }

    internal X509Certificate2 Sign(CertificateRequest request, TimeSpan lifetime)
    {
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var now = DateTimeOffset.UtcNow;
        return request.Create(root, now.AddMinutes(-5), now + lifetime, serial);
    }
}
