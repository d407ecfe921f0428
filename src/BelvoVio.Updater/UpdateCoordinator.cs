namespace BelvoVio.Updater;

public sealed class UpdateCoordinator
{
    private readonly IUpdateTransaction gate;
    private readonly IRoleUpdateControl role;
    private readonly CommandVerifier verifier;
    private readonly CommandDispatcher ledgerGate;
    private readonly ICommandLedger ledger;
    private readonly IBootClock clock;
    private readonly IUpdaterCloudTime time;
    private readonly EngineUpdates engines;
    private readonly AppSlotManager apps;
    private readonly Guid installationId;
    public const int MaximumRelayedCommands = 16;
    public const int ApplyBudgetSeconds = 1800;
    private AuthorityReceipt? latestAuthority;
    private PullResult? lastPull;

    public UpdateCoordinator(IUpdateTransaction transaction, IRoleUpdateControl role,
        CommandVerifier verifier, CommandDispatcher dispatcher, ICommandLedger ledger, IBootClock clock,
        IUpdaterCloudTime time, EngineUpdates engines, AppSlotManager apps, Guid installationId)
    {
        gate = transaction;
        this.role = role;
        this.verifier = verifier;
        ledgerGate = dispatcher;
        this.ledger = ledger;
        this.clock = clock;
        this.time = time;
        this.engines = engines;
        this.apps = apps;
        this.installationId = installationId;
    }

    public Exception? LastResumeFailure { get; private set; }

    public async Task<PullResult> PullAsync(CancellationToken ct)
    {
        // Clearing the previous pull first means a pull that throws leaves no pending list, and
        // ApplyAsync then refuses with "authorityUnknown".
        lastPull = null;
        IReadOnlyList<RelayedCommand> relayed = await role.ReadUpdateAuthorityAsync(ct);
        // More than the maximum relayed commands refuses the whole pull rather than truncating, so
        // no subset can be chosen by order.
        if (relayed.Count > MaximumRelayedCommands) throw new UpdateRefused("trustRefused");
        var dropped = new List<DroppedCommand>();
        var verified = new List<AuthorityReceipt>();
        foreach (RelayedCommand record in relayed)
        {
            try { verified.Add(new AuthorityReceipt(verifier.Verify(record.SignedBytes),
                record.RoleReceiptAgeMilliseconds, clock.Milliseconds, clock.BootId)); }
            catch (UpdateRefused refused) { dropped.Add(new DroppedCommand(null, null, null, refused.Reason)); }
        }
        var authorityReceipts = new List<AuthorityReceipt>();
        // Receipts are grouped by sequence and visited in ascending order; two different command
        // ids claiming one sequence drop every command in that group, while exact duplicates
        // collapse to the first.
        foreach (IGrouping<long, AuthorityReceipt> group in verified.GroupBy(r => r.Command.Value!.CommandSequence
            ).OrderBy(g => g.Key))
        {
            if (group.Select(r => r.Command.Value!.CommandId).Distinct().Count() > 1)
                dropped.AddRange(group.Select(r => Drop(r, "trustRefused")));
            else authorityReceipts.Add(group.First());
        }
        long newest = 0;
        bool quarantineChanged = false, retirementChanged = false;
        var actions = new List<AuthorityReceipt>();
        CloudTimeSample? sample = null;
        foreach (AuthorityReceipt receipt in authorityReceipts)
        {
            DeviceCommand c = receipt.Command.Value!;
            if (c.InstallationId != installationId) { dropped.Add(Drop(receipt, "trustRefused")); continue; }
            newest = Math.Max(newest, c.CommandSequence);
            // Cloud time is read at most once per pull, and only when some command survives the
            // installation check.
            sample ??= await time.ReadAsync(ct);
            // The newest fresh update authority is remembered even when it is later dropped as
            // already applied, so its live windows and held date remain available.
            if (c.Operation == "updateAuthority" && IsFresh(receipt, sample, 0)
                && (latestAuthority is null || latestAuthority.Command.Value!.CommandSequence
                    < c.CommandSequence)) latestAuthority = receipt;
            // The full freshness check uses the ledger's last applied sequence, so already applied
            // commands are dropped here with their own reason.
            try { CommandFreshness.Require(receipt, sample, clock, installationId, ledger.Read().LastAppliedSequence); }
            catch (UpdateRefused refused) { dropped.Add(Drop(receipt, refused.Reason)); continue; }
            if (c.Operation is "holdUpdates" or "releaseHold" or "quarantineAppVersion" or "retireLegacyGateway")
            {
                // Hold, release, quarantine and retirement commands take effect through the
                // dispatcher during the pull; only update commands are kept for a later apply.
                try { await ledgerGate.ConsumeAsync(receipt, ct); }
                catch (UpdateRefused refused) { dropped.Add(Drop(receipt, refused.Reason)); continue; }
                quarantineChanged |= c.Operation == "quarantineAppVersion";
                retirementChanged |= c.Operation == "retireLegacyGateway";
            }
            else actions.Add(receipt);
        }
        // Live windows are merged only when the sample comes from this boot and the local clock
        // has not gone backwards, so the elapsed time added is never negative. Example: a sample
        // received at 10,000 ms, read at 12,500 ms, advances the cloud time by 2.5 s.
        if (latestAuthority is not null && sample is not null && sample.BootId == clock.BootId
            && clock.Milliseconds >= sample.ReceivedAt) engines.MergeLiveWindows(
                latestAuthority.Command.Value!.LiveWindows,
                sample.Utc.AddMilliseconds(clock.Milliseconds - sample.ReceivedAt));
        // The ledger is read again because consuming commands above may have advanced the last
        // applied sequence.
        long last = ledger.Read().LastAppliedSequence;
        foreach (AuthorityReceipt stale in actions.Where(r => r.Command.Value!.CommandSequence <= last))
            dropped.Add(Drop(stale, "authorityStale"));
        var result = new PullResult(
            actions.Where(r => r.Command.Value!.CommandSequence > last).ToArray().AsReadOnly(),
            dropped.AsReadOnly(), newest, quarantineChanged, retirementChanged);
        lastPull = result;
        return result;
    }

