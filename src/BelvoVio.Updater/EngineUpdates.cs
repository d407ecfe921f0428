/*
 * Drives an engine update through admission, install, probation and rollback, keeping its
 * decisions in an EngineState record that is read from and committed back to the engine platform.
 * ApplyAsync checks admission and readmission, persists an "applying" claim, swaps the binary and
 * starts a probation timed by the boot clock. CheckProbationAsync is then called repeatedly to
 * accrue probation time and to commit, hold or end the attempt. Ending goes through EndAsync,
 * which rolls back at once for binary-caused failures; for other failures it first needs
 * authenticated cloud time or a safe lower bound, a window clear of live windows and, optionally,
 * a role drain. Monotonic times are compared only within one boot id, and a new boot restarts the
 * in-boot timers.
 */
namespace BelvoVio.Updater;

using System.Text.Json;
using BelvoVio.Server.Core.Security;

public sealed partial class EngineUpdates(
    IEnginePlatform platform,
    IBootClock clock,
    IUpdaterCloudTime downloadsOrigin,
    IUpdaterApiProbe? apiProbe = null,
    IRoleUpdateControl? role = null)
{
    /// <summary>
    /// Holds all persisted update state. Every decision here reads a full EngineState and commits a
    /// whole new record built with `with`, so a commit made from a stale copy would overwrite newer
    /// fields.
    /// </summary>
    private IEnginePlatform engine = platform;

    /// <summary>
    /// Gives a boot id plus milliseconds since boot. Readings from different boot ids are never
    /// subtracted; a changed id or a value that went backwards restarts the timers instead.
    /// </summary>
    private IBootClock bootClock = clock;
    /// <summary>
    /// Supplies time samples for IndependentCloudTimeAsync, and a successful read also counts as
    /// proof that the origin is reachable in OriginReachableAsync.
    /// </summary>
    private IUpdaterCloudTime cloudTime = downloadsOrigin;

    /// <summary>
    /// Optional. When null, a rollback that is not binary-caused skips the drain and resume steps
    /// in EndAsync.
    /// </summary>
    private IRoleUpdateControl? roleControl = role;

    /// <summary>
    /// The readmission wait is one hour of same-boot time; the rollback budget is 20 minutes,
    /// passed on as the window a rollback may take.
    /// </summary>
    public const ulong ReadmissionWaitMilliseconds = 3600000UL;
    public const int RollbackBudgetSeconds = 1200;

    /// <summary>
    /// Probation lasts 10 minutes, a process must stay stable for 2 minutes, the ceiling is 24
    /// hours of accrued probation, and each check credits at most 2 minutes of unacknowledged time.
    /// </summary>
    public const ulong ProbationMilliseconds = 600000UL;
    public const ulong StableMilliseconds = 120000UL;
    public const ulong CeilingMilliseconds = 86400000UL;
    public const ulong MaxCreditPerCheckMilliseconds = 120000UL;
    /// <summary>
    /// Used when no probe is passed in.
    /// </summary>
    private readonly IUpdaterApiProbe api = apiProbe ?? UnknownApiProbe.Instance;

    public const int MaxSavedWindows = 16;

    public string Phase => this.engine.Read().Phase;

    /// <summary>
    /// True only while a probation is held with its drain flag set, which EndAsync leaves behind
    /// when it cannot drain roles; only then may ApplyAsync replace the running candidate.
    /// </summary>
    public bool AcceptsFixForward => IsFixForward(this.engine.Read());

    private static bool IsFixForward(EngineState? state) =>
        state is { Phase: "probation", DrainHeld: true };

    public ServiceUpdateReport? ServiceUpdate => this.engine.Read().ServiceUpdate;

    /// <summary>
    /// Builds the status from stored state alone. A service update counts as offered while applying
    /// or in probation, and as consumed once the phase is committed or recoveryRequired and a
    /// different version is running. The held-until time is computed only for a live-sale hold when
    /// the caller supplies cloud time.
    /// </summary>
    public EngineStatusFields StatusFields(DateTimeOffset? cloudUtc)
    {
        var state = this.engine.Read();
        var service = state.ServiceUpdate;
        var offering = service is not null &&
            state.Phase is "applying" or "probation";
        var consumed = service is not null &&
            state.Phase is "committed" or "recoveryRequired" &&
            state.RunningVersion != service.Version;
        var heldUntil = state is { Phase: "probation", HeldReason: "liveSale" } &&
            cloudUtc is { } now
            ? CommandFreshness.HeldUntil(now, RollbackBudgetSeconds, state.LiveWindows ?? [])
            : null;
        return new EngineStatusFields(
            heldUntil,
            offering && service!.SecurityFix,
            offering ? service!.Version : null,
            offering ? service!.StartedUtc : null,
            consumed ? service!.Version : null);
    }

    public bool RollbackPossibleAfterApply(string engineSecurityFloor) =>
        RollbackPossibleAfterApply(this.engine.Read(), Versions.Engine(engineSecurityFloor));

    /// <summary>
    /// Finds the version a rollback would return to if an apply ran now. A fix-forward keeps the
    /// predecessor already recorded, so the failing candidate never becomes the rollback target;
    /// otherwise the running version becomes the predecessor. That version must meet the floor,
    /// must not be quarantined, and fewer than 8 versions may be quarantined.
    /// </summary>
    private static bool RollbackPossibleAfterApply(
        EngineState old,
        Version floor)
    {
        var predecessor = IsFixForward(old)
            ? old.PredecessorVersion
            : old.RunningVersion;
        return predecessor is not null && Versions.Engine(predecessor) >= floor &&
            !old.QuarantinedVersions.Contains(predecessor) &&
            old.QuarantinedVersions.Length < 8;
    }

    // Diagnostic only.
    public Exception? LastDrainFailure { get; private set; }

    /// <summary>
    /// Pairs an authenticated cloud time with the probation time accrued at that moment, so later
    /// accrual can be added to it in CloudTimeLowerBound.
    /// </summary>
    private static EngineState Anchored(
        EngineState state,
        DateTimeOffset cloudUtc,
        ulong pendingMilliseconds = 0) => state with
    {
        CloudTimeAnchorUtc = cloudUtc,
        CloudTimeAnchorAccruedMilliseconds =
            state.ProbationAccruedMilliseconds + pendingMilliseconds,
    };

    /// <summary>
    /// Real time passes at least as fast as accrued probation time, which gets no credit across
    /// reboots. Example: anchor 12:00:00 at 60000 ms accrued and 180000 ms accrued now gives a
    /// bound of 12:02:00. There is no bound when no anchor exists or when accrual is below the
    /// anchor value.
    /// </summary>
    private static DateTimeOffset? CloudTimeLowerBound(EngineState state) =>
        state.CloudTimeAnchorUtc is { } anchor &&
        state.ProbationAccruedMilliseconds >= state.CloudTimeAnchorAccruedMilliseconds
            ? anchor.AddMilliseconds(
                state.ProbationAccruedMilliseconds - state.CloudTimeAnchorAccruedMilliseconds)
            : null;

    public void RequireReadmissible(
        VerifiedVenueRelease release,
        bool explicitRetry) =>
        RequireReadmissible(this.engine.Read(), release.Version.ToString(), explicitRetry, out _);

    /// <summary>
    /// Throttles re-admission of a version that a cloud rollback removed. Entries below the highest
    /// admitted version are discarded. With no entry for this version, or on an explicit retry,
    /// admission goes ahead. Otherwise an entry that already used its automatic readmission is
    /// refused outright. An entry from another boot, or from a clock that went backwards, is
    /// restamped to the current boot and persisted before refusing, which restarts the one-hour
    /// wait. The returned array is the pruned list ApplyAsync builds on.
    /// </summary>
    private EngineCloudRollback[] RequireReadmissible(
        EngineState old,
        string version,
        bool explicitRetry,
        out EngineCloudRollback? previous)
    {
        var active = (old.CloudRollbacks ?? [])
            .Where(r => Versions.Engine(r.Version) >= Versions.Engine(old.HighestAdmittedVersion))
            .ToArray();
        var found = previous = active.FirstOrDefault(r => r.Version == version);
        if (found is null || explicitRetry)
        {
            return active;
        }
        if (found.AutomaticReadmissionUsed)
        {
            // Only explicit owner action clears this exactly-once handoff.
            throw new UpdateRefused("healthFailed");
        }
        if (found.BootId != this.bootClock.BootId || this.bootClock.Milliseconds < found.AtMilliseconds)
        {
            this.engine.Commit(old with
            {
                CloudRollbacks = active.Where(r => r != found)
                    .Append(found with
                    {
                        BootId = this.bootClock.BootId,
                        AtMilliseconds = this.bootClock.Milliseconds,
                    })
                    .ToArray(),
            });
            throw new UpdateRefused("busy");
        }
        if (this.bootClock.Milliseconds - found.AtMilliseconds < ReadmissionWaitMilliseconds)
        {
            throw new UpdateRefused("busy");
        }
        return active;
    }

    public void RequireAdmissible(
        VerifiedVenueRelease release,
        InventoryBinary inventoryPin,
        string engineSecurityFloor) =>
        RequireAdmissible(
            this.engine.Read(),
            release,
            inventoryPin,
            Versions.Engine(engineSecurityFloor));

    /// <summary>
    /// Any single failed condition refuses with trustRefused. The release must match the inventory
    /// pin's version and hash, be strictly newer than the running version, and not be below the
    /// highest admitted version or the stored floor. The new floor may not lower the stored floor
    /// or exceed the release, and quarantined versions never pass. Example: with 2.1 running and
    /// 2.3 admitted earlier, 2.2 is refused.
    /// </summary>
    private static void RequireAdmissible(
        EngineState old,
        VerifiedVenueRelease release,
        InventoryBinary inventoryPin,
        Version floor)
    {
        if (release.Version.ToString() != inventoryPin.Version ||
            release.Sha256 != inventoryPin.Sha256 ||
            release.Version < Versions.Engine(old.HighestAdmittedVersion) ||
            release.Version <= Versions.Engine(old.RunningVersion) ||
            release.Version < Versions.Engine(old.SecurityFloor) ||
            floor > release.Version ||
            floor < Versions.Engine(old.SecurityFloor) ||
            old.QuarantinedVersions.Contains(release.Version.ToString()))
        {
            throw new UpdateRefused("trustRefused");
        }
    }

    public EngineRollbackReport[] CloudRollbackReport =>
        (this.engine.Read().CloudRollbacks ?? [])
            .Select(r => new EngineRollbackReport(
                r.Version, r.Count, r.AutomaticReadmissionUsed))
            .ToArray();

    // Diagnostic only.
    public Exception? LastResumeFailure { get; private set; }

    /// <summary>
    /// Installs a release in a fixed order: checks, claim commit, predecessor capture, stop, swap,
    /// probation commit, start. Only idle, committed or fix-forward states may start. During a live
    /// window only a security fix that keeps rollback possible is accepted. Throws UpdateRefused
    /// before any commit when a check fails.
    /// </summary>
    public async Task ApplyAsync(
        VerifiedVenueRelease release,
        InventoryBinary inventoryPin,
        string engineSecurityFloor,
        Guid attemptId,
        CancellationToken ct,
        IReadOnlyList<LiveWindow>? liveWindows = null,
        bool explicitRetry = false,
        DateTimeOffset? cloudUtc = null)
    {
        var state = this.engine.Read();
        var floor = Versions.Engine(engineSecurityFloor);
        var firstInstall = state.Phase is "idle" or "committed";
        var firstCandidateReplacement = IsFixForward(state);
        if (!firstInstall && !firstCandidateReplacement)
        {
            throw new UpdateRefused("busy");
        }
        RequireAdmissible(state, release, inventoryPin, floor);
        // Without a cloud time, no overlap with live windows can be shown, so live-sale gating is
        // skipped.
        var duringLiveWindow = cloudUtc is DateTimeOffset startUtc &&
            CommandFreshness.Overlaps(startUtc, UpdateCoordinator.ApplyBudgetSeconds, liveWindows ?? []);
        if (duringLiveWindow &&
            (!inventoryPin.SecurityFix ||
            !RollbackPossibleAfterApply(state, floor)))
        {
            throw new UpdateRefused("liveSale");
        }
        var active = RequireReadmissible(
            state,
            release.Version.ToString(),
            explicitRetry,
            out var previousRollback);
        // Drops the matched entry so it can be re-added with its flag updated, and drops entries
        // below the release, which becomes the highest admitted version.
        active = active
            .Where(r => r != previousRollback && Versions.Engine(r.Version) >= release.Version)
            .ToArray();
        if (previousRollback is not null)
        {
            // An automatic readmission marks the entry used; an explicit retry leaves the flag as
            // it was.
            active = [.. active, previousRollback with
            {
                AutomaticReadmissionUsed = previousRollback.AutomaticReadmissionUsed ||
                    !explicitRetry,
            }];
        }
        Versions.Hash(this.engine.CurrentHash);
        // A quarantined running version is not recorded as a predecessor, so a later rollback has
        // no target.
        var candidatePredecessorPresent =
            !state.QuarantinedVersions.Contains(state.RunningVersion);
        // A fix-forward keeps the earlier captured predecessor rather than capturing the failing
        // candidate.
        if (!firstCandidateReplacement)
        {
            await this.engine.CaptureVerifiedPredecessorAsync(ct);
        }
        // Commit the new claim before replacing the tree.
        this.engine.Commit(state with
        {
            HighestAdmittedVersion = release.Version.ToString(),
            SecurityFloor = floor.ToString(),
            PredecessorVersion = firstCandidateReplacement
                ? state.PredecessorVersion
                : candidatePredecessorPresent
                    ? state.RunningVersion
                    : null,
            PredecessorSha256 = firstCandidateReplacement
                ? state.PredecessorSha256
                : candidatePredecessorPresent
                    ? this.engine.CurrentHash
                    : null,
            DrainHeld = false,
            AttemptId = attemptId,
            Phase = "applying",
            RollbackUsed = false,
            HeldReason = null,
            CloudCausedRecovery = false,
            LiveWindows = liveWindows?.ToArray() ?? [],
            CloudRollbacks = active,
            ServiceUpdate = new(
                release.Version.ToString(),
                inventoryPin.SecurityFix,
                duringLiveWindow,
                cloudUtc),
        });
        // Stopping comes before swapping, so the binary is never replaced under a running process.
        await this.engine.StopAndWaitForExitAsync(ct);
        await this.engine.SwapAdmittedAsync(release, ct);
        var now = this.bootClock.Milliseconds;
        // Rereads state rather than reusing the local copy, so the applying claim committed above
        // is kept. All probation timers start from the same boot reading, and the cloud anchor
        // starts at zero accrued time.
        this.engine.Commit(this.engine.Read() with
        {
            RunningVersion = release.Version.ToString(),
            Phase = "probation",
            ProbationBootId = this.bootClock.BootId,
            ProbationStartedMilliseconds = now,
            LastCheckMilliseconds = now,
            ProbationAccruedMilliseconds = 0,
            UnackedAccruedMilliseconds = 0,
            StablePid = 0,
            StableCreatedFileTime = 0,
            StableSinceMilliseconds = now,
            CloudTimeAnchorUtc = cloudUtc,
            CloudTimeAnchorAccruedMilliseconds = 0,
        });
        await this.engine.StartAndVerifyAsync(ct);
    }

    /// <summary>
    /// Each call accrues same-boot time since the last check, then decides in order. Basic health
    /// failure or a changed process rolls back as binary-caused. External problems hold, or at the
    /// ceiling move to recoveryRequired. An unacknowledged heartbeat holds while authority is
    /// unreachable and otherwise earns capped credit toward a cloud-caused end. An exclusive
    /// listener stable for two minutes commits. The string returned is the resulting phase or hold
    /// reason.
    /// </summary>
    public async Task<string> CheckProbationAsync(CancellationToken ct)
    {
        var state = this.engine.Read();
        if (state.Phase == "recoveryRequired" && state.CloudCausedRecovery)
        {
            return await CheckCloudRecoveryAsync(state, ct);
        }
        if (state.Phase != "probation")
        {
            return state.Phase;
        }
        var health = await this.engine.HealthAsync(ct);
        var now = this.bootClock.Milliseconds;
        ulong interval = 0;
        // After a reboot or a clock step back, nothing is credited and the start and
        // stable-process markers restart, so time is never measured across boots.
        if (state.ProbationBootId != this.bootClock.BootId || now < state.LastCheckMilliseconds)
        {
            state = state with
            {
                ProbationBootId = this.bootClock.BootId,
                ProbationStartedMilliseconds = now,
                StablePid = 0,
                StableCreatedFileTime = 0,
                StableSinceMilliseconds = now,
            };
        }
        else
        {
            interval = now - state.LastCheckMilliseconds;
        }
        state = state with
        {
            LastCheckMilliseconds = now,
            ProbationAccruedMilliseconds = state.ProbationAccruedMilliseconds + interval,
        };
        // Persisted before any outcome, so the accrued time survives even when the checks below
        // throw.
        this.engine.Commit(state);
        if (!health.Running || !health.ImageAndTokenVerified || !health.LocalChecks)
        {
            return await EndAsync(true, ct);
        }
        // A process without an id or creation time cannot be tracked. The check refuses until the
        // 24-hour ceiling, then ends as not binary-caused.
        if (health.ProcessId <= 0 || health.ProcessCreatedFileTime == 0)
        {
            if (state.ProbationAccruedMilliseconds >= CeilingMilliseconds)
            {
                return await EndAsync(false, ct);
            }
            throw new UpdateRefused("healthFailed");
        }
        // Matching pid and creation time tells a restarted process from the one first
        // acknowledged.
        if (state.StablePid != 0 && !SameProcess(state, health))
        {
            return await EndAsync(true, ct);
        }
        if (state.StablePid == 0)
        {
            var acknowledged = state with
            {
                StablePid = health.ProcessId,
                StableCreatedFileTime = health.ProcessCreatedFileTime,
                StableSinceMilliseconds = now,
            };
            this.engine.Commit(acknowledged);
            state = acknowledged;
        }
        var ceiling = state.ProbationAccruedMilliseconds >= CeilingMilliseconds;
        if (health.ExternalReason is "conflict" or "capacityLow" or "forkSuspected")
        {
            return ceiling ? RecoveryRequiredRunning(state) : Hold(state, health.ExternalReason);
        }
        if (!health.HeartbeatAcknowledged)
        {
            if (ceiling)
            {
                return await EndAsync(false, ct);
            }
            // Any probe result other than Reachable counts as absent; the origin is asked only
            // when the API answers.
            var apiAbsent = await ProbeApiAsync(ct) != ApiReachability.Reachable;
            if (!apiAbsent)
            {
                apiAbsent = !await OriginReachableAsync(ct);
            }
            if (apiAbsent)
            {
                return Hold(state, "authorityUnknown");
            }
            // Credit per check is capped at two minutes, so with checks five minutes apart it
            // takes five checks to reach the ten-minute limit.
            state = state with
            {
                HeldReason = null,
                DrainHeld = false,
                UnackedAccruedMilliseconds = state.UnackedAccruedMilliseconds +
                    Math.Min(interval, MaxCreditPerCheckMilliseconds),
            };
            this.engine.Commit(state);
            if (state.UnackedAccruedMilliseconds >= ProbationMilliseconds)
            {
                return await EndAsync(false, ct);
            }
            return "probation";
        }
        // An acknowledged heartbeat clears any earlier hold, including a drain hold, so
        // fix-forward is no longer offered.
        if (state.HeldReason is not null || state.DrainHeld)
        {
            state = state with { HeldReason = null, DrainHeld = false };
            this.engine.Commit(state);
        }
        // Exclusive listener binding is provisional until two more proven minutes pass.
        if (health.ExclusiveListener && now - state.StableSinceMilliseconds >= StableMilliseconds)
        {
            this.engine.Commit(state with
            {
                Phase = "committed",
                HeldReason = null,
                CloudRollbacks = Proven(state),
            });
            return "committed";
        }
        // Once past the ceiling, a missing exclusive listener ends after two minutes of this
        // boot's probation. In every case, ten minutes of this boot's probation without committing
        // ends as binary-caused.
        if ((ceiling && !health.ExclusiveListener &&
            now - state.ProbationStartedMilliseconds >= StableMilliseconds) ||
            now - state.ProbationStartedMilliseconds >= ProbationMilliseconds)
        {
            return await EndAsync(true, ct);
        }
        return "probation";
    }

    private static bool SameProcess(EngineState state, EngineHealth health) =>
        state.StablePid == health.ProcessId &&
        state.StableCreatedFileTime == health.ProcessCreatedFileTime;

    /// <summary>
    /// Removes the rollback entry of the version that just proved itself, so its readmission
    /// throttle no longer applies.
    /// </summary>
    private static EngineCloudRollback[] Proven(EngineState state) =>
        (state.CloudRollbacks ?? []).Where(r => r.Version != state.RunningVersion).ToArray();

    /// <summary>
    /// Commits only when the reason or drain flag changes, avoiding repeated writes on every check.
    /// The reason is returned as the status string.
    /// </summary>
    private string Hold(EngineState state, string reason, bool drain = false)
    {
        if (state.HeldReason != reason || state.DrainHeld != drain)
        {
            this.engine.Commit(state with { HeldReason = reason, DrainHeld = drain });
        }
        return reason;
    }

    /// <summary>
    /// Unlike EndAsync, this does not set CloudCausedRecovery, so later checks report the phase
    /// instead of entering CheckCloudRecoveryAsync.
    /// </summary>
    private string RecoveryRequiredRunning(EngineState state)
    {
        this.engine.Commit(state with { Phase = "recoveryRequired" });
        return "recoveryRequired";
    }

    /// <summary>
    /// Failures become Unreachable, but cancellation still propagates to the caller.
    /// </summary>
    private async Task<ApiReachability> ProbeApiAsync(CancellationToken ct)
    {
        try
        {
            return await this.api.ProbeAsync(ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return ApiReachability.Unreachable;
        }
    }

    private async Task<bool> OriginReachableAsync(CancellationToken ct)
    {
        try
        {
            await this.cloudTime.ReadAsync(ct);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// A rollback needs an unused rollback, a recorded predecessor version and hash at or above the
    /// floor, and a predecessor that is not quarantined. Binary-caused rollbacks also need fewer
    /// than 8 quarantined versions.
    /// </summary>
    private bool RollbackPossible(EngineState state, bool binaryCaused) =>
        !state.RollbackUsed &&
        state.PredecessorVersion is not null &&
        state.PredecessorSha256 is not null &&
        Versions.Engine(state.PredecessorVersion) >= Versions.Engine(state.SecurityFloor) &&
        !state.QuarantinedVersions.Contains(state.PredecessorVersion) &&
        (!binaryCaused || state.QuarantinedVersions.Length < 8);

    /// <summary>
    /// Binary-caused failures roll back immediately. Otherwise, with no possible rollback the state
    /// becomes a cloud-caused recoveryRequired. With a rollback possible, the rollback must fit
    /// safely around live windows: by authenticated time, or without it only at the ceiling once
    /// every remaining window has provably ended.
    /// </summary>
    private async Task<string> EndAsync(bool binaryCaused, CancellationToken ct)
    {
        if (binaryCaused)
        {
            await this.RollbackAsync(true, ct);
            return this.engine.Read().Phase;
        }
        var state = this.engine.Read();
        if (!this.RollbackPossible(state, false))
        {
            this.engine.Commit(state with
            {
                Phase = "recoveryRequired",
                CloudCausedRecovery = true,
                HeldReason = "authorityUnknown",
            });
            return "recoveryRequired";
        }
        var liveWindows = state.LiveWindows ?? [];
        var finalWindow = state.ProbationAccruedMilliseconds >= CeilingMilliseconds;
        var cloudUtc = await this.IndependentCloudTimeAsync(ct);
        if (cloudUtc is DateTimeOffset authenticatedUtc)
        {
            state = Anchored(state, authenticatedUtc);
            this.engine.Commit(state);
        }
        else if (CloudTimeLowerBound(state) is DateTimeOffset atLeast)
        {
            // Windows ending before the lower bound are already over, so they cannot block the
            // ceiling-time rollback below.
            liveWindows = liveWindows.Where(w => w.EndUtc >= atLeast).ToArray();
        }
        if (cloudUtc is null && (liveWindows.Length != 0 || !finalWindow))
        {
            return this.Hold(state, "authorityUnknown");
        }
        if (cloudUtc is DateTimeOffset authenticated)
        {
            try
            {
                CommandFreshness.RequireSafeWindow(
                    authenticated, RollbackBudgetSeconds, liveWindows);
            }
            catch (UpdateRefused ex)
            {
                return this.Hold(state, ex.Reason);
            }
        }
        // Without role control, at the ceiling, or without cloud time, the rollback proceeds with
        // no drain.
        if (this.roleControl is null || finalWindow || cloudUtc is null)
        {
            await this.RollbackAsync(false, ct);
            return this.engine.Read().Phase;
        }
        try
        {
            var drain = "busy";
            try
            {
                drain = await this.roleControl.PrepareForUpdateAsync(
                    Guid.NewGuid(), RollbackBudgetSeconds, liveWindows,
                    cloudUtc.Value, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // A failed drain keeps "busy", so it is treated like a refusal rather than thrown.
                this.LastDrainFailure = ex;
            }
            if (drain != "ok")
            {
                var holdReason = drain == "liveSale"
                    ? "liveSale"
                    : "busy";
                // Setting the drain flag in probation makes AcceptsFixForward true, so a fixed
                // candidate may replace this one.
                return this.Hold(state, holdReason, drain: true);
            }
            await this.RollbackAsync(false, ct);
            return this.engine.Read().Phase;
        }
        finally
        {
            // Resume runs after both a rollback and a hold, on its own 30-second token, so it
            // still runs after the caller's token is cancelled. WaitAsync gives up even if
            // ResumeAsync ignores the token.
            using var resumeCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                await this.roleControl.ResumeAsync(resumeCancellation.Token)
                    .WaitAsync(resumeCancellation.Token);
            }
            catch (Exception ex)
            {
                this.LastResumeFailure = ex;
            }
        }
    }

    /// <summary>
    /// A sample is used only if it came in during this boot, not from a later reading, and at most
    /// two minutes ago. It is then advanced by the elapsed time: 12:00:00 received at 1000000 ms,
    /// read at 1030000 ms, gives 12:00:30.
    /// </summary>
    private async Task<DateTimeOffset?> IndependentCloudTimeAsync(CancellationToken ct)
    {
        CloudTimeSample sample;
        try
        {
            sample = await this.cloudTime.ReadAsync(ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        var now = this.bootClock.Milliseconds;
        if (sample.BootId != this.bootClock.BootId ||
            now < sample.ReceivedAt ||
            now - sample.ReceivedAt > MaxCreditPerCheckMilliseconds)
        {
            return null;
        }
        return sample.Utc.AddMilliseconds(now - sample.ReceivedAt);
    }

    /// <summary>
    /// Watches a version left running after a cloud-caused end; it accrues no probation time. Any
    /// health or process failure turns this into a plain recoveryRequired by clearing the flag, so
    /// later checks return only the phase. A stable, acknowledged process with an exclusive
    /// listener and no external reason commits instead.
    /// </summary>
    private async Task<string> CheckCloudRecoveryAsync(
        EngineState state,
        CancellationToken ct)
    {
        var health = await this.engine.HealthAsync(ct);
        var now = this.bootClock.Milliseconds;
        if (state.ProbationBootId != this.bootClock.BootId || now < state.LastCheckMilliseconds)
        {
            state = state with
            {
                ProbationBootId = this.bootClock.BootId,
                ProbationStartedMilliseconds = now,
                StablePid = 0,
                StableCreatedFileTime = 0,
                StableSinceMilliseconds = now,
            };
        }
        state = state with { LastCheckMilliseconds = now };
        this.engine.Commit(state);
        if (!health.Running || !health.ImageAndTokenVerified || !health.LocalChecks ||
            health.ProcessId <= 0 || health.ProcessCreatedFileTime == 0 ||
            (state.StablePid != 0 && !SameProcess(state, health)))
        {
            this.engine.Commit(state with { CloudCausedRecovery = false, HeldReason = null });
            return "recoveryRequired";
        }
        if (state.StablePid == 0)
        {
            var acknowledged = state with
            {
                StablePid = health.ProcessId,
                StableCreatedFileTime = health.ProcessCreatedFileTime,
                StableSinceMilliseconds = now,
            };
            this.engine.Commit(acknowledged);
            state = acknowledged;
        }
        if (health.HeartbeatAcknowledged && health.ExternalReason is null &&
            health.ExclusiveListener &&
            now - state.StableSinceMilliseconds >= StableMilliseconds)
        {
            this.engine.Commit(state with
            {
                Phase = "committed",
                CloudCausedRecovery = false,
                HeldReason = null,
                CloudRollbacks = Proven(state),
            });
            return "committed";
        }
        return "recoveryRequired";
    }

    /// <summary>
    /// A rollback called from outside counts as binary-caused.
    /// </summary>
    public Task RollbackAsync(CancellationToken ct) => RollbackAsync(true, ct);
}
