namespace BelvoVio.Venue.Pairing;

/// A point-in-time view of one installation-local enrollment.
public sealed record LocalEnrollmentStatus(string Phase, PairingResult Result,
    PairingConfirmation? Confirmation = null,
    DateTime? RetryAfterUtc = null);
