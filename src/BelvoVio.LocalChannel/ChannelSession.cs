/*
 * Runs one client's conversation over a local pipe as a short-lived state machine, and defines the
 * status record its replies carry. A session must handshake first, may then send one "hello" to
 * wait for approval and receive a binding nonce, and then carries one further operation. Handshake
 * and Operate check that the session is still live against the authority's clock, a 30-second
 * budget and a reverify callback. Any failure disposes the session and rethrows a refusal whose
 * reason is a closed, stage-prefixed token. Mutating operations hold the authority's mutation turn
 * while their handler runs, and a finally block releases it.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelvoVio.Server.Installation;

namespace BelvoVio.LocalChannel;

public sealed class ChannelSession : IDisposable
{
    /// <summary>
    /// Lifetime measured from acceptance. Once it passes, Live turns false and Remaining goes
    /// negative, so a session is refused even in mid-operation, because Live is checked again after
    /// the handler.
    /// </summary>
    internal static readonly TimeSpan Budget = TimeSpan.FromSeconds(30);
    private readonly ChannelAuthority authority;
    /// <summary>
    /// Extra liveness condition evaluated on every Live read; a false result refuses the session
    /// exactly as expiry does.
    /// </summary>
    private readonly Func<bool> reverify;
    private readonly Guid? expectedAttempt;
    private readonly long started;
    /// <summary>
    /// Phase counter: 0 before handshake, 1 after it, 2 after a successful hello, 3 once any other
    /// operation has begun. Handshake needs 0 and Operate needs 1 or 2, so a session carries at
    /// most one non-hello operation.
    /// </summary>
    private int state;
    private bool disposed;
    public PipeKind Kind { get; }
    public PeerKind Peer { get; }
    public ChannelRole Role { get; }
    public uint ProcessId { get; }
    public Guid InstallationId => authority.InstallationId;

    internal ChannelSession(ChannelAuthority authority,
        PipeKind kind, PeerKind peer, ChannelRole role, uint processId,
        Func<bool> reverify, Guid? expectedAttempt = null,
        long? acceptedAt = null)
    {
        // A helper session is bound to one non-empty attempt; every other session to none.
        if (kind == PipeKind.Helper
            ? expectedAttempt is null || expectedAttempt == Guid.Empty
            : expectedAttempt is not null)
        {
            throw new ChannelRefusedException("refused");
        }
        this.authority = authority;
        Kind = kind;
        Peer = peer;
        Role = role;
        ProcessId = processId;
        this.reverify = reverify;
        this.expectedAttempt = expectedAttempt;
        var now = authority.Clock.GetTimestamp();
        // The budget runs from the accept timestamp when one is given, so time spent before
        // construction counts against it; a timestamp later than now is ignored and now is used.
        started = acceptedAt is { } accepted && accepted <= now ? accepted : now;
    }

    /// <summary>Records the validated context apply only while this live session is the
    /// Control-pipe Admin executing its setContext turn; otherwise it is refused.</summary>
    public void CommitContextReadback(Guid revision)
    {
        // executingContext is only true inside Operate while this session owns the mutation turn
        // for setContext, so this succeeds only when called from that handler during its await.
        if (!executingContext || !Live || Kind != PipeKind.Control || Peer != PeerKind.Admin)
        {
            throw new ChannelRefusedException("refused");
        }
        authority.CommitContext(revision);
    }
    public Guid AttemptId { get; private set; }
    private readonly string serverNonce = ChannelWire.NewNonce();
    public string? BindingNonce { get; private set; }
    private readonly Guid sessionId = Guid.NewGuid();
    /// <summary>
    /// Evaluated fresh on each read, so a session can become non-live between two checks within one
    /// call.
    /// </summary>
    public bool Live => !disposed && authority.Clock.GetElapsedTime(started) < Budget && reverify();
    /// <summary>
    /// Exposes the burned bound operation name only while live, so an expired session reports none
    /// even mid-handler.
    /// </summary>
    public string? ExecutingBound
    {
        get
        {
            if (!Live)
            {
                return null;
            }
            return executingBound;
        }
    }
    private string? executingBound;
    private bool executingContext;
    /// <summary>
    /// Not clamped: after the budget has passed this is negative.
    /// </summary>
    public TimeSpan Remaining => Budget - authority.Clock.GetElapsedTime(started);

    /// <summary>
    /// Validates the client's opening frame and answers with the server nonce and session id that
    /// every later frame must echo. Example: on a Control pipe a null installationId is refused as
    /// a mismatch, while on a Helper pipe it is accepted and the reply still carries the
    /// authority's id.
    /// </summary>
    internal object Handshake(byte[] frame)
    {
        try
        {
            if (state != 0 || !Live)
            {
                throw new ChannelRefusedException("handshake:state");
            }
            using var document = ChannelWire.Parse(frame);
            var root = document.RootElement;
            ChannelWire.Fields(root, "schemaVersion", "installationId", "attemptId", "role", "clientNonce");
            // The role text must equal the enum name lowercased, e.g. ChannelRole.Venue must
            // arrive as "venue".
            if (root.GetProperty("schemaVersion").GetInt32() != 2 || ChannelWire.Text(root, "role") != Role.ToString().ToLowerInvariant())
            {
                throw new ChannelRefusedException("handshake:schema");
            }
            var offered = root.GetProperty("installationId");
            if (offered.ValueKind == JsonValueKind.Null
                ? Kind != PipeKind.Helper
                : ChannelWire.Id(root, "installationId") != authority.InstallationId)
            {
                throw new ChannelRefusedException("handshake:installationMismatch");
            }
            AttemptId = ChannelWire.Id(root, "attemptId");
            // For helper sessions the constructor guaranteed a non-empty expected attempt, so
            // theirs must match it; other sessions accept any attempt id.
            if (expectedAttempt is not null && AttemptId != expectedAttempt)
            {
                throw new ChannelRefusedException("handshake:attemptMismatch");
            }
            clientNonce = ChannelWire.Nonce(root, "clientNonce");
            // Set only after every check passes, so a refused handshake leaves state 0 and the
            // session disposed.
            state = 1;
            return new HandshakeReply(2, authority.InstallationId, AttemptId, Role.ToString().ToLowerInvariant(), clientNonce, serverNonce, sessionId);
        }
        catch (Exception candidate)
        {
            // Any failure, including malformed JSON, ends the session; the reason passes through
            // Reason, e.g. "handshake:schema" stays as is and a bare "refused" becomes
            // "handshake:refused".
            Dispose();
            throw new ChannelRefusedException(Reason("handshake", candidate));
        }
    }
    private string? clientNonce;
    /// <summary>
    /// Runs one request frame: checks the envelope echoes this session's id and both nonces, checks
    /// policy and payload shape, then either handles hello or executes one operation, and returns
    /// the reply envelope. Every failure disposes the session.
    /// </summary>
    internal async Task<object> Operate(byte[] frame, IChannelOperations operations,
        CancellationToken cancellation)
    {
        var ownsMutation = false;
        // Cleared first so the diagnostics describe only this call.
        LastOperation = null;
        LastRefusal = null;
        try
        {
            if (state is not (1 or 2) || !Live)
            {
                throw new ChannelRefusedException("op:state");
            }
            using var document = ChannelWire.Parse(frame);
            var root = document.RootElement;
            ChannelWire.Fields(root, "schemaVersion", "sessionId", "clientNonce", "serverNonce", "requestId", "operation", "payload");
            if (root.GetProperty("schemaVersion").GetInt32() != 2
                || ChannelWire.Id(root, "sessionId") != sessionId
                || ChannelWire.Nonce(root, "clientNonce") != clientNonce
                || ChannelWire.Nonce(root, "serverNonce") != serverNonce)
            {
                throw new ChannelRefusedException("op:envelope");
            }
            var requestId = ChannelWire.Id(root, "requestId");
            var operation = ChannelWire.Text(root, "operation");
            var payload = root.GetProperty("payload");
            if (!ChannelPolicy.Allowed(Kind, Peer, operation))
            {
                throw new ChannelRefusedException("op:notAllowed");
            }
            LastOperation = operation;
            try
            {
                ChannelWire.Payload(operation, payload, Role, Peer);
            }
            catch (Exception candidate) when (candidate is not OutOfMemoryException)
            {
                // An argument checker's message can echo adversary input, so the
                // refusal carries no detail of it.
                throw new ChannelRefusedException("op:payload");
            }
            var boundOperation = ChannelPolicy.BoundOperation(operation);
            // Bound operations are the only ones allowed after hello and are refused before it: in
            // state 2 a non-bound operation fails, in state 1 a bound one does.
            if (state == 2 ? !boundOperation : boundOperation)
            {
                throw new ChannelRefusedException("op:boundOrder");
            }
            var outcome = "ok";
            JsonElement result;
            if (operation == "hello")
            {
                BindingNonce = ChannelWire.NewNonce();
                try
                {
                    // Registers this session with the authority as awaiting approval; if that
                    // throws, the session closes with "op:waitingFull".
                    authority.Wait(this);
                }
                catch (Exception candidate) when (candidate is not OutOfMemoryException)
                {
                    throw new ChannelRefusedException("op:waitingFull");
                }
                state = 2;
                result = JsonSerializer.SerializeToElement(new BindingStatus(BindingNonce), ChannelJson.Default.BindingStatus);
            }
            else
            {
                // Set before executing so that, whatever the result, this session accepts no later
                // frame.
                state = 3;
                if (boundOperation)
                {
                    // The approval must be consumed before the handler runs; ownsMutation then
                    // makes the finally block release the turn.
                    if (!authority.Burn(this, operation, out var refusal))
                    {
                        throw new ChannelRefusedException("op:approvalNotBurned:" + refusal);
                    }
                    ownsMutation = true;
                    executingBound = operation;
                }
                if (operation == "authorizePair")
                {
                    // A null contextRevision is passed on as no revision; any other value must
                    // parse as an id.
                    Guid? contextRevision = payload.GetProperty("contextRevision").ValueKind == JsonValueKind.Null
                        ? null
                        : ChannelWire.Id(payload, "contextRevision");
                    if (!authority.Authorize(this, payload.GetProperty("appProcessId").GetUInt32(),
                            ChannelWire.Nonce(payload, "bindingNonce"),
                            contextRevision,
                            ChannelWire.Text(payload, "operation"), out var reason))
                    {
                        // A policy refusal is not an exception: a reply with outcome "refused" is
                        // still returned, and the inner reason is kept only in LastRefusal.
                        outcome = "refused";
                        result = JsonSerializer.SerializeToElement(new EmptyStatus(), ChannelJson.Default.EmptyStatus);
                        LastRefusal = reason;
                    }
                    else
                    {
                        result = JsonSerializer.SerializeToElement(new EmptyStatus(), ChannelJson.Default.EmptyStatus);
                    }
                }
                else
                {
                    // Read-only ops never claim the mutation turn; bound ops already
                    // hold it through their burned approval.
                    var readOnly = operation == "status" || operation == "selfTest" || operation == "setupStatus"
                        || operation == "readUpdateAuthority" || operation == "updateStatus" || operation == "checkNow";
                    if (!boundOperation && !readOnly)
                    {
                        // Any other operation needs the mutation turn; if it is taken, the request
                        // is refused rather than queued.
                        if (!authority.EnterMutation())
                        {
                            throw new ChannelRefusedException("op:mutationBusy");
                        }
                        ownsMutation = true;
                    }
                    // Enables CommitContextReadback during the handler only when this call owns
                    // the turn for setContext.
                    executingContext = ownsMutation && operation == "setContext";
                    OperationResult execution;
                    try
                    {
                        execution = await operations.ExecuteAsync(operation, payload, this, cancellation);
                    }
                    catch (Exception candidate) when (candidate is not OutOfMemoryException)
                    {
                        // The transport's last guard: the reason is a closed token,
                        // never the exception's message.
                        throw new ChannelRefusedException(Reason("op:handler", candidate));
                    }
                    outcome = execution.Outcome;
                    try
                    {
                        result = execution.SerializeStatus(operation, Role);
                    }
                    catch (Exception candidate) when (candidate is not OutOfMemoryException)
                    {
                        // A contract/serialization mismatch must also close the session.
                        throw new ChannelRefusedException("op:status");
                    }
                }
            }
            // Re-checked after the await, since the budget may expire or reverify turn false while
            // the handler runs; a result produced too late is refused.
            if (!Live)
            {
                throw new ChannelRefusedException("op:notLiveAfter");
            }
            if (outcome is not ("ok" or "refused" or "unconfirmed"))
            {
                // The outcome is a closed set and is never echoed.
                throw new ChannelRefusedException("op:outcome");
            }
            return new EnvelopeReply(2, sessionId, requestId, outcome, result);
        }
        catch (Exception candidate)
        {
            // Disposing also asks the authority to drop the session. An inner reason already
            // prefixed "op:" passes through unchanged, e.g. "op:handler:cancelled".
            Dispose();
            throw new ChannelRefusedException(Reason("op", candidate));
        }
        finally
        {
            // Runs on success and failure alike, so the context and bound flags never outlive the
            // call, and the mutation turn is released exactly when this call took it.
            executingContext = false;
            executingBound = null;
            if (ownsMutation)
            {
                authority.ReleaseMutation();
            }
        }
    }

    // Diagnostic only — never serialized.
    internal string? LastOperation { get; private set; }
    // The inner closed reason of the last authorizePair that policy refused; never serialized.
    internal string? LastRefusal { get; private set; }

    /// <summary>
    /// Maps a failure to a closed reason prefixed by stage, so exception messages never appear.
    /// With stage "op": refusal "refused" gives "op:refused", "op:state" stays, "mutationBusy"
    /// would become "op:mutationBusy", a cancellation gives "op:cancelled", and any other exception
    /// gives "op:" plus ClosedToken.Of.
    /// </summary>
    private static string Reason(string stage, Exception e) =>
        e is ChannelRefusedException refused
            ? refused.Reason == "refused" ? stage + ":refused"
            : refused.Reason.StartsWith(stage + ":", StringComparison.Ordinal) ? refused.Reason
            : stage + ":" + refused.Reason
        : e is OperationCanceledException ? stage + ":cancelled"
        : stage + ":" + ClosedToken.Of(e);
    /// <summary>
    /// True between a successful hello and the next operation.
    /// </summary>
    internal bool AwaitingSecret => state == 2;
    /// <summary>
    /// Marks the session dead, which makes Live false, and asks the authority to drop it; every
    /// refusal path in this class calls it.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        authority.Remove(this);
    }
}
public sealed record ChannelStatus(string Role, string Phase, Guid? PairingId = null, Guid? VenueId = null, Guid? VenueServerId = null, Guid? CredentialRevision = null, Guid? EnrollmentEpoch = null, Guid? DiagnosticReportId = null, int? GatewayId = null, Guid? UpdateAuthorityId = null, string? UpdateAuthorityVersion = null, double? UpdateAuthorityAgeSeconds = null, string? HeldReason = null, uint? ConflictOwnerPid = null, string? VenueName = null, string? CompanyName = null, string? ServerName = null, DateTime? ReservationExpiresUtc = null)
{
    /// <summary>
    /// Excluded from the serialized status.
    /// </summary>
    [JsonIgnore]
    public string? Reason { get; init; }

    // The closed reason vocabulary; any other reason string is dropped rather than shown.
    public static readonly IReadOnlyList<string> Reasons =
    [
        "storage:offline",
        "storage:volume-changed",
        "storage:relocation-needed",
        "storage:directory",
        "store:ceiling",
        "store:metadata-space",
        "store:reset",
        "plan:no-sales"
    ];
    public static readonly IReadOnlyList<string> GatewayReasons = [
        "gateway:token-rejected", "gateway:port-unavailable", "gateway:token-missing",
        "contextLocked", "invalidContext", "moveInProgress",
        "notAwaitingLink", "noMove", "legacyGatewayPresent"
    ];
    /// <summary>
    /// Returns the reason only on an exact ordinal match with a listed entry; null and any other
    /// text yield null.
    /// </summary>
    public static string? ClosedReason(string? reason) => Reasons.Contains(reason, StringComparer.Ordinal) ? reason : null;
    /// <summary>
    /// Venue uses the storage and store list, Gateway uses the gateway list, and every other role
    /// gets no reason.
    /// </summary>
    public static string? ClosedReason(string? reason, ChannelRole role) => role switch
    {
        ChannelRole.Venue => ClosedReason(reason),
        ChannelRole.Gateway => GatewayReasons.Contains(reason, StringComparer.Ordinal) ? reason : null,
        _ => null
    };
    /// <summary>
    /// A gateway status must carry role "gateway" and none of the pairing, venue, enrollment or
    /// reservation fields; a venue status is accepted as it is, and any other role is rejected.
    /// </summary>
    internal bool RoleShaped(ChannelRole role) => role switch
    {
        ChannelRole.Venue => true,
        ChannelRole.Gateway => Role == "gateway" && PairingId is null && VenueId is null
            && VenueServerId is null && CredentialRevision is null && EnrollmentEpoch is null
            && VenueName is null && CompanyName is null && ServerName is null && ReservationExpiresUtc is null,
        _ => false
    };

    /// <summary>Maximum displayed user-selected name length, in UTF-16 code units.</summary>
    public const int MaxDisplayUnits = 64;

    /// <summary>Caps a user-selected name for display. A surrogate pair at the cut is
    /// dropped whole, so no lone surrogate is left behind.</summary>
    public static string? DisplayName(string? value)
    {
        if (value is null || value.Length <= MaxDisplayUnits) return value;
        // Keeps at most 63 units and appends the ellipsis, giving 64. Example: a 70-unit name
        // yields units 0 to 62 plus "…".
        var cut = MaxDisplayUnits - 1;
        // If the last kept unit, at index 62, is a high surrogate, its partner would be cut off,
        // so the cut moves to 62 units and the result is 63 units long.
        if (char.IsLowSurrogate(value[cut]) && char.IsHighSurrogate(value[cut - 1])) cut--;
        else if (char.IsHighSurrogate(value[cut - 1])) cut--;
        return value[..cut] + "…";
    }

    /// <summary>
    /// True when each name is null or within 64 units, the most DisplayName produces.
    /// </summary>
    internal bool DisplayCapped => (VenueName?.Length ?? 0) <= MaxDisplayUnits
        && (CompanyName?.Length ?? 0) <= MaxDisplayUnits
        && (ServerName?.Length ?? 0) <= MaxDisplayUnits;

}
