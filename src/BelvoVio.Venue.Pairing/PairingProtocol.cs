/*
 * Records for the pairing exchange: a check request and its venue details, a confirm request that
 * carries the pairing id with the code and reservation key, and the confirmation exposed outside
 * the assembly.
 */
namespace BelvoVio.Venue.Pairing;

internal sealed record PairingCheckRequest(string Code, Guid InstallationId, string ReservationKey)
{
   /// <summary>
   /// Replaces the record's generated ToString, which would print every property, so the code and
   /// reservation key stay out of any formatted output.
   /// </summary>
   public override string ToString() => "[pairing check redacted]";
}

internal sealed record PairingChecked(Guid PairingId, string Issuer, Guid VenueId, string VenueName,
  string CompanyName, string? ServerName, DateTime InvitationExpiresUtc, DateTime ReservationExpiresUtc);

internal sealed record PairingConfirmRequest(Guid PairingId, string Code, string ReservationKey, string? ServerName)
{
   public override string ToString() => "[pairing confirm redacted]";
}

public sealed record PairingConfirmation(Guid PairingId, Guid VenueId, string VenueName, string CompanyName,
  string? ServerName, DateTime ReservationExpiresUtc);
