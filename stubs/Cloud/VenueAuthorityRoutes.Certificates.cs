// Part of the cloud stand-in (see Program.cs): the venue certificate routes.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace BelvoVio.Cloud;

/// <summary>
/// The venue server's TLS certificate: the server orders one with a P-256 CSR for its channel name
/// `&lt;serverId:N&gt;.venue.belvovio.example`, and the stand-in's CA signs it at once into a 90-day
/// leaf for exactly that name (serverAuth, digitalSignature, not a CA); the chain is the leaf and the CA.
/// </summary>
internal static partial class VenueAuthorityRoutes
{
    internal const string CertificateDnsSuffix = "venue.belvovio.example";
    private static readonly TimeSpan CertificateLifetime = TimeSpan.FromDays(90);

    private static void MapCertificates(WebApplication app, CloudState state, CloudCa ca, StateFile<AuthorityData> authority)
    {
        app.MapGet("/api/venue-certificates/current", (HttpRequest http) =>
        {
            if (DeviceAuth.Find(state, http) is not { } device) return Results.Unauthorized();
            var chain = authority.Read(data => data.Certificates.FirstOrDefault(c => c.ServerId == device.ServerId && c.NotAfterUtc > DateTime.UtcNow)?.ChainPem);
            return Results.Json(new { state = chain is null ? "none" : "issued", chainPem = chain });
        });

        app.MapPost("/api/venue-certificates/order", async (HttpRequest http) =>
        {
            if (DeviceAuth.Find(state, http) is not { } device) return Results.Unauthorized();
            CertificateOrder? order;
            try { order = await http.ReadFromJsonAsync<CertificateOrder>(); }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { order = null; }
            CertificateRequest request;
            try
            {
                request = CertificateRequest.LoadSigningRequestPem(order?.Csr ?? "", HashAlgorithmName.SHA256,
                    CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
                using var key = request.PublicKey.GetECDsaPublicKey();
                if (key?.KeySize != 256) throw new CryptographicException();
            }
            catch (Exception e) when (e is CryptographicException or ArgumentException)
            {
                return Results.Json(new { error = "certificate_request_invalid" }, statusCode: StatusCodes.Status400BadRequest);
            }
            // The request must ask for this server's channel name and no other.
            var name = device.ServerId.ToString("N") + "." + CertificateDnsSuffix;
            if (request.SubjectName.Name != "CN=" + name || request.CertificateExtensions.Where(e => e.Oid?.Value == "2.5.29.17")
                    .SelectMany(e => new X509SubjectAlternativeNameExtension(e.RawData).EnumerateDnsNames()).Any(n => n != name))
                return Results.Json(new { error = "certificate_name_refused" }, statusCode: StatusCodes.Status422UnprocessableEntity);

            var leafRequest = new CertificateRequest(new X500DistinguishedName("CN=" + name), request.PublicKey, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(name);
            leafRequest.CertificateExtensions.Add(names.Build());
            leafRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            leafRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            leafRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            leafRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(leafRequest.PublicKey, false));
            using var leaf = ca.Sign(leafRequest, CertificateLifetime);
            var chainPem = leaf.ExportCertificatePem() + "\n" + ca.Root.ExportCertificatePem() + "\n";
            authority.Change(data =>
            {
                data.Certificates.RemoveAll(c => c.ServerId == device.ServerId);
                data.Certificates.Add(new IssuedCertificate { ServerId = device.ServerId, ChainPem = chainPem, NotAfterUtc = leaf.NotAfter.ToUniversalTime() });
                return 0;
            });
            return Results.Json(new { state = "issued", chainPem });
        });
    }

    internal sealed record CertificateOrder(string? Csr);
}
