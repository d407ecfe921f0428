using System.Text.Json;

namespace BelvoVio.Updater;

/// <summary>
/// The updater's start before its loops: the service manager hears start-pending and running; an
/// engine swap the journal records as unfinished (or an apply claimed but not brought to probation)
/// is reconciled with the role stopped, and the role is started again from <c>engine/current/</c>.
/// The boot pass is kept in <c>&lt;data-dir&gt;/updater/boot-pass.json</c>.
/// </summary>
public sealed class UpdaterBootRecovery(string dataDirectory, EngineInstall install, RoleServiceControl service, IBootClock clock)
    : IBootRecoveryPlatform
{
    public string BootPassPath => Path.Combine(dataDirectory, "updater", "boot-pass.json");

    public bool RecoveryNeeded => install.Journal is not null || install.Read().Phase == "applying";

    public void StartPending(int checkpoint, int waitHintMilliseconds) => service.StartPending(checkpoint, waitHintMilliseconds);

    public Task StopRoleAndWaitForExitAsync(CancellationToken ct) => service.StopAndWaitForExitAsync(ct);

    public async Task ReconcileVerifiedJournalAsync(CancellationToken ct)
    {
        var journal = install.ReconcileJournal();
        var state = install.Read();
        if (journal is { Operation: "restore" })
        {
            // A rollback's restore finished here: the predecessor runs, as RollbackAsync would record.
            state = state with { RunningVersion = journal.Version, RollbackUsed = true };
            install.Commit(state);
            await service.StartAsync(ct);
            install.Commit(state with { Phase = "committed" });
            return;
        }
        if (state.Phase == "applying")
        {
            // The claimed release is current once its swap completed (a journal, or a tree that is no
            // longer the captured predecessor); probation then starts as after a completed apply.
            var swapped = journal is { Operation: "swap" } || install.CurrentHash != state.PredecessorSha256;
            var now = clock.Milliseconds;
            install.Commit(swapped
                ? state with
                {
                    RunningVersion = state.HighestAdmittedVersion, Phase = "probation", ProbationBootId = clock.BootId,
                    ProbationStartedMilliseconds = now, LastCheckMilliseconds = now, ProbationAccruedMilliseconds = 0,
                    UnackedAccruedMilliseconds = 0, StablePid = 0, StableCreatedFileTime = 0, StableSinceMilliseconds = now,
                }
                : state with { Phase = "committed" });
        }
        await service.StartAsync(ct);
    }

    public void CommitBootPass(BootPass marker) =>
        EngineInstall.Write(BootPassPath, JsonSerializer.SerializeToUtf8Bytes(marker, UpdateJsonContext.Default.BootPass));

    public void Running() => service.UpdaterRunning();
}
