using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Server.Stubs;

namespace BelvoVio.Updater;

/// <summary>
/// The role's Control pipe as the updater's peer: one connection a request, to the pipe the role
/// publishes in its data dir (channel.json), its server checked as the role's service. The live
/// windows and cloud time stay with the updater: the channel's prepareForUpdate carries the attempt,
/// the budget and, for a security fix, securityFix.
/// </summary>
public sealed class RoleUpdateControl(ServerRole role, string roleDataDirectory) : IRoleUpdateControl
{
    private readonly ChannelRole channelRole = Enum.Parse<ChannelRole>(role.ToString());

    /// <summary>The role's reply: {"commands":[{"signed":"&lt;base64 of the signed command&gt;","ageMilliseconds":n}, ...]}.</summary>
    public async Task<IReadOnlyList<RelayedCommand>> ReadUpdateAuthorityAsync(CancellationToken cancellationToken)
    {
        using var reply = await SendAsync("readUpdateAuthority", new { }, cancellationToken);
        if (reply.RootElement.GetProperty("outcome").GetString() != "ok") throw new UpdateRefused("authorityUnknown");
        return [.. reply.RootElement.GetProperty("status").GetProperty("commands").EnumerateArray().Select(command => new RelayedCommand(
            Convert.FromBase64String(command.GetProperty("signed").GetString()!), command.GetProperty("ageMilliseconds").GetUInt64()))];
    }

    public Task<string> PrepareForUpdateAsync(Guid attemptId, int applyBudgetSeconds, IReadOnlyList<LiveWindow> windows,
        DateTimeOffset cloudUtc, CancellationToken cancellationToken) =>
        PrepareAsync(new { updateAttemptId = attemptId, applyBudgetSeconds }, cancellationToken);

    public Task<string> PrepareForSecurityFixAsync(Guid attemptId, int applyBudgetSeconds, IReadOnlyList<LiveWindow> windows,
        DateTimeOffset cloudUtc, CancellationToken cancellationToken) =>
        PrepareAsync(new { updateAttemptId = attemptId, applyBudgetSeconds, securityFix = true }, cancellationToken);

    public async Task ResumeAsync(CancellationToken cancellationToken)
    {
        using var reply = await SendAsync("resume", new { }, cancellationToken);
        if (reply.RootElement.GetProperty("outcome").GetString() != "ok") throw new UpdateRefused("busy");
    }

    // "ok", or the reason the role holds the update (liveSale, busy, migrationOpen) from its status.
    private async Task<string> PrepareAsync(object payload, CancellationToken cancellationToken)
    {
        using var reply = await SendAsync("prepareForUpdate", payload, cancellationToken);
        var root = reply.RootElement;
        return root.GetProperty("outcome").GetString() == "ok" ? "ok"
            : root.GetProperty("status").TryGetProperty("heldReason", out var held) && held.ValueKind == JsonValueKind.String
                ? held.GetString()! : "refused";
    }

    private async Task<JsonDocument> SendAsync(string operation, object payload, CancellationToken cancellationToken)
    {
        var channel = new PublishedChannelFile(roleDataDirectory).Read(PipeKind.Control);
        // The role's registered command is the service manager's to give; off Windows the server is
        // checked by its process (root's, its image trusted) instead.
        await using var client = await WindowsChannelClient.ConnectService(channelRole, PipeKind.Control, channel, "",
            Guid.NewGuid(), cancellationToken, new InstalledImageTrust());
        return JsonDocument.Parse(await client.SendAsync(operation, JsonSerializer.SerializeToUtf8Bytes(payload), cancellationToken));
    }
}
