using System.Text.Json;

namespace BelvoVio.Venue.Runtime;

/// <summary>
/// The certificate routes of the device API: the chain the cloud holds for this server, and an order that
/// carries the CSR. Both answer {"state":"none"|"issued","chainPem"}; a refused order or credential comes
/// back as its phase, with the Retry-After the cloud gave.
/// </summary>
internal sealed class VenueCertificateApi(VenueDeviceApi api) : IVenueCertificateApi
{
    internal const string CurrentPath = "/api/venue-certificates/current";
    internal const string OrderPath = "/api/venue-certificates/order";
    static readonly HashSet<int> Ok = new() { 200 };

    public Task<VenueCertificateStatus> ReadAsync(CancellationToken cancellation) =>
        ExchangeAsync(HttpMethod.Get, CurrentPath, null, cancellation);

    public Task<VenueCertificateStatus> SubmitAsync(string csrPem, CancellationToken cancellation) =>
        ExchangeAsync(HttpMethod.Post, OrderPath, JsonSerializer.SerializeToUtf8Bytes(new { csr = csrPem }), cancellation);

    async Task<VenueCertificateStatus> ExchangeAsync(HttpMethod method, string path, byte[]? payload,
        CancellationToken cancellation)
    {
        VenueDeviceApi.Reply reply;
        try { reply = await api.ExchangeAsync(method, path, payload, Ok, cancellation); }
        catch (VenueApiStatus e)
        {
            return new(e.Status switch
            {
                401 or 403 => VenueCertificatePhase.CredentialRejected,
                422 when e.Error == "certificate_name_refused" => VenueCertificatePhase.NameRefused,
                429 => VenueCertificatePhase.CooldownRefused,
                _ => VenueCertificatePhase.Unavailable,
            }, RetryAfter: e.RetryAfter);
        }
        using var document = JsonDocument.Parse(reply.Body, new JsonDocumentOptions { MaxDepth = 2 });
        var root = document.RootElement;
        VenueWire.NoDuplicates(root);
        VenueWire.Fields(root, names: ["state", "chainPem"]);
        var state = root.GetProperty("state");
        var chain = root.GetProperty("chainPem");
        // The chain comes with "issued" and only then.
        return (state.ValueKind == JsonValueKind.String ? state.GetString() : null, chain.ValueKind) switch
        {
            ("none", JsonValueKind.Null) => new(VenueCertificatePhase.NoCertificate),
            ("issued", JsonValueKind.String) => new(VenueCertificatePhase.Issued, chain.GetString()),
            _ => throw new VenueRuntimeRefusal(),
        };
    }
}