    private static DroppedCommand Drop(AuthorityReceipt r, string reason) => new(
        r.Command.Value!.CommandId, r.Command.Value!.CommandSequence, r.Command.Value!.Operation, reason);

    private bool IsFresh(AuthorityReceipt receipt, CloudTimeSample sample, long lastApplied)
    {
        try { CommandFreshness.Require(receipt, sample, clock, installationId, lastApplied); return true; }
        catch (UpdateRefused) { return false; }
    }

    // Status shows a release that cannot be applied now or will not be applied yet; while an
    // engine apply is in progress (any phase other than "idle" or "committed") there is none.
    public PendingUpdateStatus? PendingUpdate(DateTimeOffset cloudUtc, IReleasePlan plan)
    {
        if (lastPull is null || engines.Phase is not ("idle" or "committed")) return null;
        // The local clock carries the authority's age into now without needing the network.
        var sample = new CloudTimeSample(cloudUtc, clock.Milliseconds, clock.BootId);
        long last = ledger.Read().LastAppliedSequence;
        // Only update commands may drive the status; the last surviving one is selected.
        AuthorityReceipt? receipt = lastPull.Pending.LastOrDefault(r =>
            r.Command.Value is { Operation: "updateAuthority" or "updateNow" } c
            && c.Version == plan.Inventory.Version && IsFresh(r, sample, last));
        if (receipt is null) return null;
        // Prefer the newest update-authority record for this version over the merely-newest decision
        // command, so its schedule (held-until date) does not vanish from the guidance. The chosen
        // authority must likewise be fresh so a stale held date is never shown.
        AuthorityReceipt? authority = receipt.Command.Value!.Operation == "updateAuthority"
            ? receipt : latestAuthority;
        if (authority is null || authority.Command.Value!.Version != receipt.Command.Value!.Version
            || !IsFresh(authority, sample, 0)) return null;
        Server.Core.Security.VerifiedVenueRelease? engine = plan.Engine;
        // Release roles are engine plus app: a newer app slot alone presents the same guidance
        // as a newer engine.
        bool engineTarget = engine is not null && engine.Version > Versions.Engine(plan.RunningEngineVersion);
        if (!engineTarget && Versions.CompareApp(plan.Inventory.Version, plan.AppState.Current) <= 0) return null;
        bool securityFix = engineTarget && SignedSecurityFix(plan.Inventory.Engine, engine!);
        DateTimeOffset? heldUntil = securityFix && engines.RollbackPossibleAfterApply(plan.EngineFloorFor(plan.Inventory))
            ? null : CommandFreshness.HeldUntil(cloudUtc, ApplyBudgetSeconds, authority.Command.Value!.LiveWindows);
        return new PendingUpdateStatus(heldUntil, securityFix);
    }

    // Never waits for a session: a held lease refuses as busy.
    public AppSlots EnforceAppQuarantine(AppSlots state)
    {
        using IDisposable _ = gate.TryAcquire() ?? throw new UpdateRefused("busy");
        return apps.EnforceQuarantine(state);
    }

