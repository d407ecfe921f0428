using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Installation;

namespace BelvoVio.Venue.Pairing;

public sealed class PairingService : IDisposable
{
    // ---- One bounded lane, one service deadline --------------------------
    //
    // `ReadStatus` acquires without waiting; a check or confirmation holds the
    // lane while it reaches the cloud; `lane` gates every mutation. The whole
    // request runs against one supplied deadline.

    internal static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(8);
    internal static readonly TimeSpan ConfirmTimeout = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan CheckFloor = TimeSpan.FromSeconds(6);
    internal static readonly TimeSpan ConfirmFloor = TimeSpan.FromSeconds(16);
    internal static readonly TimeSpan ReplyReserve = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan ReservationFloor = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan LostCheckHold = TimeSpan.FromSeconds(120);
    internal static readonly TimeSpan ThrottleHold = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan ExpiryRetry = TimeSpan.FromMilliseconds(250);

    private sealed class Held : IDisposable
    {
        public Held(string selector, PairingChecked? check, byte[]? code,
            string key, string? derivedServerName, DateTime retryAfterUtc)
        {
            Selector = selector;
            Check = check;
            Code = code;
            Key = key;
            DerivedServerName = derivedServerName;
            RetryAfterUtc = retryAfterUtc;
        }

        internal string Selector { get; }

        // The check is retained after its code is cleared, so confirmation can
        // still name its venue and reservation.
        internal PairingChecked? Check { get; }

        internal byte[]? Code { get; private set; }
        internal string Key { get; }
        internal string? DerivedServerName { get; }
        internal DateTime RetryAfterUtc { get; set; }

        // Zero-and-drop the code without forgetting the reservation.
        internal void ZeroCode()
        {
            var code = Code;
            if (code is not null) CryptographicOperations.ZeroMemory(code);
            Code = null;
        }

        public void Dispose() => ZeroCode();
    }

    private readonly PairingOptions options;
    private readonly IPairingCloud cloud;
    private readonly IEnrollmentStore store;
    private readonly TimeProvider time;
    private readonly Func<string?> computerName;
    private readonly Func<Guid?> committedVenue;
    private readonly SemaphoreSlim lane = new(1, 1);   // ONE lane: a check and a
                                                       // confirmation never overlap
    private bool disposed;
    /// <summary>
    /// This is volatile because ReadLocalStatus reads it without holding the lane.
    /// </summary>
    private volatile bool consuming;   // a bounded request owns the lane; a status
                                       // reader answers "consuming" instead of waiting

    // The held code lives until the reservation expiry timer zeroes and drops
    // it. A superseded record is zeroed when it is replaced; the service zeroes
    // the rest at shutdown.
    private Held? held;
    private ITimer? expiry;

    /// <summary>
    /// When set, this is called with the code bytes just before they are held.
    /// </summary>
    internal Action<byte[]>? CodeHeld;

    internal IClosedTrace? Trace { get; init; }

    internal PairingService(PairingOptions options, IPairingCloud cloud,
        IEnrollmentStore store, Func<Guid?> committedVenue,
        TimeProvider? time = null, Func<string?>? computerName = null)
    {
        this.options = options;
        this.cloud = cloud;
        this.store = store;
        this.committedVenue = committedVenue
            ?? throw new ArgumentNullException(nameof(committedVenue));
        this.time = time ?? TimeProvider.System;
        this.computerName = computerName ?? ComputerName;
    }

    // The composition seam: the production store is named here, once, and every
    // failure of the platform store or the off-host channel becomes one
    // category and no partial construction.
    internal static PairingService CreateWindows(PairingOptions options,
        Action requireEnrollmentDirectory, Func<Guid?> committedVenue)
    {
        // Every precondition failure throws the same category as a construction failure below.
        if (!options.Valid || !OperatingSystem.IsWindows()
            || requireEnrollmentDirectory is null || committedVenue is null)
            throw new InvalidOperationException("venue-pairing-unavailable");
        IEnrollmentStore? store = null;
        try
        {
            store = new WindowsEnrollmentStore(options, requireEnrollmentDirectory, committedVenue);
            return new PairingService(options,
                new PairingCloud(null), store, committedVenue);
        }
        catch
        {
            // A store that was built is disposed if the service itself fails to construct, so no
            // partial service survives.
            store?.Dispose();
            throw new InvalidOperationException("venue-pairing-unavailable");
        }
    }

