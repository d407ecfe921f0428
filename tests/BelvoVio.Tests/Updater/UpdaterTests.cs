/*
 * Unit tests for the updater's command handling, app slots, live windows and argument parsing,
 * built on in-memory doubles: a fixed clock, a cloud time source, a ledger, an app-slot platform
 * that records calls and an engine platform that only reads and commits state. Signed serialises a
 * command payload, signs it with ECDSA P-256 and wraps it with key id and purpose; Receipt
 * verifies that envelope through a CommandVerifier that trusts the signer's public key and pairs
 * the result with the clock's reading. Quarantine and hold decisions are observed through the
 * shared ledger's State.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.Updater;

namespace BelvoVio.Tests.Updater;

public sealed class UpdaterTests
{
    /// <summary>
    /// The cloud double reports this instant as the current time, so command validity windows are
    /// judged against it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly Guid installation = Guid.NewGuid();
    /// <summary>
    /// The private key for valid commands; the verifier trusts only its public half under kid
    /// test-command and purpose device-command.
    /// </summary>
    private readonly ECDsa signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Clock clock = new();
    private readonly Ledger ledger = new();
    private readonly CommandVerifier verifier;

    public UpdaterTests() => verifier = new CommandVerifier(new SignedDocuments(
        [new UpdateTrustKey("test-command", "device-command", signer.ExportSubjectPublicKeyInfo())]));

    [Fact]
    public async Task SignedHoldAndReleaseAreVerifiedAndApplied()
    {
        // Sequence 1 holds and sequence 2 releases; each applied command advances
        // LastAppliedSequence.
        var dispatcher = new CommandDispatcher(ledger, clock, new Cloud(clock), installation);
        await dispatcher.ConsumeAsync(Receipt(Signed(1, "holdUpdates", Now)), default);
        Assert.True(ledger.State.Held);
        await dispatcher.ConsumeAsync(Receipt(Signed(2, "releaseHold", Now)), default);
        Assert.False(ledger.State.Held);
        Assert.Equal(2, ledger.State.LastAppliedSequence);
    }

    [Fact]
    public async Task ForgedExpiredAndReplayedCommandsAreRefused()
    {
        var dispatcher = new CommandDispatcher(ledger, clock, new Cloud(clock), installation);
        // Signed by a fresh key the verifier does not know, so verification itself refuses it.
        var forged = Signed(1, "holdUpdates", Now, ECDsa.Create(ECCurve.NamedCurves.nistP256));
        Assert.Equal("trustRefused", Assert.Throws<UpdateRefused>(() => verifier.Verify(forged)).Reason);
        // Issued 11 minutes ago with a 10-minute window: expired a minute ago.
        var expired = Receipt(Signed(1, "holdUpdates", Now.AddMinutes(-11)));
        Assert.Equal("authorityStale", (await Assert.ThrowsAsync<UpdateRefused>(() => dispatcher.ConsumeAsync(expired, default))).Reason);
        // The expired command leaves the ledger untouched at sequence 0.
        Assert.Equal(0, ledger.State.LastAppliedSequence);

        var hold = Receipt(Signed(1, "holdUpdates", Now));
        await dispatcher.ConsumeAsync(hold, default);
        // Replaying sequence 1 after it was applied is refused as authorityStale and the ledger
        // stays at 1.
        Assert.Equal("authorityStale", (await Assert.ThrowsAsync<UpdateRefused>(() => dispatcher.ConsumeAsync(hold, default))).Reason);
        Assert.Equal(1, ledger.State.LastAppliedSequence);
    }

    [Fact]
    public void AppSlotsPopulateFlipAndEnforceAQuarantine()
    {
        var platform = new SlotPlatform();
        var apps = new AppSlotManager(platform, ledger);
        // 0.9.0 is the version SlotPlatform reports as still having processes.
        AppSlot current = new("1.0.0", Sha('a')), running = new("0.9.0", Sha('9'));
        // Only the inventory's 1.1.0 is written out; the already installed versions are kept.
        var populated = apps.Populate(new AppSlots("1.0.0", null, [current, running], "1.0.0", []), Inventory("1.1.0"), false);
        Assert.Equal(["1.1.0"], platform.Populated);
        var flipped = apps.Flip(populated, "1.1.0");
        Assert.Equal(("1.1.0", "1.0.0"), (flipped.Current, flipped.Previous));

        // The quarantined current is flipped back off and deleted; a quarantined version still
        // running is locked but kept.
        ledger.State = ledger.State with { AppQuarantinedVersions = ["1.1.0", "0.9.0"] };
        var enforced = apps.EnforceQuarantine(flipped);
        // Flipping back off 1.1.0 restores 1.0.0 as current and leaves no previous slot.
        Assert.Equal(("1.0.0", null), (enforced.Current, enforced.Previous));
        Assert.Equal(["1.1.0"], enforced.FlipBackUsed);
        Assert.Equal([current, running], enforced.Installed);
        // Both quarantined versions lose user execute, 0.9.0 first; only 1.1.0, which has no
        // processes, is deleted.
        Assert.Equal(["0.9.0", "1.1.0"], platform.Locked);
        Assert.Equal(["1.1.0"], platform.Deleted);
        Assert.Same(enforced, platform.Committed);

        Assert.Equal("trustRefused", Assert.Throws<UpdateRefused>(() => apps.Populate(enforced, Inventory("1.1.0"), true)).Reason);
        ledger.State = ledger.State with { AppQuarantinedVersions = [] };
        // With the quarantine cleared, the third argument decides: false refuses with
        // healthFailed, true reinstalls 1.1.0 with the inventory's hash.
        Assert.Equal("healthFailed", Assert.Throws<UpdateRefused>(() => apps.Populate(enforced, Inventory("1.1.0"), false)).Reason);
        Assert.Contains(new AppSlot("1.1.0", Sha('b')), apps.Populate(enforced, Inventory("1.1.0"), true).Installed);
    }

    [Fact]
    public void MergeLiveWindowsDropsEndedWindowsAndKeepsSixteen()
    {
        // ended finishes two hours before Now; kept lies wholly in the future.
        LiveWindow ended = new(Now.AddHours(-3), Now.AddHours(-2)), kept = new(Now.AddHours(1), Now.AddHours(2));
        var platform = new Engine(new EngineState("1.0.0", "1.0.0", "1.0.0", null!, null!, [], null, "committed", false,
            LiveWindows: [ended, kept]));
        // Twenty one-hour windows on days -2 through 17; days -2 and -1 have ended, day 0 starts
        // at Now. Kept by start time: windows[2], kept at +1 h, then windows[3..16], sixteen in
        // all, so days 15 to 17 are dropped.
        var windows = Enumerable.Range(-2, 20).Select(d => new LiveWindow(Now.AddDays(d), Now.AddDays(d).AddHours(1))).ToArray();
        new EngineUpdates(platform, clock, new Cloud(clock)).MergeLiveWindows(windows, Now);
        Assert.Equal([windows[2], kept, .. windows[3..17]], platform.State.LiveWindows!);
    }

    [Fact]
    public async Task UpdaterStartTakesItsDataDirAndTheRoleWithItsDataDir()
    {
        var dir = Path.GetTempPath();
        Assert.Equal(new UpdaterRunArguments(Path.GetFullPath(dir), BelvoVio.Server.Core.Hosting.ServerRole.Gateway, Path.GetFullPath(dir)),
            UpdaterRunArguments.Parse(["--data-dir=" + dir, "--role", "gateway", "--role-data-dir", dir]));
        // Refused: no arguments, a missing role, a relative data dir, the unknown role hub and a
        // trailing extra argument; each makes Main return 2.
        string[][] refused = [[], ["--data-dir", dir], ["--data-dir", "relative", "--role", "venue", "--role-data-dir", dir],
            ["--data-dir", dir, "--role", "hub", "--role-data-dir", dir], ["--data-dir", dir, "--role", "venue", "--role-data-dir", dir, "extra"]];
        foreach (var args in refused)
            Assert.Equal(2, await UpdaterProgram.Main(args));
    }

    /// <summary>
    /// A 64-character string of one repeated character, the length of a hex SHA-256.
    /// </summary>
    private static string Sha(char c) => new(c, 64);

    private static VerifiedAppInventory Inventory(string version) => new(version, Sha('b'),
        new InventoryBinary("1.0.0", Sha('e'), false), new InventoryBinary("1.0.0", Sha('f'), false), []);

    private AuthorityReceipt Receipt(byte[] signed) => new(verifier.Verify(signed), 0, clock.Milliseconds, clock.BootId);

    private byte[] Signed(long sequence, string operation, DateTimeOffset issued, ECDsa? key = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            commandId = Guid.NewGuid(), installationId = installation, commandSequence = sequence,
            issuedUtc = issued, notAfterUtc = issued.AddMinutes(10), operation
        });
        // The signature is DER-encoded (RFC 3279 sequence) rather than raw r||s.
        var signature = (key ?? signer).SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            kid = "test-command", purpose = "device-command",
            payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature)
        });
    }

    private sealed class Clock : IBootClock
    {
        /// <summary>
        /// A constant reading, so no time passes between receipt and cloud sample; BootId is fixed
        /// for each test instance.
        /// </summary>
        public ulong Milliseconds => 5_000_000;
        public Guid BootId { get; } = Guid.NewGuid();
    }

    private sealed class Cloud(Clock clock) : IUpdaterCloudTime
    {
        /// <summary>
        /// Pairs Now with the same clock reading and boot id that receipts carry.
        /// </summary>
        public Task<CloudTimeSample> ReadAsync(CancellationToken ct) =>
            Task.FromResult(new CloudTimeSample(Now, clock.Milliseconds, clock.BootId));
    }

    private sealed class Ledger : ICommandLedger
    {
        /// <summary>
        /// Starts at sequence 0, not held, with no quarantined versions.
        /// </summary>
        public CommandLedger State = new(0, false, []);
        public CommandLedger Read() => State;
        public void Commit(CommandLedger state) => State = state;
    }

    private sealed class SlotPlatform : IAppSlotPlatform
    {
        public readonly List<string> Populated = [], Locked = [], Deleted = [];
        public AppSlots? Committed;
        /// <summary>
        /// Only 0.9.0 counts as running, which is why it is locked but not deleted.
        /// </summary>
        public bool HasProcesses(string version) => version == "0.9.0";
        /// <summary>
        /// Enabling goes to a throwaway list; only disabling is recorded in Locked.
        /// </summary>
        public void SetUsersExecute(string version, bool enabled) => (enabled ? [] : Locked).Add(version);
        public void DeleteVerifiedDirectory(string version, string inventorySha256) => Deleted.Add(version);
        public void PopulateNew(VerifiedAppInventory inventory) => Populated.Add(inventory.Version);
        public void Commit(AppSlots state) => Committed = state;
    }

    private sealed class Engine(EngineState state) : IEnginePlatform
    {
        public EngineState State = state;
        public EngineState Read() => State;
        public void Commit(EngineState state) => State = state;
        /// <summary>
        /// Every member but Read and Commit throws, so MergeLiveWindows passes only if it touches
        /// nothing else.
        /// </summary>
        public string CurrentHash => throw new NotSupportedException();
        public Task CaptureVerifiedPredecessorAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task StopAndWaitForExitAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task SwapAdmittedAsync(BelvoVio.Server.Core.Security.VerifiedVenueRelease release, CancellationToken ct) => throw new NotSupportedException();
        public Task StartAndVerifyAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task RestoreVerifiedPredecessorAsync(string version, string hash, CancellationToken ct) => throw new NotSupportedException();
        public Task<EngineHealth> HealthAsync(CancellationToken ct) => throw new NotSupportedException();
    }
}