    // Settles a pending legacy gateway retirement through the port and records the report.
    // Returns the outcome when one was reached (null when no settlement is pending); a held
    // lease defers with "busy".
    public async Task<LegacyRetirementResult?> RunLegacyRetirementAsync(
        ILegacyRetirementPort port, CancellationToken ct)
    {
        using IDisposable? lease = gate.TryAcquire();
        if (lease is null) return new LegacyRetirementResult(LegacyRetirementOutcome.Deferred, "busy");
        LegacyRetirementCommand? pending = ledger.Read().PendingRetirement;
        if (pending is null) return null;
        if (gate.ForkSuspected) return new LegacyRetirementResult(LegacyRetirementOutcome.Deferred,
            "forkSuspected");
        if (engines.Phase is not ("idle" or "committed"))
            return new LegacyRetirementResult(LegacyRetirementOutcome.Deferred, "engineUnsettled");
        LegacyRetirementResult result = await port.RetireAsync(pending, await CloudUtcOrNullAsync(ct), ct);
        // A deferred outcome is not written to the ledger, so the retirement stays pending and
        // will be attempted again.
        if (result.Outcome != LegacyRetirementOutcome.Deferred)
            await ledgerGate.SettleRetirementAsync(pending, new LegacyRetirementReport(
                pending.MigrationId, result.Outcome, LegacyRetirementReasons.Closed(result.Reason)), ct);
        return result;
    }

    // The recorded outcome of the last retirement.
    public LegacyRetirementReport? LegacyRetirementReport => ledger.Read().LastRetirement;

    // A cloud time that cannot be read or is stale yields null rather than refusing the retirement.
    private async Task<DateTimeOffset?> CloudUtcOrNullAsync(CancellationToken ct)
    {
        CloudTimeSample sample;
        // Read failures yield null, but a cancellation of this call still propagates.
        try { sample = await time.ReadAsync(ct); } catch (Exception) when (!ct.IsCancellationRequested) { return null; }
        ulong now = clock.Milliseconds;
        // Cloud time older than 120 s, taken before a reboot, or ahead of the local clock is
        // discarded instead of extrapolated.
        if (sample.BootId != clock.BootId || now < sample.ReceivedAt || now - sample.ReceivedAt
            > 120000UL) return null;
        return sample.Utc.AddMilliseconds(now - sample.ReceivedAt);
    }

    public async Task<string> ApplyAsync(AuthorityReceipt authority, IReleasePlan plan, CancellationToken ct)
    {
        using IDisposable lease = gate.TryAcquire() ?? throw new UpdateRefused("busy");
        if (!gate.AppPresent) throw new UpdateRefused("appRemoved");
        if (gate.MigrationOpen) throw new UpdateRefused("migrationOpen");
        if (gate.ForkSuspected) throw new UpdateRefused("forkSuspected");
        DeviceCommand command = authority.Command.Value!;
        if (command.Operation is not ("updateAuthority" or "updateNow")) throw new UpdateRefused("trustRefused");
        if (command.Version != plan.Inventory.Version) throw new UpdateRefused("trustRefused");
        PullResult? pulled = lastPull;
        // The receipt must be one returned by the last pull; a new pull resets that list, so
        // callers cannot apply a receipt they built themselves or kept from an earlier pull.
        if (pulled is null || !pulled.Pending.Contains(authority)) throw new UpdateRefused("authorityUnknown");
        // A command older than the newest sequence seen in the same pull is refused even if it is
        // still pending, so a later decision always supersedes it.
        if (command.CommandSequence < pulled.NewestSequence) throw new UpdateRefused("authorityStale");
        if (ledger.Read().Held) throw new UpdateRefused("operatorHold");
        if (ledger.Read().EnforcedAppQuarantine.Contains(plan.Inventory.Version))
            throw new UpdateRefused("trustRefused");
        // Deferral outside the gateway's idle window governs only the automatic attempt; an
        // operator's explicit "updateNow" is never narrowed by it.
        if (command.Operation != "updateNow" && plan.GatewayOutsideIdleWindow)
            throw new UpdateRefused("busy");
        // The decisive status the gate recorded under its own cloud time; the delivery command's
        // window is the same signed schedule here, but matching by version keeps pull order
        // irrelevant.
        AuthorityReceipt? snapshot = command.Operation == "updateAuthority" ? authority : latestAuthority;
        if (snapshot is null || snapshot.Command.Value!.Version != command.Version)
            throw new UpdateRefused("authorityUnknown");
        CloudTimeSample sample = await time.ReadAsync(ct);
        DateTimeOffset utc = CommandFreshness.Require(authority, sample, clock,
            installationId, ledger.Read().LastAppliedSequence);
        // The snapshot is checked with a last-applied sequence of 0 because it may already be
        // consumed; only its age and installation matter here.
        CommandFreshness.Require(snapshot, sample, clock, installationId, 0);
        Server.Core.Security.VerifiedVenueRelease? engine = plan.Engine;
        bool engineTarget = engine is not null && engine.Version > Versions.Engine(plan.RunningEngineVersion);
        // Only a release that would actually restart the engine can take the security-fix path.
        bool securityFix = engineTarget && SignedSecurityFix(plan.Inventory.Engine, engine!);
        // A security fix that can still be rolled back after apply skips the safe-window check.
        bool securityFixRollback = securityFix
            && engines.RollbackPossibleAfterApply(plan.EngineFloorFor(plan.Inventory));
        if (!securityFixRollback)
            CommandFreshness.RequireSafeWindow(utc, ApplyBudgetSeconds, snapshot.Command.Value!.LiveWindows);
        // While an engine apply is unsettled, only another engine release may proceed, and only
        // when the engine accepts a fix-forward.
        if (engines.Phase is not ("idle" or "committed"))
        {
            if (!engineTarget || !engines.AcceptsFixForward) throw new UpdateRefused("busy");
        }
        if (engineTarget)
        {
            engines.RequireAdmissible(engine!, plan.Inventory.Engine, plan.EngineFloorFor(plan.Inventory));
            engines.RequireReadmissible(engine!, command.Operation == "updateNow");
            return await ApplyEngineAsync(authority, snapshot, engine!, plan, utc, securityFixRollback, ct);
        }
        if (!plan.SupportsEngine(plan.RunningEngineVersion)) throw new UpdateRefused("incompatible");
        AppSlots slots = apps.Populate(plan.AppState, plan.Inventory,
            command.Operation == "updateNow");
        plan.SaveAppState(slots);
        // Consuming the command records it before the slot flip, and freshness and the safe window
        // are then checked again against the consumption time, so a slow populate step cannot
        // carry the flip into a live window.
        utc = await ledgerGate.ConsumeAsync(authority, ct);
        CommandFreshness.Require(snapshot, await time.ReadAsync(ct), clock, installationId, 0);
        CommandFreshness.RequireSafeWindow(utc, ApplyBudgetSeconds, snapshot.Command.Value!.LiveWindows);
        // The flip is saved separately from the populated state, so a failure between the two
        // saves leaves the populated but unflipped slots on disk.
        slots = apps.Flip(slots, plan.Inventory.Version);
        plan.SaveAppState(slots);
        return "restartPending";
    }

