/*
 * Creates, imports and checks the P-256 key and certificate material for a channel name made of a
 * server id and the installation's DNS suffix. A caller makes or imports a PKCS#8 key, sends a CSR
 * for that name, then parses the returned PEM chain and validates it against the name and key.
 * Failures throw from a caller-supplied factory, by default VenueRuntimeRefusal.Create.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace BelvoVio.Venue.Runtime;

internal static class VenueCertificateMaterial
{
    private const string P256 = "1.2.840.10045.3.1.7";
    private const string ServerAuth = "1.3.6.1.5.5.7.3.1";
    /// <summary>
    /// Matches one lowercase label of 1 to 63 characters, with hyphens only inside, then a dot and
    /// the exact suffix; \A and \z allow no trailing newline.
    /// </summary>
    private static readonly Regex ChannelName = new(
        @"\A[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\." + Regex.Escape(Suffix) + @"\z",
        RegexOptions.CultureInvariant);

    internal static string Suffix =>
        BelvoVio.Server.Installation.ChannelIdentity.Compiled.CertificateDnsSuffix;

    internal static bool IsChannelName(string? value) =>
        value is not null && ChannelName.IsMatch(value);

    /// <summary>
    /// The "N" format gives 32 lowercase hex digits, so the result fits the single-label pattern
    /// above.
    /// </summary>
    internal static string ExpectedName(Guid serverId) =>
        serverId.ToString("N") + "." + Suffix;

    internal static ECDsa ImportKey(
        ReadOnlySpan<byte> pkcs8,
        Func<Exception>? refusal = null)
    {
        var refuse = refusal ?? VenueRuntimeRefusal.Create;
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(pkcs8, out var read);
            // Leftover bytes after the key, or any curve but P-256, are refused; the catch
            // disposes the key for these refusals too.
            if (read != pkcs8.Length || key.ExportParameters(false).Curve.Oid.Value != P256)
                throw refuse();
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    internal static byte[] NewKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return key.ExportPkcs8PrivateKey();
    }

    /// <summary>
    /// The CN and the only SAN dNSName carry the same name, as ValidateIdentity later requires of
    /// the issued leaf.
    /// </summary>
    internal static string Csr(string dnsName, ECDsa key)
    {
        var request = new CertificateRequest("CN=" + dnsName, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(dnsName);
        request.CertificateExtensions.Add(names.Build(false));
        return request.CreateSigningRequestPem();
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the SubjectPublicKeyInfo DER, 64 characters long.
    /// </summary>
    internal static string Spki(ECDsa key) =>
        Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));

    internal static X509Certificate2Collection ParseChain(
        string pem,
        Func<Exception>? refusal = null)
    {
        var refuse = refusal ?? VenueRuntimeRefusal.Create;
        // Empty or over-64 KiB text, or text naming a private key block, is refused before
        // parsing.
        if (pem.Length is < 1 or > 65536 ||
            pem.Contains("PRIVATE KEY", StringComparison.Ordinal))
            throw refuse();
        var certificates = new X509Certificate2Collection();
        try { certificates.ImportFromPem(pem.AsSpan()); }
        catch
        {
            foreach (var disposable in certificates) disposable.Dispose();
            throw refuse();
        }
        // A chain holds 1 to 8 certificates, which are disposed on refusal; on success the caller
        // owns them.
        if (certificates.Count is < 1 or > 8)
        {
            foreach (var disposable in certificates) disposable.Dispose();
            throw refuse();
        }
        return certificates;
    }

    internal static void ValidateIdentity(
        string dnsName,
        ECDsa key,
        X509Certificate2Collection certificates,
        Func<Exception>? refusal = null)
    {
        var refuse = refusal ?? VenueRuntimeRefusal.Create;
        var leaf = certificates[0];
        var name = leaf.Extensions
            .Where(static e => e.Oid?.Value == "2.5.29.17")
            .ToArray();
        // The first certificate is the leaf and must have exactly one subject alternative name
        // extension.
        if (name.Length != 1)
            throw refuse();
        var outer = new System.Formats.Asn1.AsnReader(
            name[0].RawData, System.Formats.Asn1.AsnEncodingRules.DER);
        var sequence = outer.ReadSequence();
        var text = sequence.ReadCharacterString(
            System.Formats.Asn1.UniversalTagNumber.IA5String,
            new System.Formats.Asn1.Asn1Tag(
                System.Formats.Asn1.TagClass.ContextSpecific, 2));
        // That extension must be one IA5String dNSName equal to dnsName with nothing after it; the
        // reader throws on another tag. A leaf carrying a private key is refused.
        if (outer.HasData || sequence.HasData || text != dnsName ||
            leaf.HasPrivateKey)
            throw refuse();
        using var publicKey = leaf.GetECDsaPublicKey();
        if (publicKey is null ||
            !publicKey.ExportSubjectPublicKeyInfo()
                .AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo()))
            throw refuse();
        // The leaf must not be a CA, must list server authentication in an EKU extension, and must
        // have key usage with digital signature but not certificate signing; an absent extension
        // fails.
        if (leaf.Extensions.OfType<X509BasicConstraintsExtension>()
                .Any(static e => e.CertificateAuthority) ||
            !leaf.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                .Any(e => e.EnhancedKeyUsages.Cast<Oid>()
                    .Any(o => o.Value == ServerAuth)) ||
            !leaf.Extensions.OfType<X509KeyUsageExtension>().Any(static e =>
                e.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature) &&
                !e.KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign)))
            throw refuse();
    }

    /// <summary>
    /// Compares only the public keys, without the name or usage checks.
    /// </summary>
    internal static bool SameKey(X509Certificate2 leaf, ECDsa key)
    {
        using var publicKey = leaf.GetECDsaPublicKey();
        return publicKey is not null &&
               publicKey.ExportSubjectPublicKeyInfo()
                   .AsSpan().SequenceEqual(key.ExportSubjectPublicKeyInfo());
    }

    internal static void Validate(
        string dnsName,
        ECDsa key,
        X509Certificate2Collection certificates,
        Func<Exception>? refusal = null,
        X509RevocationMode revocation = X509RevocationMode.Online)
    {
        var refuse = refusal ?? VenueRuntimeRefusal.Create;
        // Identity is checked first, so a wrong name or key is refused before any revocation
        // lookup.
        ValidateIdentity(dnsName, key, certificates, refuse);
        var leaf = certificates[0];
        using var chain = new X509Chain();
        // The parsed certificates serve only as path intermediates; Build still needs a root that
        // the platform store accepts.
        chain.ChainPolicy.ExtraStore.AddRange(certificates);
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid(ServerAuth));
        chain.ChainPolicy.RevocationMode = revocation;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
        if (!chain.Build(leaf)) throw refuse();
    }
}
