/*
 * Keeps one pairing enrollment on disk as three files in the data directory. Begin writes the
 * attempt.pending marker holding the pairing id. Commit encrypts the record to enrollment.next and
 * renames it to enrollment.protected. Read decrypts that record and takes the pairing id from the
 * marker, and ReleaseUnissued can undo only the marker stage. The exclusive owner.lock handle
 * opened by the constructor makes any other open of that file fail while this instance lives.
 * Every state change runs under one lock, and a caught failure sets a faulted flag after which
 * writes return false and Read throws.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelvoVio.Venue.Pairing;

internal class DurableEnrollmentStore : IEnrollmentStore, IDisposable,
    IEnrollmentReadiness, IEnrollmentWrites
{
    private readonly PairingOptions options;
    private readonly IEnrollmentProtector protector;
    /// <summary>
    /// Called with each directory or file path before it is touched, and in places after. A throw
    /// from it inside the try blocks of Begin, ReleaseUnissued and Commit faults the store.
    /// </summary>
    private readonly Action<string> check;
    /// <summary>
    /// Supplies the venue the record is bound to. Commit and Read call it before taking the gate,
    /// so it never runs while the lock is held. A null answer makes Commit return false and Read
    /// throw.
    /// </summary>
    private readonly Func<Guid?> committedVenue;
    private readonly FileStream owner;
    private readonly object gate = new();
    /// <summary>
    /// Set by caught failures and by Dispose. Nothing in this class clears it, so once an instance
    /// has faulted it keeps refusing.
    /// </summary>
    private bool faulted;
    /// <summary>
    /// Pairing id of the attempt this instance began. It starts null in a new instance even if a
    /// marker remains on disk, so only Begin sets it, and ReleaseUnissued and Commit require it to
    /// match.
    /// </summary>
    private Guid? attempt;
    private long writes;

    // Exact write-callback count for the interrupted-sequence tests. It counts
    // attempted and successful callbacks alike, so a failed persistence cannot
    // leave a store that was never called looking untouched.
    public long Writes => Interlocked.Read(ref writes);

    private void Wrote() => Interlocked.Increment(ref writes);

    private string PathFor(string name) => Path.Combine(options.DataDirectory, name);

    internal DurableEnrollmentStore(PairingOptions options, IEnrollmentProtector protector,
        Action<string> check, Func<Guid?> committedVenue)
    {
        this.options = options;
        this.protector = protector;
        this.check = check;
        this.committedVenue = committedVenue ?? throw new PairingRefusal();
        if (!options.Valid)
        {
            throw new PairingRefusal();
        }
        check(options.DataDirectory);
        check(PathFor("owner.lock"));
        // FileShare.None holds the lock file exclusively for this instance's lifetime. If another
        // handle has it open, this constructor throws and no store is built.
        owner = new FileStream(PathFor("owner.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        try
        {
            // If the check after opening throws, the handle is disposed before rethrowing, so a
            // failed constructor does not keep the lock file held.
            check(PathFor("owner.lock"));
        }
        catch
        {
            owner.Dispose();
            throw;
        }
    }

    public bool AwaitingInvitation
    {
        get
        {
            lock (gate)
            {
                if (faulted || attempt is not null)
                {
                    return false;
                }
                // Any of the three files means an attempt or an enrollment already exists from
                // this or an earlier run, so no fresh invitation is expected.
                foreach (var name in new[] { "attempt.pending", "enrollment.protected",
                    "enrollment.next" })
                {
                    var item = PathFor(name);
                    check(item);
                    if (File.Exists(item))
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    public bool Begin(Guid pairingId)
    {
        lock (gate)
        {
            Wrote();
            if (faulted || pairingId == Guid.Empty || attempt is not null)
            {
                return false;
            }
            var marker = PathFor("attempt.pending");
            check(marker);
            check(PathFor("enrollment.protected"));
            check(PathFor("enrollment.next"));
            if (File.Exists(marker) || File.Exists(PathFor("enrollment.protected"))
                || File.Exists(PathFor("enrollment.next")))
            {
                return false;
            }
            try
            {
                // CreateNew fails if the marker appeared after the existence checks. Flush(true)
                // pushes the bytes to disk before attempt is set, so a crash afterwards leaves a
                // marker that blocks a new Begin.
                using (var file = new FileStream(marker, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    // The "D" form is 36 ASCII characters, the exact length ReadMarker later
                    // demands.
                    file.Write(Encoding.ASCII.GetBytes(pairingId.ToString("D")));
                    file.Flush(true);
                }
                check(marker);
                attempt = pairingId;
                return true;
            }
            catch
            {
                // Unlike the other writes, a failure here throws a PairingRefusal instead of
                // returning false, after faulting the store.
                faulted = true;
                throw new PairingRefusal();
            }
        }
    }

    public bool ReleaseUnissued(Guid pairingId)
    {
        lock (gate)
        {
            Wrote();
            if (faulted || attempt != pairingId)
            {
                return false;
            }
            try
            {
                var marker = PathFor("attempt.pending");
                check(marker);
                check(PathFor("enrollment.protected"));
                check(PathFor("enrollment.next"));
                // The marker alone may be released; record or sidecar means an
                // invitation was issued (or might have been), stays consumed.
                if (File.Exists(PathFor("enrollment.protected"))
                    || File.Exists(PathFor("enrollment.next"))
                    || ReadMarker(marker) != pairingId)
                {
                    return false;
                }
                // The existence check after Delete treats a delete that leaves the file in place
                // as a failure, which faults the store.
                File.Delete(marker);
                if (File.Exists(marker))
                {
                    throw new PairingRefusal();
                }
                attempt = null;
                return true;
            }
            catch
            {
                faulted = true;
                return false;
            }
        }
    }

    private static Guid ReadMarker(string marker)
    {
        // A missing marker also throws, which turns ReleaseUnissued into a fault and makes Read
        // fail.
        if (!File.Exists(marker) || new FileInfo(marker).Length != 36)
        {
            throw new PairingRefusal();
        }
        var text = File.ReadAllText(marker);
        // The round-trip comparison also rejects text that parses but differs from what
        // ToString("D") produces, for example the same id written in upper case.
        if (!Guid.TryParseExact(text, "D", out var item)
            || item == Guid.Empty || item.ToString("D") != text)
        {
            throw new PairingRefusal();
        }
        return item;
    }

    // The protector purpose string binds the service, service SID,
    // installation, issuer and the bound venue, so the protected record cannot
    // be decrypted under another identity or another venue.
    private byte[] Purpose(Guid venue) => Encoding.UTF8.GetBytes(
        $"BelvoVio/pairing/v1/{PairingOptions.ServiceName}/{options.ServiceSid}"
        + $"/{options.InstallationId:D}/{options.Issuer}/{venue:D}");

    public bool Commit(EnrollmentRecord record)
    {
        var committed = committedVenue();
        lock (gate)
        {
            Wrote();
            // Epoch must equal Revision, so a record with counters 3 and 2 is refused without
            // touching disk. These early refusals return false without faulting the store.
            if (faulted || attempt != record.PairingId || record.Issuer != options.Issuer
                || committed is not { } venue || record.VenueId != venue || record.Epoch != record.Revision)
            {
                return false;
            }
            var purpose = Purpose(venue);
            var plain = PairingWire.Encode(record);
            byte[]? cipher = null;
            byte[]? returned = null;
            try
            {
                var next = PathFor("enrollment.next");
                var protected_ = PathFor("enrollment.protected");
                check(next);
                check(protected_);
                cipher = protector.Protect(plain, purpose);
                if (cipher.Length is < 1 or > 16384)
                {
                    throw new PairingRefusal();
                }
                using (var file = new FileStream(next, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    file.Write(cipher);
                    file.Flush(true);
                }
                check(next);
                // With overwrite false, the move fails if enrollment.protected already exists, so
                // a committed record is never replaced. A leftover enrollment.next likewise makes
                // CreateNew fail. Either failure faults the store.
                File.Move(next, protected_, overwrite: false);
                check(protected_);
                // Reading the file back and decrypting it checks that the stored bytes round-trip
                // to exactly the encoded record, compared in fixed time, before Commit reports
                // success.
                var bytes = File.ReadAllBytes(protected_);
                try
                {
                    returned = protector.Unprotect(bytes, purpose);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }
                if (returned.Length > 4096 || !CryptographicOperations.FixedTimeEquals(plain, returned))
                {
                    throw new PairingRefusal();
                }
                // The parsed enrollment is disposed at once. Building it only proves that the
                // record passes the same parser Read uses.
                using var enrollment = PairingWire.Enrollment(returned, options,
                    record.PairingId, venue);
                // The marker and attempt stay in place after success, because Read takes the
                // pairing id from the marker.
                return true;
            }
            catch
            {
                faulted = true;
                return false;
            }
            finally
            {
                // Plaintext, ciphertext and the decrypted copy are wiped on every path, success or
                // failure.
                CryptographicOperations.ZeroMemory(plain);
                if (cipher is not null)
                {
                    CryptographicOperations.ZeroMemory(cipher);
                }
                if (returned is not null)
                {
                    CryptographicOperations.ZeroMemory(returned);
                }
            }
        }
    }

    public EnrollmentRecord? Read()
    {
        var committed = committedVenue();
        lock (gate)
        {
            // A faulted store throws here instead of returning null, so a fault is never mistaken
            // for no enrollment. Read itself never sets the flag.
            if (faulted)
            {
                throw new PairingRefusal();
            }
            var protected_ = PathFor("enrollment.protected");
            var marker = PathFor("attempt.pending");
            check(protected_);
            check(marker);
            if (!File.Exists(protected_))
            {
                return null;
            }
            var length = new FileInfo(protected_).Length;
            // Sizes outside 1 to 16384 bytes are reported as integrity failures before any read,
            // matching the cap Commit enforces on what it writes.
            if (length is < 1 or > 16384)
            {
                throw new PairingRefusal(integrity: true);
            }
            // A record without a valid marker throws a plain PairingRefusal, not an integrity one.
            var pairingId = ReadMarker(marker);
            if (committed is not { } venue)
            {
                throw new PairingRefusal();
            }
            var purpose = Purpose(venue);
            var bytes = File.ReadAllBytes(protected_);
            byte[]? plain = null;
            try
            {
                // A failure from Unprotect is not caught here and propagates as thrown, unlike the
                // parse failures below.
                plain = protector.Unprotect(bytes, purpose);
                try
                {
                    return PairingWire.Enrollment(plain, options, pairingId, venue);
                }
                catch (Exception)
                {
                    // Authentication succeeded but the record is malformed,
                    // forged or rolled back: terminal, distinct from a
                    // transient I/O or decrypt error.
                    throw new PairingRefusal(integrity: true);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
                if (plain is not null)
                {
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
        }
    }

    /// <summary>
    /// Dispose marks the store faulted before releasing owner.lock, so any later call on this
    /// instance refuses.
    /// </summary>
    public void Dispose() { lock (gate) { Wrote(); faulted = true; owner.Dispose(); } }
}
