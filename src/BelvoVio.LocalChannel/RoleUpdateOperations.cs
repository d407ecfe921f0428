using System.Text.Json;

namespace BelvoVio.LocalChannel;

/// <summary>
/// The role's side of the updater's Control-pipe operations, in front of the role's other
/// operations: readUpdateAuthority relays the signed commands the role holds (oldest first, as many
/// as fit one frame); prepareForUpdate answers ok, or refused with heldReason liveSale when a live
/// sale holds the update (nothing tells this role of a live sale, so none does); resume answers ok.
/// Each answer carries the role's status.
/// </summary>
public sealed class RoleUpdateOperations(IChannelOperations role, UpdateAuthorityRelay relay) : IChannelOperations
{
    private static readonly JsonElement NoPayload = JsonDocument.Parse("{}").RootElement.Clone();

    // The reply's frame around its status: schema, session, request and outcome.
    private static readonly int ReplyFrame = JsonSerializer.SerializeToUtf8Bytes(
        new EnvelopeReply(2, Guid.Empty, Guid.Empty, "ok", NoPayload), ChannelJson.Default.EnvelopeReply).Length - 2;

    public async Task<OperationResult> ExecuteAsync(string operation, JsonElement payload, ChannelSession session, CancellationToken cancellation)
    {
        if (operation is not ("readUpdateAuthority" or "prepareForUpdate" or "resume"))
            return await role.ExecuteAsync(operation, payload, session, cancellation);
        var status = (await role.ExecuteAsync("status", NoPayload, session, cancellation)).Status;
        switch (operation)
        {
            case "readUpdateAuthority":
                return new OperationResult("ok", status) { Authority = new UpdateAuthorityStatus(relay.Relay(Fits)) };
            case "prepareForUpdate":
                var request = ChannelWire.PrepareForUpdate(payload);
                return request.HoldsDuringLiveSale(liveSale: false)
                    ? new OperationResult("refused", status with { HeldReason = "liveSale" })
                    : new OperationResult("ok", status);
            default:
                return new OperationResult("ok", status);
        }
    }

    private static bool Fits(IReadOnlyList<RelayedUpdateCommand> commands) => ReplyFrame + JsonSerializer.SerializeToUtf8Bytes(
        new UpdateAuthorityStatus(commands), ChannelJson.Default.UpdateAuthorityStatus).Length <= ChannelWire.MaxFrame;
}
