/*
 * Declares the pairing outcome and the seams pairing code works through: the session a request
 * came on, the cloud's check and confirm calls, the enrollment store and its status, and the
 * protector for stored enrollment.
 */
namespace BelvoVio.Venue.Pairing;

public enum PairingOutcome
{
    NotAttempted,
    Enrolled,
    Unconfirmed,
    Refused
}

/// The local session a pairing request arrived on; null when it is no longer bound to it.
public interface IPairingSession
{
    PairingPeer? ReadCurrent();
}

internal interface IPairingCloud
{
    Task<PairingChecked> Check(PairingCheckRequest request, CancellationToken cancellation);
    Task<byte[]> Confirm(PairingConfirmRequest request, CancellationToken cancellation);
}

internal interface IEnrollmentStore : IDisposable
{
    EnrollmentRecord? Read();
    bool Begin(Guid pairingId);
    bool ReleaseUnissued(Guid pairingId);
    bool Commit(EnrollmentRecord record);
}

internal interface IEnrollmentReadiness
{
    bool AwaitingInvitation { get; }
}

internal interface IEnrollmentWrites
{
    long Writes { get; }
}

internal interface IEnrollmentProtector
{
    /// <summary>
    /// Unprotect must be given the same purpose; WindowsEnrollmentStore passes it to DPAPI as
    /// entropy.
    /// </summary>
    byte[] Protect(byte[] plaintext, byte[] purpose);
    byte[] Unprotect(byte[] ciphertext, byte[] purpose);
}
