namespace BelvoVio.Venue.Runtime;

/// <summary>
/// Who the sealed venue secrets belong to: the service and installation (pairing options) and the
/// issuer, venue and server of the enrollment. Every field goes into the sealing purpose.
/// </summary>
internal sealed record VenueSecretBinding(string ServiceName, string ServiceSid, Guid InstallationId,
    string Issuer, Guid VenueId, Guid ServerId)
{
    /// <summary>
    /// Every field set, and no text holding the purpose's '/' separator, so that no two bindings give
    /// the same purpose.
    /// </summary>
    internal bool Valid => InstallationId != Guid.Empty && VenueId != Guid.Empty && ServerId != Guid.Empty
        && new[] { ServiceName, ServiceSid, Issuer }.All(text => !string.IsNullOrEmpty(text) && !text.Contains('/'));
}
