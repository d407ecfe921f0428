using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BelvoVio.Server.Installation;

public enum InstallRole
{
    VenueServer,
    GatewayServer
}

public sealed record InstalledService(string Name, string Sid);

/// <summary>
/// The installed services' names and their service SIDs (S-1-5-80-…), derived from the name the
/// way Windows derives a service SID: SHA-1 of the upper-cased name in UTF-16LE, read as five
/// little-endian 32-bit parts.
/// </summary>
public static class RoleInstallPolicy
{
    public const string VenueServiceName = "BelvoVioVenue";
    public const string GatewayServiceName = "BelvoVioGateway";
    public const string UpdaterServiceName = "BelvoVioUpdater";

    public static string UpdaterSid { get; } = ServiceSid(UpdaterServiceName);

    public static InstalledService Service(InstallRole role) => role switch
    {
        InstallRole.VenueServer => new(VenueServiceName, ServiceSid(VenueServiceName)),
        InstallRole.GatewayServer => new(GatewayServiceName, ServiceSid(GatewayServiceName)),
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };

    public static class Channel
    {
        public const string LocalNamePrefix = "BelvoVio.";
    }

    public static string ServiceSid(string serviceName)
    {
        var hash = SHA1.HashData(Encoding.Unicode.GetBytes(serviceName.ToUpperInvariant()));
        var parts = Enumerable.Range(0, 5).Select(i => BinaryPrimitives.ReadUInt32LittleEndian(hash.AsSpan(i * 4)));
        return "S-1-5-80-" + string.Join('-', parts);
    }
}
