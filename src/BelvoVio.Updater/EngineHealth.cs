/*
 * Holds a record with a process's health check results, plus a probe that reports API reachability
 * as unknown without doing any work.
 */
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelvoVio.Server.Core;

namespace BelvoVio.Updater;

public sealed record EngineHealth(
    int ProcessId, ulong ProcessCreatedFileTime, bool Running, bool ImageAndTokenVerified,
    bool LocalChecks, bool ExclusiveListener, bool HeartbeatAcknowledged, string ExternalReason
);

public sealed class UnknownApiProbe : IUpdaterApiProbe
{
    public static readonly UnknownApiProbe Instance = new();
    /// <summary>
    /// Returns an already-completed task and ignores the token, so cancelling it has no effect.
    /// </summary>
    public Task<ApiReachability> ProbeAsync(CancellationToken ct) => Task.FromResult(ApiReachability.Unknown);
}
