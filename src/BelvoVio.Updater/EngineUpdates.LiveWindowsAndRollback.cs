namespace BelvoVio.Updater;

public sealed partial class EngineUpdates
{
    /// <summary>
    /// Adds the signed live windows to the saved ones, drops windows that ended before cloudUtc and
    /// keeps the MaxSavedWindows earliest. During probation the cloud time is also taken as the
    /// anchor, counting the probation time accrued since the last check.
    /// </summary>
    public void MergeLiveWindows(IReadOnlyList<LiveWindow> windows, DateTimeOffset cloudUtc)
    {
        var state = this.engine.Read();
        var saved = state.LiveWindows ?? [];
        var merged = saved.Concat(windows)
            .Where(w => w.EndUtc >= cloudUtc)
            .Distinct()
            .OrderBy(w => w.StartUtc).ThenBy(w => w.EndUtc)
            .Take(MaxSavedWindows)
            .ToArray();
        var now = this.bootClock.Milliseconds;
        var anchor = state is { Phase: "probation" } && state.ProbationBootId == this.bootClock.BootId
            && now >= state.LastCheckMilliseconds;
        if (!anchor && merged.SequenceEqual(saved))
        {
            return;
        }
        state = state with { LiveWindows = merged };
        this.engine.Commit(anchor ? Anchored(state, cloudUtc, now - state.LastCheckMilliseconds) : state);
    }

    /// <summary>
    /// Returns to the verified predecessor. A binary-caused rollback quarantines the failed
    /// version; any other one records a cloud rollback for it, which limits automatic
    /// readmission. Without a usable predecessor the engine is left for recovery.
    /// </summary>
    private async Task RollbackAsync(bool binaryCaused, CancellationToken ct)
    {
        var state = this.engine.Read();
        if (!this.RollbackPossible(state, binaryCaused))
        {
            // A settled engine with nothing to go back to keeps running as it is.
            if (state.Phase is "idle" or "committed")
            {
                throw new UpdateRefused("recoveryFailed");
            }
            this.engine.Commit(state with { Phase = "recoveryRequired", CloudCausedRecovery = false });
            return;
        }
        var failed = state.RunningVersion;
        var now = this.bootClock.Milliseconds;
        var previous = (state.CloudRollbacks ?? []).FirstOrDefault(r => r.Version == failed);
        // The intent is committed first: until the predecessor runs, the engine needs recovery.
        state = state with
        {
            Phase = "recoveryRequired",
            CloudCausedRecovery = false,
            HeldReason = null,
            DrainHeld = false,
            QuarantinedVersions = binaryCaused && !state.QuarantinedVersions.Contains(failed)
                ? [.. state.QuarantinedVersions, failed]
                : state.QuarantinedVersions,
            CloudRollbacks = binaryCaused
                ? state.CloudRollbacks ?? []
                : [.. (state.CloudRollbacks ?? []).Where(r => r != previous),
                    new EngineCloudRollback(failed, (previous?.Count ?? 0) + 1,
                        previous?.AutomaticReadmissionUsed ?? false, this.bootClock.BootId, now)],
        };
        this.engine.Commit(state);
        await this.engine.StopAndWaitForExitAsync(ct);
        await this.engine.RestoreVerifiedPredecessorAsync(state.PredecessorVersion, state.PredecessorSha256, ct);
        state = state with { RunningVersion = state.PredecessorVersion, RollbackUsed = true };
        this.engine.Commit(state);
        await this.engine.StartAndVerifyAsync(ct);
        this.engine.Commit(state with { Phase = "committed" });
    }
}
