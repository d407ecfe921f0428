/*
 * Carries the pairing input and the enrolled credential, and keeps both out of ToString output.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Installation;

namespace BelvoVio.Venue.Pairing;

internal sealed record PairingInput(Guid PairingId, string Code)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print Code.
    /// </summary>
    public override string ToString() => "[pairing input redacted]";
}

internal sealed class EnrollmentRecord(Guid pairingId, string issuer, Guid venueId, Guid serverId, Guid revision, Guid epoch, byte[] credential) : IDisposable
{
    internal Guid PairingId { get; } = pairingId;
    internal string Issuer { get; } = issuer;
    internal Guid VenueId { get; } = venueId;
    internal Guid ServerId { get; } = serverId;
    internal Guid Revision { get; } = revision;
    internal Guid Epoch { get; } = epoch;
    internal byte[] Credential { get; } = credential;
    internal PairingResult Receipt => new(PairingOutcome.Enrolled, PairingId, VenueId, ServerId, Revision, Epoch);
    public override string ToString() => "[enrollment redacted]";
    /// <summary>
    /// Zeroes the very array given to the constructor, so the caller's reference is wiped too.
    /// Receipt carries no credential.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(Credential);
}
