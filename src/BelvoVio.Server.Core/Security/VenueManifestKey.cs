namespace BelvoVio.Server.Core.Security;

/// <summary>
/// One compiled public verification key for a signed release manifest.
/// Channel separates dev keys from prod keys.
/// </summary>
public sealed record VenueManifestKey(string Kid, byte[] SubjectPublicKeyInfo, string Channel);

/// <summary>A release manifest that has passed every verification gate.</summary>
public sealed class VerifiedVenueRelease
{
    public Version Version { get; }
    public string Sha256 { get; }
    public Version MinimumBrokerVersion { get; }
    public string Channel { get; }
    public string Kid { get; }

    internal VerifiedVenueRelease(
        Version version, string sha256, Version minimum, string channel, string kid)
    {
        Version = version;
        Sha256 = sha256;
        MinimumBrokerVersion = minimum;
        Channel = channel;
        Kid = kid;
    }
}