    // The physical computer name, held to the cloud's own server-name shape.
    // A name the cloud would refuse is never offered to it: the request is
    // then refused for want of a server name.
    internal static string? ComputerName()
    {
        try
        {
            var name = Dns.GetHostName();
            // The DNS host name is preferred. Environment.MachineName is used only when that
            // lookup throws or gives a name the cloud would refuse.
            if (PairingServerName.Valid(name)) return name;
        }
        catch (SocketException)
        {
            // No resolvable host name on this system.
        }
        var hostname = Environment.MachineName;
        return PairingServerName.Valid(hostname) ? hostname : null;
    }

    // The peer must be a mutually authenticated local administrator of this
    // exact installation, talking to the verified installed service.
    private bool Current(IPairingSession? session)
    {
        var peer = session?.ReadCurrent();
        return peer is not null
            && peer.MutuallyAuthenticated
            && peer.CurrentLocalAdministrator
            && peer.InstalledServiceProcessVerified
            && peer.InstallationId == options.InstallationId
            && peer.DesktopInstallationId == options.DesktopInstallationId
            && peer.ServiceName == PairingOptions.ServiceName
            && peer.ServiceSid == options.ServiceSid;
    }

    // One terse line per concluded request: the stage, the answer, the
    // recognised category of any refusal. Never a code fragment, an
    // installation id, or anything read off the wire.
    private void Note(string token)
    {
        try { Trace?.Record(token); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }   // diagnostics never become an answer
    }

    private string Entry(Func<string?> notLive) =>
        disposed ? "disposed" : !options.Valid ? "optionsInvalid"
        : notLive() ?? "laneBusy";

    private string? NotLive(CancellationToken cancellation, Func<TimeSpan> left,
        IPairingSession? session) =>
        cancellation.IsCancellationRequested ? "notLive:cancelled"
        : left() <= TimeSpan.Zero ? "notLive:noTimeLeft"
        : !Current(session) ? "notLive:notBound" : null;

    // --- One service deadline -------------------------------------------

    // Wall time bounds the reservation; the monotonic clock is the only thing
    // a timeout decision ever reads.
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    // True when the store reports that no invitation is awaited; such a host
    // answers before any off-host work.
    private bool NotAwaitingInvitation =>
        store is IEnrollmentReadiness readiness && !readiness.AwaitingInvitation;

    // The local enrollment fact; a failed read reads as unconfirmed.
    private LocalEnrollmentStatus NotFresh()
    {
        EnrollmentRecord? record;
        try { record = store.Read(); }
        catch (Exception ex) when (ex is PairingRefusal or IOException
                                       or UnauthorizedAccessException
                                       or CryptographicException)
        {
            // An unreadable store reports unconfirmed, not refused, since an enrollment may exist.
            return Unconfirmed();   // the failed durable record is the unknown
        }
        using (record)
            return record is null ? Unconfirmed() : new("enrolled", record.Receipt);
    }

    private static LocalEnrollmentStatus Unconfirmed() =>
        new("unconfirmed", new PairingResult(PairingOutcome.Unconfirmed,
            null, null, null, null, null));

