using System.Text;
using System.Text.Json;

namespace BelvoVio.LocalChannel;

/// <summary>The role's own operations as the role helper serves them on its Helper pipe (the setup
/// operations behind <see cref="HelperPairingOperations"/>): setContext is relayed to the role's
/// Control pipe as the administrator sends it and answered with the role's reply; setupStatus is
/// answered from the role's status. migrateGateway and removeRole have no handling anywhere and
/// answer refused.</summary>
public sealed class HelperSetupOperations(ChannelRole role, string committedServiceCommand, Func<PublishedChannel> readControlChannel,
    IInstalledImageTrust serviceTrust, IClosedTrace trace) : IChannelOperations
{
    public async Task<OperationResult> ExecuteAsync(string operation, JsonElement payload, ChannelSession session, CancellationToken cancellation)
    {
        switch (operation)
        {
            case "setContext":
                return await Relay(operation, JsonSerializer.SerializeToUtf8Bytes(payload), session, cancellation);
            case "setupStatus":
                var status = await Relay("status", Encoding.UTF8.GetBytes("{}"), session, cancellation);
                return status with { Setup = new SetupChannelStatus(session.AttemptId, status.Status.Phase, false) };
            default:
                return await Relay("status", Encoding.UTF8.GetBytes("{}"), session, cancellation) with { Outcome = "refused" };
        }
    }

    // One request on a new client of the role's Control pipe; a failure answers refused and degraded.
    private async Task<OperationResult> Relay(string operation, byte[] payload, ChannelSession session, CancellationToken cancellation)
    {
        try
        {
            await using var control = await WindowsChannelClient.ConnectService(role, PipeKind.Control, readControlChannel(),
                committedServiceCommand, session.AttemptId, cancellation, serviceTrust);
            using var reply = JsonDocument.Parse(await control.SendAsync(operation, payload, cancellation));
            return new OperationResult(reply.RootElement.GetProperty("outcome").GetString()!,
                reply.RootElement.GetProperty("status").Deserialize(ChannelJson.Default.ChannelStatus)!);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            trace.Record(operation + ":relay:" + ClosedToken.Of(failure), session.AttemptId);
            return new OperationResult("refused", new ChannelStatus(role.ToString().ToLowerInvariant(), "degraded"));
        }
    }
}
