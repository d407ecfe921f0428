using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Security;

namespace BelvoVio.Updater;

/// <summary>
/// The engine as the updater sees it: its state, predecessor and swaps are the updater's own
/// (<see cref="EngineInstall"/>); stopping, starting and the running role's process go through the
/// service manager (<see cref="RoleServiceControl"/>).
/// </summary>
public sealed class EnginePlatform(EngineInstall install, RoleServiceControl service) : IEnginePlatform
{
    private const string RootUser = "S-1-22-1-0";

    public EngineState Read() => install.Read();

    public void Commit(EngineState state) => install.Commit(state);

    public string CurrentHash => install.CurrentHash;

    public Task CaptureVerifiedPredecessorAsync(CancellationToken ct) => install.CaptureVerifiedPredecessorAsync(ct);

    public Task StopAndWaitForExitAsync(CancellationToken ct) => service.StopAndWaitForExitAsync(ct);

    public Task SwapAdmittedAsync(VerifiedVenueRelease release, CancellationToken ct) => install.SwapAdmittedAsync(release, ct);

    public Task StartAndVerifyAsync(CancellationToken ct) => service.StartAsync(ct);

    public Task RestoreVerifiedPredecessorAsync(string version, string hash, CancellationToken ct) =>
        install.RestoreVerifiedPredecessorAsync(version, hash, ct);

    /// <summary>
    /// The role's process (pid and start time) found through its Control pipe: verified when it is
    /// root's and runs the installed engine's image, its listener exclusive when the same process
    /// serves both its pipes; its heartbeat counts as acknowledged when it answers "status" with
    /// "ok", whose held reason is the external one.
    /// </summary>
    public async Task<EngineHealth> HealthAsync(CancellationToken ct)
    {
        if (service.Running() is not { } process)
            return new EngineHealth(0, 0, false, false, false, false, false, null!);
        var verified = process.Token.UserSid == RootUser && process.CommandLine.Contains(service.Image, StringComparison.Ordinal);
        JsonElement? status = null;
        try
        {
            status = await service.StatusAsync(ct);
        }
        catch (Exception e) when (e is ChannelRefusedException or IOException && !ct.IsCancellationRequested)
        {
        }
        var answered = status is { } reply && reply.GetProperty("outcome").GetString() == "ok";
        var held = answered && status!.Value.GetProperty("status").TryGetProperty("heldReason", out var reason)
            ? reason.GetString() : null;
        return new EngineHealth((int)process.Id, (ulong)process.CreationTime, process.Alive, verified, process.Alive,
            service.ServerOf("App") == process.Id, answered, held!);
    }
}