    // The key the cloud binds this exchange's confirmation to.
    private static string NewKey()
    {
        // 32 random bytes encode as 43 unpadded base64url characters. The raw bytes are zeroed
        // after encoding.
        var bytes = RandomNumberGenerator.GetBytes(32);
        try
        {
            return Convert.ToBase64String(bytes)
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    // Fixed-time comparison, so a resumed attempt's confirmation code cannot be
    // recovered by timing what earlier attempt it matched.
    private static bool SameCode(byte[] held, string code)
    {
        var candidate = Encoding.ASCII.GetBytes(code);
        try
        {
            // Differing lengths return early. Only equal-length codes reach the fixed-time
            // comparison.
            return held.Length == candidate.Length
                && CryptographicOperations.FixedTimeEquals(held, candidate);
        }
        finally { CryptographicOperations.ZeroMemory(candidate); }
    }

    /// <summary>
    /// A cancellation counts as transport loss only when the caller's token is still live, which
    /// means our own send timeout fired. A cancelled caller propagates instead.
    /// </summary>
    private static bool Lost(Exception e, CancellationToken connection) =>
        e is HttpRequestException or IOException
        || e is OperationCanceledException && !connection.IsCancellationRequested;

    // One check, with exactly one short retry after transport loss.
    private async Task<(PairingChecked? Checked, DateTime? SafeRetryUtc)>
        Check(string code, string key, Func<TimeSpan> left,
            CancellationToken cancellation)
    {
        DateTime? safeRetry = null;
        // There are at most two sends, and the second runs only if CheckFloor still fits in the
        // time left. The first answer or rejection returns at once.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var remaining = left();
            // Too little time for a check returns a null safe-retry time if nothing was sent yet.
            // Callers read that as "no cloud work done".
            if (remaining < CheckFloor) return (null, safeRetry);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The send timeout leaves ReplyReserve to answer the caller. Because CheckFloor is 6s,
            // it is never under 5s. With 7s left it is 6s; with 20s left, CheckTimeout caps it at
            // 8s.
            timeout.CancelAfter(Min(CheckTimeout, remaining - ReplyReserve));
            // This is set only before the first send and kept across the retry, so a lost-check
            // hold counts from the earliest moment the cloud could have made a reservation.
            safeRetry ??= Now;
            try
            {
                return (await cloud.Check(new PairingCheckRequest(
                    code, options.InstallationId, key), timeout.Token), safeRetry);
            }
            catch (Exception e) when (Lost(e, cancellation))
            {
                // A second loss ends the loop. The returned safeRetry then tells the caller that a
                // send went out with no answer.
                if (attempt == 1) break;
            }
        }
        return (null, safeRetry);
    }

    // Bounded: one service deadline enforced end to end.
    public async Task<PairingResult> HandleAsync(byte[] frame,
        IPairingSession? session,
        CancellationToken cancellation = default, TimeSpan? remaining = null)
    {
        var started = time.GetTimestamp();
        var budget = remaining ?? TimeSpan.FromSeconds(30);
        bool Current() => !cancellation.IsCancellationRequested
            && budget - time.GetElapsedTime(started) > TimeSpan.Zero
            && this.Current(session);
        string? NotLive() => this.NotLive(cancellation, Left, session);
        PairingResult Refused(string why)
        {
            Note("pair:refused:" + why);
            return new PairingResult(PairingOutcome.Refused, null, null, null, null, null);
        }
        var entered = false;
        var attempted = new StrongBox<bool>();   // confirm intent opened
        var stage = "entry";
        try
        {
            // A zero wait never queues. A second request while one is in flight is refused with
            // laneBusy instead of stacking behind it.
            if (disposed || !options.Valid || !Current()
                || !await lane.WaitAsync(0, cancellation)) return Refused(Entry(NotLive));
            // entered is set only after the lane is acquired, so the finally releases the lane
            // only for a request that owns it.
            entered = true;
            consuming = true;
            stage = "payload";
            var input = PairingWire.Input(frame);
            stage = "state";
            // A new pair supersedes any earlier one.
            ClearHeld();
            // A host that is not awaiting an invitation runs nothing off-host.
            if (NotAwaitingInvitation)
            {
                Note("pair:unconfirmed:notAwaitingInvitation");
                return new PairingResult(PairingOutcome.Unconfirmed, null, null, null, null, null);
            }
            if (!Current()) return Refused(NotLive() ?? "notLive");
            var venue = committedVenue();
            if (venue is not Guid venueId) return Refused("noContext");
            var key = NewKey();
            stage = "check";
            PairingChecked? checkResult;
            try { (checkResult, _) = await Check(input.Code, key, Left, cancellation); }
            catch (PairingRejected) { return Refused("checkRejected"); }
            if (checkResult is not { } response) return Refused("checkUnanswered");
            if (response.PairingId != input.PairingId) return Refused("pairingIdMismatch");
            if (response.VenueId != venueId) return Refused("venueMismatch");
            if (response.Issuer != options.Issuer) return Refused("issuerMismatch");
            if (Left() < ConfirmFloor) return Refused("noTimeForConfirm");
            if (!Current()) return Refused(NotLive() ?? "notLive");
            string? named = null;
            // The local name is looked up only when the cloud omitted one. A lookup that yields
            // nothing refuses before any intent is opened.
            if (response.ServerName is null
                && (named = computerName()) is null)
                return Refused("noServerName");
            stage = "confirm";
            var ended = await Confirm(input.PairingId, input.Code, key,
                named, venueId, Left, Current, cancellation, attempted);
            return Ended("pair", ended);
        }
        catch (Exception e) { Note("pair:failed:" + stage + ":" + ClosedToken.Of(e)); return new PairingResult(attempted.Value
            ? PairingOutcome.Unconfirmed : PairingOutcome.Refused, null, null, null, null, null); }
        finally
        {
            // The frame is zeroed on every path, including refusal at entry before the lane is
            // taken.
            CryptographicOperations.ZeroMemory(frame);
            if (entered)
            {
                consuming = false;
                lane.Release();
            }
        }

        TimeSpan Left() => budget - time.GetElapsedTime(started);
    }

    // --- v3 interactive result machine ---------------------------------

    public async Task<LocalEnrollmentStatus> CheckAsync(byte[] frame,
        IPairingSession? session, TimeSpan remaining,
        CancellationToken cancellation = default)
    {
        var started = time.GetTimestamp();
        bool Current() => !cancellation.IsCancellationRequested
            && remaining - time.GetElapsedTime(started) > TimeSpan.Zero
            && this.Current(session);
        string? NotLive() => this.NotLive(cancellation, LeftForCheck, session);
        LocalEnrollmentStatus Refused(string why)
        {
            Note("checkPair:refused:" + why);
            return this.Refused();
        }
        var entered = false;
        var stage = "entry";
        try
        {
            if (disposed || !options.Valid || !Current()
                || !await lane.WaitAsync(0, cancellation))
                return Refused(disposed ? "disposed" : !options.Valid ? "optionsInvalid"
                    : NotLive() ?? "laneBusy");
            entered = true;
            consuming = true;
            stage = "payload";
            var code = PairingWire.CheckInput(frame);
            // The first four characters of the code are the selector that a lost-check hold is
            // keyed on.
            var selector = code[..4];
            stage = "state";
            // A retry with the same selector while a lost check is still held,
            // or with the same code while its reservation lasts, answers the
            // held state. The held code is compared in fixed time.
            var held = this.held;
            // This matches on the selector alone, and only for a lost-check hold, because that
            // hold has no code to compare. It answers the held state without a new cloud call
            // until RetryAfterUtc.
            if (held is not null && held.Code is null && held.Selector == selector
                && Now < held.RetryAfterUtc)
                return Status();
            if (held is not null)
            {
                var heldBytes = held.Code;
                // A held reservation is replayed only for the exact same code within its lifetime.
                // Any other code falls through and supersedes it.
                if (heldBytes is not null && held.Check is not null
                    && Now < held.RetryAfterUtc && SameCode(heldBytes, code))
                    return Status();
            }
            // A new code supersedes an earlier attempt entirely.
            ClearHeld();
            // A host that is not awaiting an invitation asks nothing off-host
            // and answers only its local enrollment fact.
            if (NotAwaitingInvitation)
            {
                Note("checkPair:unconfirmed:notAwaitingInvitation");
                return NotFresh();
            }
            if (!Current()) return Refused(NotLive() ?? "notLive");
            var key = NewKey();
            stage = "check";
            (PairingChecked? Checked, DateTime? SafeRetryUtc) result;
            try { result = await Check(code, key, LeftForCheck, cancellation); }
            catch (PairingThrottled) { Note("checkPair:retry:throttled"); return RetryAfter(Now + ThrottleHold); }
            catch (PairingRejected) { return Refused("checkRejected"); }
            if (result.Checked is not { } checkResult)
            {
                // A null safe-retry time means nothing reached the cloud, so nothing is held and
                // the caller may ask again at once.
                if (result.SafeRetryUtc is not { } safeRetryUtc)
                {
                    Note("checkPair:retry:noTimeForCheck");
                    return RetryAfter(Now);   // no cloud work: ask again without delay
                }
                // The reservation may already exist; hold the selector until
                // it is safe to ask again.
                Hold(new Held(selector, null, null, key, null, safeRetryUtc + LostCheckHold));
                Note("checkPair:retry:checkLost");
                return Status();
            }
            if (checkResult.Issuer != options.Issuer)
                return Refused("issuerMismatch");
            // The cloud's server name wins; the local computer name is used
            // only when the check omitted one.
            var server = checkResult.ServerName ?? computerName();
            if (server is null)
                return Refused("noServerName");
            var codeBytes = Encoding.ASCII.GetBytes(code);
            // The hook receives the same array the held record keeps, so it sees the bytes that
            // ClearHeld later zeroes.
            CodeHeld?.Invoke(codeBytes);
            Hold(new Held(selector, checkResult, codeBytes, key,
                checkResult.ServerName is null ? server : null, checkResult.ReservationExpiresUtc));
            Note("checkPair:ok:reserved");
            return Status();
        }
        catch (Exception e) { Note("checkPair:failed:" + stage + ":" + ClosedToken.Of(e)); return this.Refused(); }
        finally
        {
            CryptographicOperations.ZeroMemory(frame);
            if (entered)
            {
                consuming = false;
                lane.Release();
            }
        }

        TimeSpan LeftForCheck() => remaining - time.GetElapsedTime(started);
    }

    public async Task<LocalEnrollmentStatus> ConfirmAsync(byte[] frame,
        IPairingSession? session, TimeSpan remaining,
        CancellationToken cancellation = default)
    {
        var started = time.GetTimestamp();
        bool Current() => !cancellation.IsCancellationRequested
            && remaining - time.GetElapsedTime(started) > TimeSpan.Zero
            && this.Current(session);
        string? NotLive() => this.NotLive(cancellation, Left, session);
        LocalEnrollmentStatus Refused(string why)
        {
            Note("confirmPair:refused:" + why);
            return this.Refused();
        }
        var entered = false;
        var attempted = new StrongBox<bool>();
        var stage = "entry";
        try
        {
            if (disposed || !options.Valid || !Current()
                || !await lane.WaitAsync(0, cancellation))
                return Refused(disposed ? "disposed" : !options.Valid ? "optionsInvalid"
                    : NotLive() ?? "laneBusy");
            entered = true;
            consuming = true;
            stage = "payload";
            var pairingId = PairingWire.ConfirmInput(frame);
            stage = "state";
            // Confirmation requires both the code and the check. A lost-check hold or a dropped
            // code has nothing to confirm.
            if (this.held is not { Code: not null } reservation || reservation.Check is not { } check)
                return Refused("noReservation");
            if (check.PairingId != pairingId)
            {
                // A wrong pairing id or a changed venue drops the whole reservation; a different
                // one would need a new check.
                ClearHeld();
                return Refused("pairingIdMismatch");
            }
            if (committedVenue() is not Guid venueId)
            {
                ClearHeld();   // nothing legitimate can still complete: the
                               // venue context is gone
                return Refused("noContext");
            }
            if (check.VenueId != venueId)
            {
                ClearHeld();
                return Refused("venueMismatch");
            }
            // With under ReservationFloor (15s) left, a confirmation could outlive the
            // reservation. The code is dropped but the record stays until expiry, so status
            // reports a retry time instead of a reservation.
            if (check.ReservationExpiresUtc - Now < ReservationFloor)
            {
                this.held!.ZeroCode();
                this.held.RetryAfterUtc = check.ReservationExpiresUtc;
                Note("confirmPair:retry:reservationEnding");
                return Status();               // expiry timer already running at check time
            }
            // These early returns leave the code held and intent unopened, so the same reservation
            // can still be confirmed later.
            if (Left() < ConfirmFloor)
            {
                Note("confirmPair:retry:noTimeForConfirm");
                return Status();
            }
            if (!Current())
            {
                Note("confirmPair:retry:" + (NotLive() ?? "notLive"));
                return Status();
            }
            // Another request cannot replace held between the checks above and this read, because
            // this request still owns the lane.
            var code = Encoding.ASCII.GetString(this.held!.Code!);
            stage = "confirm";
            var result = await Confirm(pairingId, code, this.held.Key,
                this.held.DerivedServerName, venueId, Left, Current, cancellation, attempted);
            // Refused with no open attempt means Confirm withdrew its intent before asking the
            // cloud. The reservation is still usable and is reported as held.
            if (!attempted.Value && result.Outcome == PairingOutcome.Refused)
            {
                Note("confirmPair:retry:intentReleased");
                return Status();
            }
            return From(Ended("confirmPair", result));
        }
        catch (Exception e)
        {
            Note("confirmPair:failed:" + stage + ":" + ClosedToken.Of(e));
            return attempted.Value ? new LocalEnrollmentStatus("unconfirmed",
                new PairingResult(PairingOutcome.Unconfirmed, null, null, null, null, null))
                : this.Refused();
        }
        finally
        {
            // An intent released unissued keeps the code held (status answers
            // awaitingConfirmation); once an attempt is open, every outcome
            // spends the code.
            if (attempted.Value) ClearHeld();
            CryptographicOperations.ZeroMemory(frame);
            if (entered)
            {
                consuming = false;
                lane.Release();
            }
        }

        TimeSpan Left() => remaining - time.GetElapsedTime(started);
    }

    // One confirmation and the local store write. The intent is recorded
    // before the cloud is asked, so an owned outcome is surfaced.
    private async Task<PairingResult> Confirm(Guid pairingId, string code,
        string key, string? serverName, Guid venue, Func<TimeSpan> left,
        Func<bool> live, CancellationToken cancellation, StrongBox<bool> attempted)
    {
        // `attempted` marks the intent opened, not a question answered:
        // owned-outcome semantics then cover every failure after it, including
        // the store write failing.
        attempted.Value = true;
        if (!store.Begin(pairingId))
        {
            Note("confirm:unconfirmed:intentNotWritten");
            return new PairingResult(PairingOutcome.Unconfirmed, null, null, null, null, null);
        }
        // ConfirmFloor was checked before entry, so at least 16s minus ReplyReserve gives a full
        // 15s ConfirmTimeout. Time lost since then only shortens it.
        var timeout = Min(ConfirmTimeout, left() - ReplyReserve);
        if (!live() || timeout <= TimeSpan.Zero)
        {
            // The intent is already written. It must be withdrawn before the attempt can count as
            // never made; if withdrawal fails, the outcome stays unconfirmed.
            if (!store.ReleaseUnissued(pairingId))
            {
                Note("confirm:unconfirmed:intentNotReleased");
                return new PairingResult(PairingOutcome.Unconfirmed, null, null, null, null, null);
            }
            // Clearing the flag tells the caller no attempt is open, so ConfirmAsync keeps the
            // held code instead of spending it.
            attempted.Value = false;
            Note("confirm:refused:noTimeAfterIntent");
            return new PairingResult(PairingOutcome.Refused, null, null, null, null, null);
        }
        byte[] response;
        using (var outbound = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
        {
            outbound.CancelAfter(timeout);
            try
            {
                response = await cloud.Confirm(new PairingConfirmRequest(pairingId, code, key, serverName), outbound.Token);
            }
            catch (PairingRejected)
            {
                // A rejection with no issued bytes: the attempt ended cleanly.
                Note("confirm:refused:confirmRejected");
                // A rejection ends cleanly only if the intent is also withdrawn. Otherwise the
                // durable intent remains and the outcome is unconfirmed.
                return new PairingResult(store.ReleaseUnissued(pairingId)
                    ? PairingOutcome.Refused : PairingOutcome.Unconfirmed, null, null, null, null, null);
            }
        }
        try
        {
            using var record = PairingWire.Enrollment(response, options, pairingId, venue);
            // The enrollment bytes came from the cloud, so a failed local commit cannot be
            // reported as refused.
            if (!store.Commit(record))
            {
                Note("confirm:unconfirmed:notCommitted");
                return new PairingResult(PairingOutcome.Unconfirmed, null, null, null, null, null);
            }
            // The record is committed, but a caller no longer live may never see the receipt, so
            // the answer is unconfirmed. A later status read shows the enrollment.
            if (!live())
            {
                Note("confirm:unconfirmed:notLiveAfterCommit");
                return new PairingResult(PairingOutcome.Unconfirmed, null, null, null, null, null);
            }
            return record.Receipt;
        }
        finally { CryptographicOperations.ZeroMemory(response); }
    }

    // --- One held result at a time ----------------------------------------
    //
    // A reservation is short on its own and is cleared as soon as it can no
    // longer be used.

    private void Hold(Held next)
    {
        held?.Dispose();
        held = next;
        Arm(next);
    }

    private void ClearHeld()
    {
        held?.Dispose();
        held = null;
        expiry?.Dispose();
        expiry = null;
    }

    // Exactly one expiry timer, replaced with the record it guards. Firing
    // rechecks the record and the clock under the lane before anything is
    // cleared.
    private void Arm(Held record)
    {
        expiry?.Dispose();
        var wait = record.RetryAfterUtc - Now;
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
        // The timer repeats every ExpiryRetry (250ms) after the first due time, so an Expire that
        // found the lane busy tries again without re-arming.
        expiry = time.CreateTimer(_ => Expire(record), null, wait, ExpiryRetry);
    }

    private void Expire(Held record)
    {
        // The timer never blocks. A request holding the lane may itself replace or clear this
        // record.
        if (!lane.Wait(0)) return;   // busy: the timer fires again
        try
        {
            // A record that was already replaced or cleared is left alone. The timer that guards
            // its replacement handles that one.
            if (disposed || !ReferenceEquals(held, record)) return;
            // Wall time can lag the timer, so an early firing re-arms for the rest of the wait
            // instead of clearing.
            if (Now >= record.RetryAfterUtc) ClearHeld();
            else Arm(record);        // not yet due: keep waiting
        }
        finally { lane.Release(); }
    }

    private LocalEnrollmentStatus Refused() => new("refused",
        new PairingResult(PairingOutcome.Refused, null, null, null, null, null));

    // One terse line per concluded request.
    private PairingResult Ended(string operation, PairingResult result)
    {
        Note(operation + ":" + (result.Outcome switch
        {
            PairingOutcome.Unconfirmed => "unconfirmed",
            PairingOutcome.Enrolled => "enrolled",
            _ => "refused",
        }));
        return result;
    }

    private LocalEnrollmentStatus RetryAfter(DateTime at) => new("awaitingInvitation",
        new PairingResult(PairingOutcome.NotAttempted, null, committedVenue(), null, null, null),
        RetryAfterUtc: at);

    private static LocalEnrollmentStatus From(PairingResult result) => new(
        result.Outcome == PairingOutcome.Unconfirmed ? "unconfirmed"
            : result.Outcome == PairingOutcome.Enrolled ? "enrolled" : "refused",
        result);

    // The held state: a reservation awaiting confirmation, a hold before a
    // safe retry, or nothing held.
    private LocalEnrollmentStatus Status()
    {
        var held = this.held;
        // An expired record is dropped even if its timer has not fired yet, so status never
        // reports a lapsed reservation.
        if (held is not null && Now >= held.RetryAfterUtc) ClearHeld();
        // This host's own committed context, never read off the wire.
        var venue = committedVenue();
        // A held code with its check means a live reservation. A record without a code is a retry
        // hold and reports only when to ask again.
        if (this.held is { Code: not null, Check: { } check } first)
            return new LocalEnrollmentStatus("awaitingConfirmation",
                new PairingResult(PairingOutcome.NotAttempted, check.PairingId,
                    check.VenueId, null, null, null),
                new PairingConfirmation(check.PairingId, check.VenueId,
                    check.VenueName, check.CompanyName,
                    check.ServerName ?? first.DerivedServerName,
                    check.ReservationExpiresUtc));
        return (this.held is { } reserved)
            ? new LocalEnrollmentStatus("awaitingInvitation",
                new PairingResult(PairingOutcome.NotAttempted, null, venue, null, null, null),
                RetryAfterUtc: reserved.RetryAfterUtc)
            : new LocalEnrollmentStatus("awaitingInvitation",
                new PairingResult(PairingOutcome.NotAttempted, null, venue, null, null, null));
    }

    // Status that never waits behind a pairing operation; it reads only the
    // local store.
    public PairingResult ReadStatus(IPairingSession? session)
    {
        // A busy lane answers unconfirmed at once. This reader never waits, so it can be called
        // during a pairing.
        if (!lane.Wait(0))
            // The only service lane is in use: answer unconfirmed rather than wait.
            return new PairingResult(PairingOutcome.Unconfirmed, null, null, null, null, null);
        try
        {
            if (disposed || !options.Valid || !Current(session))
                return new PairingResult(PairingOutcome.Refused, null, null, null, null, null);
            using var record = store.Read();
            // The session is checked again after the store read, so a peer that stopped being
            // current does not receive the receipt.
            return record is not null && Current(session)
                ? record.Receipt
                : new PairingResult(PairingOutcome.Unconfirmed, null, null, null, null, null);
        }
        catch
        {
            return new PairingResult(PairingOutcome.Unconfirmed, null, null, null, null, null);
        }
        finally { lane.Release(); }
    }

    public LocalEnrollmentStatus ReadLocalStatus()
    {
        if (!lane.Wait(0))
        {
            // While a bounded request owns the lane, the status call answers at once instead of
            // waiting.
            if (consuming) return Consuming();   // that request still owns the lane;
                                                 // a caller waiting on it would defeat
                                                 // its bounded outcome
            if (!lane.Wait(TimeSpan.FromSeconds(2)))
                return consuming ? Consuming() : new LocalEnrollmentStatus("degraded", new PairingResult(
                    PairingOutcome.Refused, null, null, null, null, null));
        }
        try
        {
            if (disposed || !options.Valid) return new LocalEnrollmentStatus("degraded", new PairingResult(
                    PairingOutcome.Refused, null, null, null, null, null));
            using var record = store.Read();
            if (record is not null) return new LocalEnrollmentStatus("enrolled", record.Receipt);
            // Only a host still awaiting an invitation reports the held state;
            // any other host without a record reads unconfirmed.
            return store is IEnrollmentReadiness { AwaitingInvitation: true }
                ? Status() : new LocalEnrollmentStatus("unconfirmed", new PairingResult(
                    PairingOutcome.Unconfirmed, null, null, null, null, null));
        }
        catch
        {
            // The caller always receives a valid status.
            return new LocalEnrollmentStatus("unconfirmed", new PairingResult(
                PairingOutcome.Unconfirmed, null, null, null, null, null));
        }
        finally { lane.Release(); }
    }

    private LocalEnrollmentStatus Consuming() => new("consuming", new PairingResult(
        PairingOutcome.Unconfirmed, null, committedVenue(), null, null, null));

    public void Dispose()
    {
        // This blocks until any in-flight request or timer callback releases the lane, so nothing
        // is cleared or disposed under it.
        lane.Wait();
        try
        {
            // A second Dispose returns after taking the lane, leaving the store and cloud disposed
            // once.
            if (disposed) return;
            disposed = true;
            ClearHeld();
            store.Dispose();
            (cloud as IDisposable)?.Dispose();
        }
        finally { lane.Release(); }
    }
}
