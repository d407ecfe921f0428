using System.Reflection;

namespace BelvoVio.Server.Installation;

/// <summary>
/// The deployment this build belongs to. The values are compiled in; ApiOrigin and UpdateFeed come
/// from the build's ApiOrigin and UpdateFeed properties (assembly metadata), so that a build can be
/// pointed at another cloud.
/// </summary>
public sealed record ChannelIdentity(
    string Name,
    string ApiOrigin,
    string Issuer,
    string VenueService,
    string UpdateFeed,
    string TlsKeyPrefix,
    string CertificateDnsSuffix)
{
    public static ChannelIdentity Compiled { get; } = new(
        Name: "production",
        ApiOrigin: Metadata("BelvoVio.ApiOrigin").TrimEnd('/'),
        Issuer: "urn:belvovio:deployment:production",
        VenueService: RoleInstallPolicy.VenueServiceName,
        UpdateFeed: Metadata("BelvoVio.UpdateFeed"),
        TlsKeyPrefix: "BelvoVio.VenueTls.",
        CertificateDnsSuffix: "venue.belvovio.example");

    private static string Metadata(string key) =>
        typeof(ChannelIdentity).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value
        ?? throw new InvalidOperationException(key + " is not compiled into this build.");
}
