/*
 * Routes service-channel operations for the venue pairing service. Every call must come from a
 * live venue session for this installation. Status is answered directly, and other non-pairing
 * names go to the optional role registry. Pairing payloads are reserialized to bytes and passed to
 * PairingService with a BoundSession that re-checks the binding whenever the service asks for the
 * peer. Each answer is mapped into an OperationResult whose outcome and ChannelStatus come from a
 * LocalEnrollmentStatus.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.LocalChannel;

namespace BelvoVio.Venue.Pairing;

/// Fixed pairing operations for the server's service channel pipe: status,
/// pair, checkPair, confirmPair. Every other operation name is passed to an
/// optional role registry; absent it, Execute answers refused directly.
public sealed class PairingChannelOperations : IChannelOperations
{
    private readonly PairingService service;
    private readonly PairingOptions options;
    private readonly IChannelOperations? roleOperations;

    public PairingChannelOperations(PairingService service, PairingOptions options, IChannelOperations? roleOperations = null)
    {
        this.service = service;
        this.options = options;
        this.roleOperations = roleOperations;
    }

    public async Task<OperationResult> ExecuteAsync(string operation, JsonElement payload,
        ChannelSession session, CancellationToken cancellation)
    {
        // Server-service-channel only; never a client or user pipe.
        if (session.Role != ChannelRole.Venue || session.InstallationId != options.InstallationId
            || !session.Live)
        {
            Note(operation, session.Live ? "session" : "sessionNotLive");
            return Refused();
        }
        if (operation == "status")
        {
            var status = service.ReadLocalStatus();
            // The waiting phases answer ok even though their PairingResult is not Enrolled, so
            // normal progress is not reported as refused.
            return Result(status) with
            {
                Outcome = status.Phase is "awaitingInvitation" or "consuming" or "awaitingConfirmation"
                    ? "ok"
                    : Outcome(status.Result)
            };
        }
        if (operation is not ("pair" or "checkPair" or "confirmPair"))
        {
            // Non-pairing names are delegated before the binding check below and without a trace
            // note, so that check does not apply to them.
            return roleOperations is { } registry
                ? await registry.ExecuteAsync(operation, payload, session, cancellation)
                : Refused();
        }
        // ExecutingBound must name this exact operation, so a session bound for checkPair cannot
        // run confirmPair.
        if (session.ExecutingBound != operation || session.Kind != PipeKind.App
            || session.Peer != PeerKind.App)
        {
            Note(operation, "notBound");
            return Refused();
        }
        // Invitation and proof bytes stay process-local; the serialization
        // buffer is cleared once the payload has been copied out.
        using var plain = new System.IO.MemoryStream();
        using (var writer = new Utf8JsonWriter(plain))
        {
            payload.WriteTo(writer);
        }
        // ToArray makes the copy handed to the service. GetBuffer exposes the stream's whole
        // internal array, which is then zeroed, including any capacity beyond the written length.
        var bytes = plain.ToArray();
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(plain.GetBuffer());
        var boundSession = new BoundSession(session, options, operation);
        if (operation == "pair")
        {
            // The phase follows the outcome for unconfirmed and enrolled; any other outcome
            // reports awaitingInvitation.
            var result = await service.HandleAsync(bytes, boundSession, cancellation, session.Remaining);
            return Result(new LocalEnrollmentStatus(
                result.Outcome == PairingOutcome.Unconfirmed ? "unconfirmed"
                : result.Outcome == PairingOutcome.Enrolled ? "enrolled" : "awaitingInvitation",
                result));
        }
        var local = operation == "checkPair"
            ? await service.CheckAsync(bytes, boundSession, session.Remaining, cancellation)
            : await service.ConfirmAsync(bytes, boundSession, session.Remaining, cancellation);
        return Result(local) with
        {
            Outcome = local.Phase == "awaitingConfirmation" && operation == "checkPair"
                ? "ok"
                : Outcome(local.Result)
        };
    }

    /// <summary>
    /// Refusals carry a fixed degraded status and no ids, so they reveal nothing about the
    /// enrollment.
    /// </summary>
    private static OperationResult Refused() => new("refused", new ChannelStatus("venue", "degraded"));

    // Operational trace for every refused pairing operation on this pipe:
    // the operation and a reason, never credentials or payload. Recording
    // failure must not change the answer, so it is swallowed.
    private void Note(string operation, string why)
    {
        try
        {
            // Names outside the four pairing operations are recorded as "op", so arbitrary
            // caller-supplied strings do not reach the trace.
            service.Trace?.Record((operation is "status" or "pair" or "checkPair"
                or "confirmPair" ? operation : "op") + ":refused:" + why);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    // Mixed outcomes for an authenticated local session. Unconfirmed and
    // refused are deliberately different, so the user interface can say how
    // to recover.
    private static string Outcome(PairingResult result) => result.Outcome switch
    {
        PairingOutcome.Enrolled => "ok",
        PairingOutcome.Unconfirmed => "unconfirmed",
        _ => "refused"
    };

    private static OperationResult Result(LocalEnrollmentStatus status)
    {
        var result = status.Result;
        var confirmation = status.Confirmation;
        // Ids prefer the confirmation's values and fall back to the result's.
        // ReservationExpiresUtc falls back to RetryAfterUtc when there is no confirmation.
        return new OperationResult(Outcome(result),
            new ChannelStatus("venue", status.Phase,
                confirmation?.PairingId ?? result.PairingId,
                confirmation?.VenueId ?? result.VenueId,
                result.VenueServerId,
                result.CredentialRevision,
                result.EnrollmentEpoch,
                VenueName: ChannelStatus.DisplayName(confirmation?.VenueName),
                CompanyName: ChannelStatus.DisplayName(confirmation?.CompanyName),
                ServerName: ChannelStatus.DisplayName(confirmation?.ServerName),
                ReservationExpiresUtc: confirmation?.ReservationExpiresUtc ?? status.RetryAfterUtc));
    }

    /// <summary>
    /// The IPairingSession given to the service. It re-checks the channel on each ReadCurrent, so
    /// if the binding, pipe, peer, role or installation changes mid-call, the service sees null
    /// instead of a peer.
    /// </summary>
    private sealed class BoundSession : IPairingSession
    {
        private readonly ChannelSession channel;
        private readonly PairingOptions options;
        private readonly string operation;

        public BoundSession(ChannelSession channel, PairingOptions options, string operation)
        {
            this.channel = channel;
            this.options = options;
            this.operation = operation;
        }

        public PairingPeer? ReadCurrent()
        {
            if (channel.ExecutingBound != operation || channel.Kind != PipeKind.App
                || channel.Peer != PeerKind.App || channel.Role != ChannelRole.Venue
                || channel.InstallationId != options.InstallationId)
            {
                return null;
            }
            // When the checks pass, it reports a fixed peer description with all three
            // verification flags true and ids taken from options, not from the channel.
            return new PairingPeer(options.InstallationId, options.DesktopInstallationId,
                PairingOptions.ServiceName, options.ServiceSid, MutuallyAuthenticated: true,
                CurrentLocalAdministrator: true, InstalledServiceProcessVerified: true);
        }
    }
}
