/*
 * Decides which waiting session may run the one mutating operation, holding every piece of state
 * under the single Gate lock. A session registers with Wait under its binding nonce, a live Admin
 * control session approves it with Authorize by nonce and process id, and the approved session
 * then calls Burn to consume the approval and take the mutation slot. The mutation ends with
 * ReleaseMutation, and CommitContext may change the revision before that. ChangeContext refuses
 * while a mutation runs, and both context changes drop the approval and every waiter.
 */
using System;
using System.Collections.Generic;

namespace BelvoVio.LocalChannel;

/// <summary>The Server-owned decision core: install context revision, waiting sessions,
/// one-shot approval consumption and the single mutating operation. Exactly one session may hold
/// the approval and at most one mutating operation may run. Removing the approved session or
/// changing the context clears the approval.</summary>
public sealed partial class ChannelAuthority
{
    internal readonly object Gate = new();
    private readonly Dictionary<string, ChannelSession> waiting = new(StringComparer.Ordinal);
    private ChannelSession? authorized;
    private string? authorizedOperation;
    private Guid? authorizedRevision;
    private bool mutating;
    private int connections;

    internal bool EnterConnection()
    {
        lock (Gate)
        {
            // At most four connections are counted at once, so a fifth caller gets false rather
            // than blocking.
            if (connections >= 4)
                return false;
            connections++;
            return true;
        }
    }

    internal void LeaveConnection() { lock (Gate) connections--; }
    internal bool EnterMutation()
    {
        lock (Gate)
        {
            // This takes the mutation slot directly, without any approval, and returns false
            // instead of waiting when the slot is held.
            if (mutating)
                return false;
            mutating = true;
            return true;
        }
    }

    public Guid InstallationId { get; }
    public Guid ContextRevision { get; private set; }
    internal System.TimeProvider Clock { get; }

    internal void Wait(ChannelSession session)
    {
        lock (Gate)
        {
            // Dictionary.Add throws on a nonce that is already present, so only one session can
            // wait under a given nonce.
            if (waiting.Count >= 4)
                throw new ChannelRefusedException("refused");
            waiting.Add(session.BindingNonce, session);
        }
    }

    internal bool Authorize(ChannelSession control, uint pid, string nonce, Guid? revision, string operation)
        => Authorize(control, pid, nonce, revision, operation, out _);

    // `why` names the exact conjunct that refused.
    internal bool Authorize(ChannelSession control, uint pid, string nonce, Guid? revision, string operation, out string why)
    {
        lock (Gate)
        {
            why = "authorize:session";
            if (!control.Live || control.Kind != PipeKind.Control || control.Peer != PeerKind.Admin)
                return false;
            why = "authorize:op";
            if (!ChannelPolicy.BoundOperation(operation) || !ChannelPolicy.RoleOperation(control.Role, operation))
                return false;
            // A null revision is accepted only for "checkPair". Any other revision must be
            // non-empty and equal ContextRevision. For example, "checkPair" with null passes, any
            // other operation with null fails as revisionNull, and a non-empty revision sent
            // before any context exists fails as serviceHasNoContext.
            if (revision is null ? operation != "checkPair" : revision == Guid.Empty || ContextRevision != revision)
            {
                why = revision is null ? "authorize:revisionNull"
                    : revision == Guid.Empty ? "authorize:revisionEmpty"
                    : ContextRevision == Guid.Empty ? "authorize:serviceHasNoContext"
                    : "authorize:revisionStale";
                return false;
            }
            why = "authorize:outstanding";
            // Only one approval can be outstanding. Further Authorize calls fail until Burn,
            // Remove or a context change clears it.
            if (authorized is not null)
                return false;
            why = "authorize:mutating";
            if (mutating)
                return false;
            why = "authorize:noWaiting";
            if (!waiting.TryGetValue(nonce, out var waiter))
                return false;
            why = "authorize:waitingDead";
            if (!waiter.Live)
                return false;
            why = "authorize:pidMismatch";
            if (waiter.ProcessId != pid)
                return false;
            why = "";
            authorized = waiter;
            authorizedOperation = operation;
            authorizedRevision = revision;
            return true;
        }
    }

    internal bool Burn(ChannelSession session, string operation) => Burn(session, operation, out _);
    internal bool Burn(ChannelSession session, string operation, out string why)
    {
        lock (Gate)
        {
            // Every kind of refusal as its own branch, so a stale approval is told apart from a changed context.
            why = authorized is null ? "burn:noApproval" : !ReferenceEquals(authorized, session) ? "burn:otherSession"
                : !session.Live ? "burn:dead"
                : mutating ? "burn:mutating"
                : authorizedOperation != operation ? "burn:opMismatch"
                : (authorizedRevision is null ? operation != "checkPair" : authorizedRevision != ContextRevision) ? "burn:revisionStale"
                : "";
            // The checks run in a fixed order and `why` names the first one that fails, while an
            // empty string means every check passed. An approval bound to a non-null revision
            // stays valid only while ContextRevision still equals that revision.
            if (why.Length > 0)
                return false;
            // One critical section consumes the revision-bound approval and admits the operation.
            ClearAuthorization();
            // The consumed session leaves the waiting set, so it cannot be approved again without
            // another Wait.
            waiting.Remove(session.BindingNonce);
            mutating = true;
            return true;
        }
    }

    private void ClearAuthorization()
    { authorized = null; authorizedOperation = null; authorizedRevision = null; }
    internal void ReleaseMutation() { lock (Gate) mutating = false; }
    internal void Remove(ChannelSession session)
    {
        lock (Gate)
        {
            // Only this session's own entry leaves; another session waiting under the same nonce stays.
            if (session.BindingNonce is not null && waiting.TryGetValue(session.BindingNonce, out var waiter) && ReferenceEquals(waiter, session))
                waiting.Remove(session.BindingNonce);
            // Dropping the removed session's approval frees the single approval for another
            // waiter.
            if (ReferenceEquals(authorized, session))
                ClearAuthorization();
        }
    }
    internal void CommitContext(Guid revision)
    {
        lock (Gate)
        {
            // A revision can only be committed while a mutation holds the slot. Clearing the
            // waiting set makes every session Wait again under the new context.
            if (!mutating || revision == Guid.Empty)
                throw new ChannelRefusedException("refused");
            ContextRevision = revision;
            ClearAuthorization();
            waiting.Clear();
        }
    }

    public void ChangeContext(Guid revision)
    {
        lock (Gate)
        {
            // This is the counterpart of CommitContext for changes made outside a mutation, and it
            // is refused while one is running.
            if (revision == Guid.Empty || mutating)
                throw new ChannelRefusedException("refused");
            ContextRevision = revision;
            ClearAuthorization();
            waiting.Clear();
        }
    }
}
