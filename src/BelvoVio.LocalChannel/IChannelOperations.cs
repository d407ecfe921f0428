using System.Text.Json;

namespace BelvoVio.LocalChannel;

/// <summary>The operations served on one pipe. ChannelSession hands each admitted request here
/// after its policy, payload shape and approval checks.</summary>
public interface IChannelOperations
{
    Task<OperationResult> ExecuteAsync(string operation, JsonElement payload, ChannelSession session, CancellationToken cancellation);
}