    // The signed inventory pin must name the same verified artifact the updater would install.
    private static bool SignedSecurityFix(InventoryBinary pin, Server.Core.Security.VerifiedVenueRelease engine)
        => pin.SecurityFix && pin.Version == engine.Version.ToString() && pin.Sha256 == engine.Sha256;

    private async Task<string> ApplyEngineAsync(AuthorityReceipt authority, AuthorityReceipt snapshot,
        Server.Core.Security.VerifiedVenueRelease engine, IReleasePlan plan, DateTimeOffset utc,
        bool securityFix, CancellationToken ct)
    {
        var attempt = Guid.NewGuid();
        Exception? primary = null;
        IReadOnlyList<LiveWindow> windows = snapshot.Command.Value!.LiveWindows;
        try
        {
            // A security fix whose apply budget overlaps a live window is prepared as such; every
            // other apply takes the ordinary preparation. Any status other than "ok" refuses.
            string status = securityFix
                && CommandFreshness.Overlaps(utc, ApplyBudgetSeconds, windows)
                    ? await role.PrepareForSecurityFixAsync(attempt, ApplyBudgetSeconds, windows, utc, ct)
                    : await role.PrepareForUpdateAsync(attempt, ApplyBudgetSeconds, windows, utc, ct);
            if (status is not "ok")
                throw new UpdateRefused(status is "liveSale" or "busy" or "migrationOpen" ? status : "authorityUnknown");
            // The command is consumed only after the role reports "ok", so a refused preparation
            // leaves it unconsumed; the time returned by consumption replaces the earlier one for
            // the window check below.
            utc = await ledgerGate.ConsumeAsync(authority, ct);
            // This freshness proof comes after the preparation above, not merely before the
            // engine launch.
            CommandFreshness.Require(snapshot, await time.ReadAsync(ct), clock, installationId, 0);
            if (!securityFix) CommandFreshness.RequireSafeWindow(utc, ApplyBudgetSeconds, windows);
            await engines.ApplyAsync(engine, plan.Inventory.Engine, plan.EngineFloorFor(plan.Inventory),
                attempt, ct, windows, authority.Command.Value!.Operation == "updateNow", utc);
            return "probation";
        }
        catch (Exception ex) { primary = ex; throw; }
        finally
        {
            // A dead role service must not hang the apply verdict, and a failure of the resume
            // call itself must never mask the primary cause.
            try
            {
                using var resumeDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The 30-second token bounds both the call and the wait, so a role service that
                // never completes cannot hold the apply result; a resume failure is recorded only
                // when an earlier failure is already propagating, otherwise it escapes as the
                // method's own failure.
                await role.ResumeAsync(resumeDeadline.Token).WaitAsync(resumeDeadline.Token);
            }
            catch (Exception resume) when (primary is not null) { LastResumeFailure = resume; }
        }
    }
}
