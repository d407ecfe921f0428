/*
 * Keeps a device's copy of a sale's manifest in step with a feed, then downloads, verifies and
 * stores the bytes it lists. Snapshot and poll passes run one at a time under the sync lane,
 * switching or rebinding state when the scope requires, then committing each fetched page only if
 * the revision they read is still current. Download runs, serialized by a separate lane,
 * authorize, stream, hash and stage missing entries of a Ready state, then commit them singly or
 * as one small-object batch. A per-session reset epoch makes in-flight downloads stale whenever a
 * pass resets state.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Sync;

public sealed class SyncCoordinator
{
   /// <summary>
   /// Base step shared by item and save backoff: ItemRetryDelay returns it at the third failure and
   /// doubles it for each later one.
   /// </summary>
   public static readonly TimeSpan SmallObjectRetryDelay = TimeSpan.FromMinutes(1);
   /// <summary>
   /// Ceiling for item and save backoff. Doubling stops after six shifts, at 64 minutes, so from
   /// that point this cap is what applies.
   /// </summary>
   public static readonly TimeSpan MaximumItemRetryDelay = TimeSpan.FromHours(1);
   /// <summary>
   /// Lower ceiling used when the last failure was an origin refusal or a malformed authorization,
   /// so such items come back within five minutes at most.
   /// </summary>
   public static readonly TimeSpan MaximumRefusedItemRetryDelay = TimeSpan.FromMinutes(5);
   /// <summary>
   /// Ceiling of the whole-lane backoff computed by LaneRetryDelay.
   /// </summary>
   public static readonly TimeSpan MaximumLaneRetryDelay = TimeSpan.FromMinutes(1);
   /// <summary>
   /// Failure count from which an entry is withheld; below it ItemRetryDelay is zero and the entry
   /// is retried on the next run.
   /// </summary>
   public const int SmallObjectFailureLimit = 3;
   /// <summary>
   /// These bounds and the ones below cap the SyncLimits the constructor accepts; limits outside
   /// them leave the coordinator without limits, and Ready then refuses every pass and download
   /// run.
   /// </summary>
   public const int MaximumSaleEntries = 1_000_000;
   public const int MaximumSnapshotPages = 4096;
   /// <summary>
   /// Also the most pages one pass commits, whatever MaximumPages allows.
   /// </summary>
   public const int PagesPerSync = 256;
   public const int MaximumDownloadConcurrency = 8;
   /// <summary>
   /// Upper size of one authorize-batch request as counted by BatchBytes and ItemBytes; a group
   /// stops growing before it would exceed this.
   /// </summary>
   public const int MaximumBatchRequestBytes = 16384;
   /// <summary>
   /// How many times a poll commit that was refused is rebased onto a fresh read before the pass
   /// fails.
   /// </summary>
   internal const int PollCommitRebases = 3;

   /// <summary>
   /// A kept batch answer is used only while at least this much of its lifetime is left; otherwise
   /// the item makes its own request.
   /// </summary>
   public static readonly TimeSpan MinimumPrefetchedLifetime = TimeSpan.FromSeconds(120);
   /// <summary>
   /// Upper clamp for observed authorization lifetimes, and the lifetime assumed before any has
   /// been observed.
   /// </summary>
   public static readonly TimeSpan MaximumAuthorizationLifetime = TimeSpan.FromSeconds(300);
   /// <summary>
   /// Slack added to the estimated transfer time when judging a kept answer, and taken off the
   /// observed lifetime when sizing a new lane.
   /// </summary>
   public static readonly TimeSpan TransferMargin = TimeSpan.FromSeconds(60);
   /// <summary>
   /// How long a link-rate sample stays usable; after that LinkRate.Estimate is null and LaneFits
   /// admits only a first lane.
   /// </summary>
   public static readonly TimeSpan RateLifetime = TimeSpan.FromMinutes(10);
   /// <summary>
   /// Slack taken off each running lane's remaining authorization window in LaneFits.
   /// </summary>
   public static readonly TimeSpan RunningMargin = TimeSpan.FromSeconds(10);

   /// <summary>
   /// Every dependency is optional: Ready refuses without limits, feed or state, and
   /// DownloadPendingAsync refuses without downloads, storage or clock.
   /// </summary>
   private readonly ISyncFeed? feed;
   private readonly ITransactionalSyncState? state;
   private readonly ISyncDownloads? downloads;
   private readonly IVerifiedSyncStorage? storage;
   private readonly TimeProvider? clock;
   private readonly SyncLimits? limits;
   private readonly StillAdmissionPolicy stillAdmission;
   private readonly Action? smallObjectWithheld;
   private readonly Action? upgradeRequired, profileV1Only;
   /// <summary>
   /// Lane count currently configured; read with Volatile so SetDownloadConcurrency can change it
   /// while a run plans or admits lanes.
   /// </summary>
   private int downloadConcurrency;
   /// <summary>
   /// Copy published through Limits, kept in step with downloadConcurrency, while limits keeps the
   /// constructor's values for all internal checks.
   /// </summary>
   private SyncLimits limitsView;
   /// <summary>
   /// Number of poll passes currently waiting for the sync lane; while it is positive a budgeted
   /// snapshot does not start another page.
   /// </summary>
   private int pollWaiters;
   /// <summary>
   /// When the present sync-lane holder entered and its budget, null for an unbudgeted holder;
   /// LaneWedged reads both under laneGate.
   /// </summary>
   private long? laneHeldSince;
   private TimeSpan? laneHolderBudget;

   /// <summary>
   /// Zero below SmallObjectFailureLimit, then one minute doubled per extra failure and capped.
   /// Example: 3 failures give 1 min, 5 give 4 min, 9 give 64 min capped to 60, or to 5 when
   /// refused. The shift is capped at 6 so it cannot overflow.
   /// </summary>
   public static TimeSpan ItemRetryDelay(int failures, bool refused = false) =>
      failures >= SmallObjectFailureLimit
         ? TimeSpan.FromTicks(Math.Min((refused
            ? MaximumRefusedItemRetryDelay : MaximumItemRetryDelay).Ticks,
            SmallObjectRetryDelay.Ticks << Math.Min(failures - SmallObjectFailureLimit, 6)))
         : TimeSpan.Zero;
   /// <summary>
   /// One second (10,000,000 ticks) doubled per extra failure: 1 failure waits 1 s, 4 wait 8 s, 7
   /// or more reach 64 s and are capped at 60 s.
   /// </summary>
   public static TimeSpan LaneRetryDelay(int failures) =>
      failures <= 0 ? TimeSpan.Zero : TimeSpan.FromTicks(
         Math.Min(MaximumLaneRetryDelay.Ticks, 10_000_000L << Math.Min(failures - 1, 6)));
   /// <summary>
   /// One minute doubled per extra save failure: 1 failure waits 1 min, 3 wait 4 min, 7 or more are
   /// capped at 60 min.
   /// </summary>
   public static TimeSpan SaveRetryDelay(int failures) =>
      failures <= 0 ? TimeSpan.Zero : TimeSpan.FromTicks(Math.Min(MaximumItemRetryDelay.Ticks,
         SmallObjectRetryDelay.Ticks << Math.Min(failures - 1, 6)));
   /// <summary>
   /// Null when the constructor rejected the supplied limits.
   /// </summary>
   public SyncLimits Limits => Volatile.Read(ref limitsView);
   /// <summary>
   /// Later runs and every later LaneFits admission read the new count; a concurrent run already
   /// under way keeps the number of lane tasks it launched.
   /// </summary>
   public void SetDownloadConcurrency(int lanes)
   {
      if (lanes is < 1 or > MaximumDownloadConcurrency)
         throw new ArgumentOutOfRangeException(nameof(lanes));
      Volatile.Write(ref downloadConcurrency, lanes);
      // Without accepted limits there is no view to update, though the count above is still
      // stored.
      if (limits is not null)
         Volatile.Write(ref limitsView, limits with { DownloadConcurrency = lanes }); } public IReadOnlySet<Guid> FailingItems(ISyncSession session) { var items = new HashSet<Guid>(); if (itemFailures.TryGetValue(session, out var failures)) failures.Failing(items); return items; } public IReadOnlySet<Guid> SignatureRefusedItems(ISyncSession session) { var items = new HashSet<Guid>(); if (itemFailures.TryGetValue(session, out var failures)) failures.SignatureRefused(items); return items; }
   private readonly Action<SyncRebind>? rebound;
   /// <summary>
   /// Rebind observers are notified best-effort: exceptions they throw are swallowed so they cannot
   /// fail a commit that already succeeded.
   /// </summary>
   private void ReportRebind(SyncRebind change) { try { rebound?.Invoke(change); } catch {} }
   /// <summary>
   /// Failure records per session object; being a ConditionalWeakTable, a record lives only as long
   /// as its session is reachable.
   /// </summary>
   private readonly ConditionalWeakTable<ISyncSession, ItemFailures> itemFailures = new();
   /// <summary>
   /// syncLane admits one snapshot or poll pass at a time and downloadLane one download run; being
   /// separate, a download can overlap a pass and relies on the reset epoch to notice it.
   /// </summary>
   private readonly SemaphoreSlim syncLane = new(1), downloadLane = new(1);
   private readonly object laneGate = new();
   /// <summary>
   /// Reset latch per session, shared by passes and downloads; DownloadSession reads it.
   /// </summary>
   private readonly ConditionalWeakTable<ISyncSession, ResetLatch> resets = new();
   private readonly Action? batchRejected;
   /// <summary>
   /// Optional pacing of authorize calls; while it reports Holding, a download run does nothing.
   /// </summary>
   private readonly DownloadPacer? pacer;
   /// <summary>
   /// Per-session record of item failures and of lane and save backoff. It is tied to one scope,
   /// generation and sale epoch, and Prepare clears it when any of them changes.
   /// </summary>
   private sealed class ItemFailures(TimeProvider time)
   {
      /// <summary>
      /// Per representation: the entry as it failed, failure count capped at 64, timestamp of the
      /// last failure, a sequence for ordering, and the refused and signature flags of the last
      /// failure.
      /// </summary>
      private readonly Dictionary<Guid, (ManifestEntry? Entry, int Count, long At, long Order, bool Refused, bool Signature)> failures = new();
      private SyncScope? scope;
      private Guid generation;
      private string? saleEpoch;
      private int laneFailures;
      private long laneFailedAt, sequence;
      private int saveFailures;
      private long saveFailedAt;
      /// <summary>
      /// Set by DeviceRefused and cleared only by PassStarts; while set, a success does not clear
      /// the lane backoff the refusal started.
      /// </summary>
      private bool deviceRest;
      private readonly object sync = new();
      /// <summary>
      /// Resting while either the lane backoff or the save backoff, measured from its last failure,
      /// has not yet run out.
      /// </summary>
      public bool LaneResting()
      {
         lock (sync) return laneFailures > 0 &&
               time.GetElapsedTime(laneFailedAt, time.GetTimestamp()) < LaneRetryDelay(laneFailures) ||
            saveFailures > 0 &&
               time.GetElapsedTime(saveFailedAt, time.GetTimestamp()) < SaveRetryDelay(saveFailures);
      }
      /// <summary>
      /// Capped at 64 like the other counts; SaveRetryDelay stops doubling after six steps anyway.
      /// </summary>
      public void SaveFailed()
      {
         lock (sync)
         {
            saveFailures = Math.Min(saveFailures + 1, 64);
            saveFailedAt = time.GetTimestamp();
         }
      }
      public void Saved()
      {
         lock (sync)
         {
            // A successful save always clears save backoff, but clears lane backoff only when no
            // device refusal happened in this run.
            if (!deviceRest) laneFailures = 0;
            saveFailures = 0;
         }
      }
      /// <summary>
      /// Failures that made no counted request, and origin refusals of previously failed items,
      /// grow the lane backoff.
      /// </summary>
      public void LaneFailed()
      {
         lock (sync) { laneFailures = Math.Min(laneFailures + 1, 64);
            laneFailedAt = time.GetTimestamp(); }
      }
      public void LaneWorks() { lock (sync) if (!deviceRest) laneFailures = 0; }
      /// <summary>
      /// Like LaneFailed, and also pins the lane backoff until the next run starts, so later
      /// successes in this run do not clear it.
      /// </summary>
      public void DeviceRefused()
      {
         lock (sync)
         {
            laneFailures = Math.Min(laneFailures + 1, 64);
            laneFailedAt = time.GetTimestamp();
            deviceRest = true;
         }
      }
      /// <summary>
      /// Called at the start of each download run after the resting check, so a device refusal pins
      /// backoff for one run only.
      /// </summary>
      public void PassStarts() { lock (sync) deviceRest = false; }
      public void Prepare(SyncScope currentScope, SyncState current)
      {
         lock (sync) PrepareLocked(currentScope, current);
      }
      /// <summary>
      /// Starts over when the scope, generation or sale epoch changed, then drops records whose
      /// item is now held, no longer listed, or listed with different content, so a changed entry
      /// starts with a clean count.
      /// </summary>
      private void PrepareLocked(SyncScope currentScope, SyncState current)
      {
         if (scope != currentScope || generation != current.Binding.Generation || saleEpoch != current.Binding.SaleEpoch)
         {
            failures.Clear(); laneFailures = 0; saveFailures = 0;
         }
         scope = currentScope; generation = current.Binding.Generation; saleEpoch = current.Binding.SaleEpoch;
         foreach (var (id, failure) in failures.ToArray())
            if (current.Held.Contains(id) || !current.Entries.TryGetValue(id, out var entry) ||
               !SameEntry(failure.Entry!, entry)) failures.Remove(id);
      }
      /// <summary>
      /// Zero for entries without a record, otherwise the sequence of their last failure, so
      /// sorting puts never-failed entries first and the most recently failed last.
      /// </summary>
      public long Order(ManifestEntry entry)
      {
         lock (sync) return failures.TryGetValue(entry.Representation.RepresentationId, out var failure)
            ? failure.Order : 0;
      }
      public bool Withheld(ManifestEntry entry)
      {
         lock (sync) return WithheldLocked(entry);
      }
      /// <summary>
      /// Withheld only at the failure limit and only until its backoff runs out. Example: count 4,
      /// last failure 90 s ago, delay 2 min, so the entry is still withheld.
      /// </summary>
      private bool WithheldLocked(ManifestEntry entry)
      {
         return failures.TryGetValue(entry.Representation.RepresentationId, out var failure) &&
            failure.Count >= SmallObjectFailureLimit &&
            time.GetElapsedTime(failure.At, time.GetTimestamp()) <
               ItemRetryDelay(failure.Count, failure.Refused);
      }
      public bool Failed(ManifestEntry entry, bool immediate = false, bool refused = false, bool signature = false)
      {
         lock (sync) return FailedLocked(entry, immediate, refused, signature);
      }
      /// <summary>
      /// An immediate failure jumps to the limit at once: from no record it becomes count 3 and is
      /// withheld straight away. Otherwise the count grows by one. Returns whether the entry is now
      /// withheld.
      /// </summary>
      private bool FailedLocked(ManifestEntry entry, bool immediate, bool refused, bool signature)
      {
         var id = entry.Representation.RepresentationId;
         var current = failures.TryGetValue(id, out var failure) ? failure.Count : 0;
         var count = Math.Min(64, immediate ? Math.Max(current + 1, SmallObjectFailureLimit)
            : current + 1);
         failures[id] = (entry, count, time.GetTimestamp(), ++sequence, refused, signature);
         return count >= SmallObjectFailureLimit;
      }
      /// <summary>
      /// Success forgets the entry's record entirely, including its ordering.
      /// </summary>
      public void Succeeded(ManifestEntry entry)
      {
         lock (sync) failures.Remove(entry.Representation.RepresentationId);
      }
      public void Failing(HashSet<Guid> into)
      {
         lock (sync)
            foreach (var (id, failure) in failures)
               if (failure.Count >= SmallObjectFailureLimit) into.Add(id);
      }
      public void SignatureRefused(HashSet<Guid> into)
      {
         lock (sync)
            foreach (var (id, failure) in failures)
               if (failure.Signature) into.Add(id);
      }
   }
   /// <summary>
   /// Required is set while a reset, rebind or profile switch is pending and cleared once
   /// committed; Epoch rises when such a switch, rebind or feed-demanded reset starts, so sessions
   /// made earlier see themselves outdated.
   /// </summary>
   private sealed class ResetLatch
   {
      public bool Required;
      public long Epoch;
   }
   /// <summary>
   /// Wraps the caller's session for one download run: it stops being current once the caller's
   /// session does, its scope changes, a reset is pending, or a reset started after the run began.
   /// </summary>
   private sealed class DownloadSession(ISyncSession original, SyncScope scope, ResetLatch reset,
      long epoch) : ISyncSession
   {
      public SyncScope Scope => scope;
      public bool IsCurrent => original.IsCurrent && original.Scope == scope &&
         !Volatile.Read(ref reset.Required) && Volatile.Read(ref reset.Epoch) == epoch;
   }
   /// <summary>
   /// Deadline for one budgeted pass. Its token fires on caller cancellation or when the timer
   /// cancels expiry, and Expired tells the two apart. Pages counts committed pages so Budgeted can
   /// accept an expiry after progress.
   /// </summary>
   private sealed class PassBudget : IDisposable
   {
      private readonly CancellationTokenSource pass;
      private readonly TimeProvider clock;
      private readonly TimeSpan budget;
      private readonly CancellationTokenSource expiry = new();
      private ITimer? timer;
      internal int Pages;
      internal PassBudget(TimeProvider clock, TimeSpan budget,
         CancellationToken cancellation)
      {
         this.clock = clock;
         this.budget = budget;
         // Linked so one token carries both the caller's cancellation and the deadline.
         pass = CancellationTokenSource.CreateLinkedTokenSource(cancellation, expiry.Token);
      }
      internal CancellationToken Token => pass.Token;
      internal TimeSpan Length => budget;
      internal bool Expired => expiry.IsCancellationRequested;
      /// <summary>
      /// The deadline starts here, called once the pass holds the sync lane, so time spent waiting
      /// for the lane is not charged; ??= makes a second call do nothing.
      /// </summary>
      internal void Start()
      {
         timer ??= clock.CreateTimer(_ =>
         {
            // The timer may fire after Dispose has released expiry; that race is swallowed.
            try { expiry.Cancel(); }
            catch (ObjectDisposedException) {}
         }, null, budget, Timeout.InfiniteTimeSpan);
      }
      public void Dispose()
      {
         timer?.Dispose();
         pass.Dispose();
         expiry.Dispose();
      }
   }
   /// <summary>Bytes come from data that actually arrived; Integrity marks
   /// violations (wrong length, wrong hash, bad signature).</summary>
   internal sealed class FetchFlags
   {
      /// <summary>
      /// Malformed marks an unreadable authorization and Staged that the item reached the staged
      /// list. OpenedAt, Bytes and IntegralAtOpen feed the link-rate sample; ExpiresAt and Bytes
      /// let LaneFits judge whether this running lane can still finish.
      /// </summary>
      public bool Integrity, Malformed, Staged;
      public long? OpenedAt;
      public long Bytes;
      public double IntegralAtOpen;
      public Func<double>? BeginTransfer;
      public long ExpiresAt;
   }
   /// <summary>Observed bytes/second of the shared link.  An estimate
   /// expires after RateLifetime.</summary>
   internal sealed class LinkRate(TimeProvider time)
   {
      private readonly object sync = new();
      /// <summary>
      /// Null until the first positive sample.
      /// </summary>
      private double? bytesPerSecond;
      private long sampledAt;
      public double? Estimate
      {
         get
         {
            lock (sync) return bytesPerSecond is { } bytes &&
               time.GetElapsedTime(sampledAt) <= RateLifetime ? bytes : null;
         }
      }
      public void Sample(long bytes, TimeSpan elapsed, double averageLanes)
      {
         // Zero-byte samples are ignored, and elapsed time is floored at one millisecond to avoid
         // dividing by zero.
         if (bytes <= 0) return;
         var seconds = Math.Max(elapsed.TotalSeconds, 0.001);
         // The object's own rate, scaled by the average number of lanes that
         // were transferring alongside it.
         var sample = bytes / seconds * Math.Max(1, averageLanes);
         lock (sync)
         {
            var fresh = bytesPerSecond is not null &&
               time.GetElapsedTime(sampledAt) <= RateLifetime;
            // A fresh estimate is averaged half and half with the new sample; a stale one is
            // replaced. Example: 10 MB in 5 s beside two lanes on average gives 4 MB/s; with a
            // fresh 2 MB/s estimate the result is 3 MB/s.
            bytesPerSecond = fresh ? (bytesPerSecond!.Value + sample) / 2 : sample;
            sampledAt = time.GetTimestamp();
         }
      }
   }
   /// <summary>Admits lanes while LaneFits judges that the measured link rate
   /// carries them all within their authorizations; a lane entering alone
   /// runs by itself.</summary>
   internal sealed class LaneGate(SyncCoordinator owner)
   {
      private readonly object sync = new();
      private readonly List<Lane> lanes = [];
      /// <summary>
      /// Set while a lane admitted alone runs; it blocks every other admission until that lane
      /// exits and the gate is empty.
      /// </summary>
      private bool solo;
      /// <summary>
      /// Created on the first wait and completed and cleared by Exit, so all waiters of one round
      /// wake together once.
      /// </summary>
      private TaskCompletionSource? changed;
      // Lane-seconds of transfer, so a sample can be scaled by the average
      // number of lanes that were actually transferring over its interval.
      private double integral;
      private int transferring;
      /// <summary>
      /// Start of the interval not yet added to integral.
      /// </summary>
      private long changedAt = owner.clock.GetTimestamp();
      public int Active { get { lock (sync) return lanes.Count; } }
      public double Integral { get { lock (sync) { Advance(); return integral; } } }
      /// <summary>
      /// Adds transferring lanes times seconds since the last change; called under sync before
      /// every change to transferring or lanes.
      /// </summary>
      private void Advance()
      {
         var now = owner.clock.GetTimestamp();
         integral += transferring * owner.clock.GetElapsedTime(changedAt, now).TotalSeconds;
         changedAt = now;
      }
      /// <summary>
      /// Returns the integral as the lane starts counting; with EndTransfer's value, the difference
      /// over elapsed seconds is the average number transferring. Example: 10 s beside one other
      /// lane throughout gives a difference of 20 and an average of 2.
      /// </summary>
      public double BeginTransfer() { lock (sync) { Advance(); transferring++; return integral; } }
      public double EndTransfer()
      {
         lock (sync) { Advance(); transferring = Math.Max(0, transferring - 1); return integral; }
      }
      /// <summary>
      /// Hands the lane a way to start counting transfer, then loops until admitted. An alone lane
      /// needs the gate empty; any other lane needs no alone lane inside and LaneFits to accept it
      /// beside the running ones.
      /// </summary>
      public async Task EnterAsync(Lane lane, bool alone, CancellationToken cancellation)
      {
         lane.Flags.BeginTransfer = BeginTransfer;
         for (;;)
         {
            Task wait;
            lock (sync)
            {
               if (alone ? lanes.Count == 0 : !solo && owner.LaneFits(lanes, lane))
               {
                  Advance(); lanes.Add(lane); solo = alone; break;
               }
               // Waits on the current round's signal, creating it if this is the first waiter
               // since the last exit.
               wait = (changed ??= new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
            // LaneFits' verdict changes over time as running lanes move
            // bytes: re-ask once a second rather than waiting for an exit.
            using var recheck = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            var timer = Task.Delay(TimeSpan.FromSeconds(1), owner.clock, recheck.Token);
            // Wakes on an exit or after one second, whichever comes first; caller cancellation
            // ends the wait with an exception.
            await Task.WhenAny(wait, timer).WaitAsync(cancellation);
            // Cancels the one-second delay when the exit signal won, so no timer is left pending.
            recheck.Cancel();
         }
      }
      public void Exit(Lane lane)
      {
         TaskCompletionSource? announce;
         lock (sync)
         {
            // The integral is advanced first so the time counted up to now is kept.
            Advance(); lanes.Remove(lane);
            // An empty gate always clears solo, so the next lanes are judged normally.
            if (lanes.Count == 0) solo = false;
            announce = changed; changed = null;
         }
         // Completed outside the lock; continuations run asynchronously because of the creation
         // option.
         announce?.TrySetResult();
      }
   }
   /// <summary>
   /// One admitted transfer: its expected size and the flags FetchAsync updates while it runs.
   /// </summary>
   internal sealed class Lane(long size)
   {
      public long Size => size;
      internal readonly FetchFlags Flags = new();
   }
   /// <summary>
   /// Accepts limits only if every field lies within the class bounds; otherwise limits, the view
   /// and the initial concurrency stay unset and Ready refuses all work.
   /// </summary>
   public SyncCoordinator(SyncLimits? limits = null, ISyncFeed? feed = null,
      ITransactionalSyncState? state = null, ISyncDownloads? downloads = null,
      IVerifiedSyncStorage? storage = null, TimeProvider? clock = null,
      StillAdmissionPolicy? stillAdmission = null,
      Action? smallObjectWithheld = null,
      Action? upgradeRequired = null, Action? profileV1Only = null,
      DownloadPacer? pacer = null,
      Action? batchRejected = null, Action<SyncRebind>? rebound = null)
   {
      this.batchRejected = batchRejected;
      this.rebound = rebound; this.smallObjectWithheld = smallObjectWithheld;
      this.upgradeRequired = upgradeRequired; this.profileV1Only = profileV1Only;
      this.pacer = pacer;
      // Without a policy the default is built from the value 1m, whose meaning
      // StillAdmissionPolicy defines.
      this.stillAdmission = stillAdmission ?? new StillAdmissionPolicy(1m);
      this.feed = feed; this.state = state;
      this.downloads = downloads; this.storage = storage; this.clock = clock;
      // For example, a ChunkBytes of 2 MiB or a DownloadConcurrency of 9 rejects the whole set.
      if (limits is not null &&
         limits.MaximumPages is >= 1 and <= MaximumSnapshotPages &&
         limits.MaximumEntries is >= 1 and <= MaximumSaleEntries &&
         limits.DownloadsPerRun is >= 1 and <= PagesPerSync &&
         limits.DownloadBytesPerRun is >= 1 and <= 2_147_483_648 &&
         limits.ChunkBytes is >= 1 and <= 1_048_576 &&
         limits.DownloadConcurrency is >= 1 and <= MaximumDownloadConcurrency)
      {
         this.limits = limits;
         limitsView = limits;
         downloadConcurrency = limits.DownloadConcurrency;
      }
      // The link rate falls back to the system clock, though DownloadPendingAsync itself refuses
      // to run without a clock.
      linkRate = new(clock ?? TimeProvider.System);
   }
   /// <summary>
   /// Unbudgeted passes run up to the page limit and stop only on readiness, caller cancellation or
   /// failure.
   /// </summary>
   public Task SnapshotAsync(ISyncSession session, CancellationToken cancellation = default) =>
      Sync(session, true, cancellation);
   public Task PollChangesAsync(ISyncSession session,
      CancellationToken cancellation = default) =>
      Sync(session, false, cancellation);

   /// <summary>Runs one pass bounded by a strictly positive duration.  Expiry
   /// is not a failure once at least one page has committed; pass only
   /// regular app or test-host cancellation.</summary>
   public Task SnapshotAsync(ISyncSession session, TimeSpan budget,
      CancellationToken cancellation) => Budgeted(session, true, budget, cancellation);
   public Task PollChangesAsync(ISyncSession session, TimeSpan budget,
      CancellationToken cancellation) => Budgeted(session, false, budget, cancellation);
   /// <summary>
   /// Rejects zero or negative budgets, runs the pass on the combined token, and swallows only the
   /// deadline's own cancellation, and only after at least one page committed.
   /// </summary>
   private async Task Budgeted(ISyncSession session, bool snapshot, TimeSpan budget,
      CancellationToken cancellation)
   {
      if (budget <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(budget));
      // Created before the lane wait; its timer starts inside Sync once the lane is held.
      using var pass = new PassBudget(Clock, budget, cancellation);
      try
      {
         await Sync(session, snapshot, pass.Token, pass);
      }
      catch (OperationCanceledException) when (!cancellation.IsCancellationRequested &&
         pass.Expired && pass.Pages > 0)
      {
         // Only the embedded pass deadline is consumed.  App shutdown, app
         // cancellation, feed failures, and first-page faults keep their normal
         // error semantics.
      }
   }

   private TimeProvider Clock => clock ?? TimeProvider.System;

   /// <summary>Acquires the one-slot sync lane.  A budgeted waiter gives up
   /// once the current holder has been inside longer than its own budget
   /// plus the waiter's.</summary>
   private async Task EnterSyncLane(bool snapshot, PassBudget? budget,
      CancellationToken cancellation)
   {
      // Counted only while waiting, not while holding the lane.
      if (!snapshot) Interlocked.Increment(ref pollWaiters);
      try
      {
         // An unbudgeted pass waits as long as it takes; a budgeted one may give up on a wedged
         // holder.
         if (budget is null) await syncLane.WaitAsync(cancellation);
         else await WaitForLane(budget.Length, cancellation);
      }
      finally
      {
         if (!snapshot) Interlocked.Decrement(ref pollWaiters);
      }
      // Records the new holder for LaneWedged; an unbudgeted holder has no budget and is never
      // judged wedged.
      lock (laneGate)
      {
         laneHeldSince = Clock.GetTimestamp();
         laneHolderBudget = budget?.Length;
      }
   }
   /// <summary>
   /// Waits in steps of the waiter's budget. After each step that ends without the lane, it checks
   /// whether the holder is wedged and, if so, cancels its own wait and fails with Timeout.
   /// </summary>
   private async Task WaitForLane(TimeSpan budget, CancellationToken cancellation)
   {
      using var abandon = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
      var wait = syncLane.WaitAsync(abandon.Token);
      try
      {
         while (!wait.IsCompleted)
         {
            if (ReferenceEquals(await Task.WhenAny(
               wait, Task.Delay(budget, Clock, abandon.Token)), wait))
               break;
            // A holder that is not yet wedged is waited on for another step.
            if (!LaneWedged(budget)) continue;
            abandon.Cancel();
            try
            {
               // Cancelling may lose to the lane being granted at the same moment; awaiting the
               // wait tells which happened, so a granted lane is kept and not leaked.
               await wait;
               return; // the holder left between the timer and the cancel
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
               // Abandoned: the holder is wedged.
               throw new SyncRefusedException { SyncFailure = SyncFailure.Timeout };
            }
         }
         await wait;
      }
      finally
      {
         // Also ends the pending delay tasks left by the loop.
         abandon.Cancel();
      }
   }
   /// <summary>True when the current holder has already been inside longer
   /// than its own budget plus the waiter's.</summary>
   private bool LaneWedged(TimeSpan waiting)
   {
      // Example: a holder with a 30 s budget and a waiter with 20 s; once the holder has been
      // inside 50 s, the waiter gives up.
      lock (laneGate)
         return laneHeldSince is { } held && laneHolderBudget is { } holders &&
            Clock.GetElapsedTime(held) >= holders + waiting;
   }
   private void LeaveSyncLane()
   {
      // The holder record is cleared before the release, so it cannot wipe the record of the next
      // holder.
      lock (laneGate) { laneHeldSince = null; laneHolderBudget = null; }
      syncLane.Release();
   }
   /// <summary>Runs one snapshot or poll pass under the sync lane: moves state
   /// to the session's profile, confirms and applies a reassignment, persists
   /// a pending reset, then fetches and commits pages until the state is
   /// ready, the page limit is reached, or the budget stops the pass.  A
   /// refused poll commit is rebased onto a later state that only added held
   /// items.</summary>
   private async Task Sync(ISyncSession session, bool snapshot,
      CancellationToken cancellation, PassBudget? budget = null)
   {
      // Entered before the try so the finally releases only a lane that is actually held.
      await EnterSyncLane(snapshot, budget, cancellation);
      // The failure reported when an unexpected exception escapes; it moves along as the pass goes
      // between binding checks, store work and feed work.
      var stage = SyncFailure.Binding;
      try
      {
         Ready(session);
         var scope = session.Scope;
         budget?.Start();
         var current = await state!.ReadAsync(scope, cancellation);
         Current(session, scope);
         // State committed under a Binding.V other than the scope's SyncVersion is rewritten
         // first, and the pass becomes a snapshot whatever the caller asked.
         if (current is not null && current.Binding.V != scope.SyncVersion)
         {
            stage = SyncFailure.Store;
            current = await SwitchProfile(session, scope, current, cancellation);
            snapshot = true;
         }
         SyncFeedResult? confirmed = null;
         // A reassignment is first confirmed by fetching the new first snapshot page; the response
         // is kept so the loop's first round reuses it instead of asking again.
         if (current is not null && SyncBindings.Reassigned(current.Binding, scope))
         {
            stage = SyncFailure.AwaitingRebind;
            confirmed = await ConfirmAssignment(scope, cancellation);
            Current(session, scope);
            stage = SyncFailure.Store;
            current = await Rebind(session, scope, current, cancellation);
            snapshot = true;
         }
         stage = SyncFailure.Binding;
         // After any switch or rebind, the committed binding must now match the scope exactly.
         if (current is not null) MatchScope(current.Binding, scope);
         // A reset left pending by an earlier pass or by a feed answer seen elsewhere is committed
         // before any page is fetched.
         if (Volatile.Read(ref resets.GetValue(session, _ => new()).Required))
         {
            stage = SyncFailure.Store;
            current = await PersistReset(session, scope, current, cancellation);
         }
         // A poll needs a completed snapshot to continue from; a snapshot pass is refused while a
         // change poll is in progress.
         if (!snapshot && (current is null ||
            current.Phase is SyncPhase.Snapshot or SyncPhase.SnapshotRequired))
            throw Refused(SyncFailure.Other);
         if (snapshot && current?.Phase == SyncPhase.Changes)
            throw Refused(SyncFailure.Other);
         // Example: MaximumPages 1000 allows at most 256 rounds in this pass.
         var pages = Math.Min(limits!.MaximumPages, PagesPerSync);
         // The first round always runs. Later rounds need no budget, or an unexpired one, and a
         // budgeted snapshot also yields once a poll waits for the lane.
         for (var round = 0; round < pages && (round == 0 || budget is null ||
            !budget.Expired && (!snapshot || Volatile.Read(ref pollWaiters) <= 0)); round++)
         {
            stage = snapshot ? SyncFailure.SnapshotUnavailable : SyncFailure.ChangesUnavailable;
            Current(session, scope);
            var revision = current?.Revision ?? 0;
            // Revision cannot advance past long.MaxValue, so such a state is refused rather than
            // overflowing.
            if (revision == long.MaxValue) throw Refused();
            SyncState next;
            RemovalFence fence;
            if (snapshot)
            {
               var continuing = current?.Phase == SyncPhase.Snapshot;
               // A continuing snapshot resumes from the stored cursor, which must have been issued
               // under the same profile.
               if (continuing && !TokenVersion(current!.CursorVersion, current.Binding.V))
                  throw Refused();
               // A fresh snapshot after a confirmed reassignment reuses the confirmation page;
               // clearing confirmed makes later rounds fetch normally.
               var response = !continuing && confirmed is not null ? confirmed
                  : await feed!.ManifestAsync(scope, continuing ? current!.Cursor : null, cancellation);
               confirmed = null;
               Current(session, scope);
               stage = SyncFailure.Store;
               var page = await Page(session, current, response, cancellation);
               Current(session, scope);
               stage = SyncFailure.SnapshotRefused;
               var manifest = SyncWire.Manifest(page.Body);
               MatchPageProfile(manifest.Binding, scope);
               // The page's declared version must match the scope, and an upgrade flag is
               // tolerated only under SyncVersion 1.
               if (page.SyncVersion != scope.SyncVersion ||
                  page.UpgradeRequired && scope.SyncVersion != 1) throw Refused();
               // The final page must carry one checkpoint header, which becomes the token the next
               // poll starts from.
               var checkpoint = Checkpoint(page, manifest.NextCursor is null);
               var high = SyncWire.Number(manifest.Binding.HighWatermark);
               if (continuing && manifest.Binding != current!.Binding) throw Refused();
               if (!continuing && current is not null)
               {
                  // A fresh snapshot may not return to a generation already replaced.
                  if (current.RetiredGenerations.Contains(manifest.Binding.Generation))
                     throw Refused();
                  // Within one generation the watermark may not go back, and may repeat only when
                  // a snapshot was required. Example: applied through 100 and Ready, a new
                  // snapshot at 100 is refused and one at 101 accepted.
                  if (current.Binding.Generation == manifest.Binding.Generation &&
                     (high < current.AppliedThrough || high == current.AppliedThrough &&
                      current.Phase != SyncPhase.SnapshotRequired))
                     throw Refused();
                  // The sale epoch may never decrease.
                  if (SyncWire.Number(manifest.Binding.SaleEpoch) <
                     SyncWire.Number(current.Binding.SaleEpoch))
                     throw Refused();
               }
               // Entries accumulate across the pages of one snapshot; a fresh snapshot starts
               // empty.
               var entries = continuing ? current!.Entries
                  : ImmutableDictionary<Guid, ManifestEntry>.Empty;
               var sameGeneration = current?.Binding.Generation == manifest.Binding.Generation;
               // Item revisions carry across snapshots of the same generation so an item cannot
               // move backwards; a new generation starts with none.
               var revisions = sameGeneration ? current!.ItemRevisions
                  : ImmutableDictionary<Guid, long>.Empty;
               // baseline is what the device already had: carried across pages, the previous
               // entries in the same generation, or only the held entries in a new generation.
               var baseline = continuing ? current!.SnapshotBaseline
                  : sameGeneration ? current!.Entries : HeldEntries(current);
               var held = current?.Held ?? ImmutableHashSet.Create<Guid>();
               foreach (var entry in manifest.Entries)
               {
                  var id = entry.Representation.RepresentationId;
                  // An item listed twice across the pages of one snapshot is refused.
                  if (entries.ContainsKey(id)) throw Refused();
                  var itemRevision = SyncWire.Number(entry.ItemRevision);
                  // A lower item revision is refused, and an equal one only passes if the entry is
                  // identical to the baseline. Example: known 7, incoming 7 with a changed length
                  // is refused; incoming 8 is accepted.
                  if (revisions.TryGetValue(id, out var known) &&
                     (itemRevision < known || itemRevision == known &&
                      (!baseline.TryGetValue(id, out var before) || !SameEntry(before, entry))))
                     throw Refused();
                  entries = entries.Add(id, entry);
                  revisions = revisions.SetItem(id, itemRevision);
               }
               // Records the next cursor so a feed that repeats a cursor, or exceeds MaximumPages
               // cursors, is refused instead of looping.
               var seen = Cursors(continuing ? current!.SeenCursors
                  : ImmutableHashSet.Create<string>(), manifest.NextCursor);
               var retired = current?.RetiredGenerations ?? ImmutableHashSet.Create<Guid>();
               // Moving to a new generation retires the old one; more than 128 retired generations
               // are refused.
               if (!continuing && current is not null &&
                  manifest.Binding.Generation != current.Binding.Generation)
                  retired = retired.Add(current.Binding.Generation);
               if (retired.Count > 128) throw Refused();
               var dropped = ImmutableArray<Guid>.Empty;
               // Only on the final page: held items that disappeared, had no baseline, or whose
               // bytes changed stop being held, and their ids go into the removal fence.
               if (manifest.NextCursor is null)
               {
                  dropped = held.Where(heldId => !entries.TryGetValue(heldId, out var kept) ||
                     !baseline.TryGetValue(heldId, out var old) ||
                     !SyncBindings.SameBytes(old, kept)).ToImmutableArray();
                  if (!dropped.IsEmpty) held = held.Except(dropped);
               }
               var more = manifest.NextCursor is not null;
               // Until the last page the state stays in Snapshot with a cursor and baseline; the
               // last page makes it Ready, sets CompleteThrough to the watermark and records the
               // checkpoint.
               next = new SyncState(revision + 1, manifest.Binding,
                  more ? SyncPhase.Snapshot : SyncPhase.Ready, high,
                  more ? (long?)null : high, manifest.NextCursor, entries, held, retired, seen,
                  revisions, more ? baseline : ImmutableDictionary<Guid, ManifestEntry>.Empty,
                  checkpoint ?? current?.CompletedCheckpoint,
                  more ? scope.SyncVersion : (int?)null,
                  checkpoint is not null ? scope.SyncVersion : current?.CheckpointVersion,
                  page.UpgradeRequired);
               fence = new(false, dropped);
            }
            else
            {
               // Continues a paged change poll from its cursor, or starts one from the last
               // completed checkpoint.
               var continuing = current!.Phase == SyncPhase.Changes;
               var token = continuing ? current.Cursor : current.CompletedCheckpoint;
               // The token must be opaque and printable and carry the current profile.
               if (!Opaque(token) || !TokenVersion(
                  continuing ? current.CursorVersion : current.CheckpointVersion, current.Binding.V))
                  throw Refused();
               var response = await feed!.ChangesAsync(scope, token!, cancellation);
               Current(session, scope);
               stage = SyncFailure.Store;
               var page = await Page(session, current, response, cancellation);
               Current(session, scope);
               stage = SyncFailure.ChangesRefused;
               var changes = SyncWire.Changes(page.Body);
               MatchPageProfile(changes.Binding, scope);
               if (page.SyncVersion != scope.SyncVersion ||
                  page.UpgradeRequired && scope.SyncVersion != 1) throw Refused();
               var checkpoint = Checkpoint(page, changes.NextCursor is null);
               var high = SyncWire.Number(changes.Binding.HighWatermark);
               // A change page must stay in the current generation, repeat the binding mid-poll,
               // and never move the watermark or sale epoch back.
               if (changes.Binding.Generation != current.Binding.Generation ||
                  continuing && changes.Binding != current.Binding ||
                  high < current.AppliedThrough ||
                  SyncWire.Number(changes.Binding.SaleEpoch) < SyncWire.Number(current.Binding.SaleEpoch))
                  throw Refused();
               // The last page, and only it, carries CompleteThrough, and it must equal the
               // watermark.
               if ((changes.NextCursor is null) != (changes.CompleteThrough is not null) ||
                  changes.CompleteThrough is not null && SyncWire.Number(changes.CompleteThrough) != high)
                  throw Refused();
               var entries = current.Entries;
               var held = current.Held;
               var revisions = current.ItemRevisions;
               var applied = current.AppliedThrough;
               var removed = ImmutableArray.CreateBuilder<Guid>();
               foreach (var change in changes.Changes)
               {
                  var sequence = SyncWire.Number(change.Sequence);
                  // Sequences must follow everything applied and stay within the watermark; since
                  // applied moves to each sequence, a page must list them strictly increasing.
                  // Example: applied 40, high 50: 41, 43, 50 pass; a repeated 43 fails.
                  if (sequence <= applied || sequence > high) throw Refused();
                  var id = change.Entry?.Representation.RepresentationId ?? change.RepresentationId!.Value;
                  var itemRevision = SyncWire.Number(change.Entry?.ItemRevision ?? change.ItemRevision);
                  // A revision may not go back and an upsert must raise it; a remove at the same
                  // revision is accepted.
                  if (revisions.TryGetValue(id, out var known) &&
                     (itemRevision < known || itemRevision == known && change.Kind == "upsert"))
                     throw Refused();
                  // A held item stays held only for an upsert with the same bytes; any other
                  // change unholds it and adds it to the removal fence.
                  var keep = change.Kind == "upsert" && held.Contains(id) &&
                     entries.TryGetValue(id, out var existing) &&
                     SyncBindings.SameBytes(existing, change.Entry!);
                  revisions = revisions.SetItem(id, itemRevision);
                  if (!keep)
                  {
                     held = held.Remove(id);
                     removed.Add(id);
                  }
                  entries = change.Kind == "remove" ? entries.Remove(id) : entries.SetItem(id, change.Entry!);
                  applied = sequence;
               }
               var seen = Cursors(continuing ? current.SeenCursors
                  : ImmutableHashSet.Create<string>(), changes.NextCursor);
               // Mid-poll pages advance AppliedThrough to the last applied sequence; the last page
               // sets it and CompleteThrough to the watermark and returns to Ready.
               next = current with
               {
                  Revision = revision + 1, Binding = changes.Binding,
                  Phase = changes.NextCursor is null ? SyncPhase.Ready : SyncPhase.Changes,
                  AppliedThrough = changes.NextCursor is null ? high : applied,
                  CompleteThrough = changes.NextCursor is null ? high : current.CompleteThrough,
                  Cursor = changes.NextCursor,
                  CompletedCheckpoint = checkpoint ?? current.CompletedCheckpoint,
                  Entries = entries, Held = held, SeenCursors = seen, ItemRevisions = revisions,
                  CursorVersion = changes.NextCursor is not null ? scope.SyncVersion : (int?)null,
                  CheckpointVersion = checkpoint is not null ? scope.SyncVersion : current.CheckpointVersion,
                  UpgradeRequired = page.UpgradeRequired
               };
               fence = new(false, removed.ToImmutable());
            }
            // Both maps are checked against MaximumEntries after every page.
            if (next.Entries.Count > limits.MaximumEntries ||
               next.ItemRevisions.Count > limits.MaximumEntries) throw Refused();
            Current(session, scope);
            stage = SyncFailure.Store;
            // Succeeds only if the stored revision is still the one read; the fence lists the
            // representations this page stopped holding.
            var committed = await state.CommitAsync(session, revision, next, fence, cancellation);
            // A refused poll commit is retried when the only interference was a commit adding held
            // items: next takes the later revision and the later held set minus this page's
            // removals. Anything else, or three failed rebases, fails the pass.
            for (var rebase = 0; !committed && !snapshot && rebase < PollCommitRebases; rebase++)
            {
               Current(session, scope);
               var latest = await state.ReadAsync(scope, cancellation);
               Current(session, scope);
               if (!AdoptedOnly(current!, latest)) break;
               next = next with
               {
                  Revision = latest!.Revision + 1,
                  Held = latest.Held.Except(fence.Representations)
               };
               committed = await state.CommitAsync(session, latest.Revision, next, fence, cancellation);
            }
            if (!committed) throw Refused();
            Current(session, scope);
            current = next;
            // Counting committed pages lets Budgeted treat a later deadline expiry as success.
            if (budget is not null) budget.Pages++;
            if (next.UpgradeRequired) ReportUpgrade();
            // A Ready state ends the pass early; otherwise the next round continues from the
            // cursor.
            if (next.Phase == SyncPhase.Ready) break;
         }
      }
      catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
      {
         // Cancellation of the pass's own token, which for a budgeted pass includes its deadline,
         // ends it unchanged.
         throw;
      }
      catch (Exception error)
      {
         // A refusal naming its failure is rethrown as a new exception keeping failure and status;
         // any other error, unnamed refusals included, reports the current stage.
         if (error is SyncRefusedException { SyncFailure: { } failure } refused)
            throw new SyncRefusedException { SyncFailure = failure, Status = refused.Status };
         throw Refused(stage);
      }
      finally
      {
         // Released on every path, so the next waiting pass can start.
         LeaveSyncLane();
      }
   }
   /// <summary>True when the only change since the read is a later commit
   /// that added held items.</summary>
   private static bool AdoptedOnly(SyncState read, SyncState? live)
   {
      // Holds only when the pass started from Ready, the live state is strictly later, its held
      // set contains everything read, and with revision and held reset to the read values all
      // other members compare equal.
      return live is not null && read.Phase == SyncPhase.Ready &&
         live.Revision > read.Revision && live.Revision < long.MaxValue &&
         live.Held.IsSupersetOf(read.Held) &&
         live with { Revision = read.Revision, Held = read.Held } == read;
   }
   /// <summary>
   /// The first match ignores the version so the upgrade and older-value callbacks fire only for
   /// the right venue, sale and assignment; the strict match then refuses any differing value.
   /// </summary>
   private void MatchPageProfile(Binding binding, SyncScope scope)
   {
      MatchScope(binding, scope, false);
      if (binding.V > scope.SyncVersion) ReportUpgrade();
      if (binding.V < scope.SyncVersion) try { profileV1Only?.Invoke(); } catch {}
      MatchScope(binding, scope, true);
   }
   private void ReportUpgrade()
   {
      try { upgradeRequired?.Invoke(); } catch {}
   }
   /// <summary>
   /// A token with no recorded version is accepted only under profile 1.
   /// </summary>
   private static bool TokenVersion(int? tokenVersion, int profile) =>
      tokenVersion == profile || (tokenVersion is null && profile == 1);
   /// <summary>Discards state persisted under another profile and requires a
   /// snapshot under the session's profile.</summary>
   private async Task<SyncState> SwitchProfile(ISyncSession session,
      SyncScope scope, SyncState current, CancellationToken ct)
   {
      // The latch is set and the epoch raised before committing, so downloads of the old state
      // stop being current at once.
      var reset = resets.GetValue(session, _ => new());
      Volatile.Write(ref reset.Required, true); Interlocked.Increment(ref reset.Epoch);
      // Up to three attempts, rereading after a superseded commit; if another writer already
      // switched, that state is returned.
      for (var attempt = 0; attempt < 3; attempt++)
      {
         Current(session, scope);
         if (attempt > 0)
            current = await state!.ReadAsync(scope, ct) ?? throw Refused();
         // Only a supported value for the same sale can be switched; anything else is a binding
         // failure.
         if (!SyncProfiles.Supported(current.Binding.V) ||
            !SyncBindings.SameSale(current.Binding, scope)) throw Refused(SyncFailure.Binding);
         if (current.Binding.V == scope.SyncVersion)
            return current;
         // The switched state keeps its generation but lists it as retired, drops every entry,
         // held item, cursor, checkpoint and item revision, and requires a snapshot.
         var retired = current.RetiredGenerations.Add(current.Binding.Generation);
         if (retired.Count > 128 || current.Revision == long.MaxValue) throw Refused();
         var next = current with
         {
            Revision = current.Revision + 1, Binding = current.Binding with
            {
               V = scope.SyncVersion,
               AssignmentRevision = scope.AssignmentRevision
            }, Phase = SyncPhase.SnapshotRequired,
            Entries = ImmutableDictionary<Guid, ManifestEntry>.Empty,
            Held = ImmutableHashSet.Create<Guid>(), Cursor = null,
            CompletedCheckpoint = null, CursorVersion = null,
            CheckpointVersion = null, CompleteThrough = null,
            SeenCursors = ImmutableHashSet.Create<string>(),
            RetiredGenerations = retired,
            ItemRevisions = ImmutableDictionary<Guid, long>.Empty,
            SnapshotBaseline = ImmutableDictionary<Guid, ManifestEntry>.Empty,
            UpgradeRequired = false
         };
         if (await state!.CommitAsync(session, current.Revision, next,
            new(true, ImmutableArray<Guid>.Empty), ct))
         {
            Current(session, scope);
            Volatile.Write(ref reset.Required, false);
            // A switch that also moved the assignment revision is reported like a rebind, passing
            // zero and the previous held count where Rebind passes its kept and dropped counts.
            if (current.Binding.AssignmentRevision != scope.AssignmentRevision)
               ReportRebind(new(scope.SaleId, current.Binding.AssignmentRevision,
                  scope.AssignmentRevision, 0, current.Held.Count, true));
            return next;
         }
      }
      throw Refused();
   }
   /// <summary>A credential is an opaque printable token, not a dictionary key.</summary>
   private static bool Opaque(string? value) =>
      value is { Length: > 0 } &&
      System.Text.Encoding.UTF8.GetByteCount(value) <= 2048 &&
      !value.Any(char.IsControl);
   /// <summary>
   /// Non-final pages must carry no checkpoint header and the final page exactly one, which must be
   /// opaque; a default array is refused.
   /// </summary>
   private static string? Checkpoint(SyncFeedPage page, bool final)
   {
      if (page.CheckpointHeaders.IsDefault ||
         (final ? page.CheckpointHeaders.Length != 1 : page.CheckpointHeaders.Length != 0))
         throw Refused();
      if (!final) return null;
      var checkpoint = page.CheckpointHeaders[0];
      if (!Opaque(checkpoint)) throw Refused();
      return checkpoint;
   }
   /// <summary>
   /// Passes pages through. Snapshot-required and upgrade-required answers latch a reset, commit it
   /// with the upgrade mark when applicable, and fail with that reason; other answers become the
   /// feed's unavailable failure.
   /// </summary>
   private async ValueTask<SyncFeedPage> Page(ISyncSession session, SyncState? current,
      SyncFeedResult response, CancellationToken cancellation)
   {
      if (response is SyncFeedPage page) return page;
      if (response is SyncFeedUpgradeRequired) ReportUpgrade();
      if (response is SyncFeedSnapshotRequired or SyncFeedUpgradeRequired)
      {
         var reset = resets.GetValue(session, _ => new());
         Volatile.Write(ref reset.Required, true);
         Interlocked.Increment(ref reset.Epoch);
         await PersistReset(session, session.Scope, current, cancellation,
            response is SyncFeedUpgradeRequired);
         throw Refused(response is SyncFeedUpgradeRequired
            ? SyncFailure.UpgradeRequired : SyncFailure.SnapshotRequired);
      }
      // A response produced by cancellation is reported as cancellation, not unavailability.
      cancellation.ThrowIfCancellationRequested();
      throw Unavailable(response);
   }
   /// <summary>Maps a feed's unavailable response to its own failure and
   /// status; anything else is a generic refusal.</summary>
   private static SyncRefusedException Unavailable(SyncFeedResult response) =>
      response is SyncFeedUnavailable unavailable
         ? new SyncRefusedException { SyncFailure = unavailable.Failure,
            Status = unavailable.Status }
         : Refused(SyncFailure.Other);
   /// <summary>Commits a reset of the current state: the feed position is
   /// cleared and a snapshot is required.  A superseded commit is retried
   /// against a fresh read, three times, then refused.</summary>
   private async ValueTask<SyncState?> PersistReset(ISyncSession session,
      SyncScope scope, SyncState? current, CancellationToken cancellation,
      bool upgrade = false)
   {
      // Retries a superseded commit against a fresh read; with no committed state there is nothing
      // to reset, so the latch is simply cleared.
      var latch = resets.GetValue(session, _ => new());
      for (var attempt = 0; attempt < 3; attempt++)
      {
         Current(session, scope);
         if (attempt > 0)
         {
            current = await state!.ReadAsync(scope, cancellation);
            Current(session, scope);
         }
         if (current is null)
         {
            Volatile.Write(ref latch.Required, false);
            return null;
         }
         // A mismatched binding fails as Binding rather than as a store failure.
         MatchScope(current.Binding, scope, failure: SyncFailure.Binding);
         if (current.Revision == long.MaxValue) throw Refused();
         var (next, dropped) = ResetState(current, current.Binding, upgrade);
         if (await state!.CommitAsync(session, current.Revision, next,
            new(false, dropped), cancellation))
         {
            Current(session, scope);
            Volatile.Write(ref latch.Required, false);
            return next;
         }
      }
      throw Refused(); // three superseded commits: retry with renewed backoff
   }
   /// <summary>
   /// Keeps entries and item revisions for the next snapshot to compare against. Mid-snapshot,
   /// entries become the baseline overlaid with pages received so far. Example: held A and B, both
   /// in the baseline, a received page changed B's bytes: B is dropped and A stays held.
   /// </summary>
   private static (SyncState State, ImmutableArray<Guid> Dropped) ResetState(
      SyncState current, Binding binding, bool upgrade)
   {
      var snapshotting = current.Phase == SyncPhase.Snapshot;
      var entries = snapshotting
         ? current.SnapshotBaseline.SetItems(current.Entries) : current.Entries;
      var dropped = current.Held.Where(id => !entries.ContainsKey(id) ||
            (snapshotting && current.Entries.TryGetValue(id, out var live) &&
             (!current.SnapshotBaseline.TryGetValue(id, out var baseline) ||
              !SyncBindings.SameBytes(baseline, live)))).ToImmutableArray();
      return (current with
      {
         Revision = current.Revision + 1, Binding = binding,
         Phase = SyncPhase.SnapshotRequired, CompleteThrough = null,
         CompletedCheckpoint = null, Cursor = null,
         CursorVersion = null, CheckpointVersion = null,
         Held = dropped.IsEmpty ? current.Held : current.Held.Except(dropped),
         SeenCursors = ImmutableHashSet.Create<string>(),
         Entries = entries,
         SnapshotBaseline = ImmutableDictionary<Guid, ManifestEntry>.Empty,
         UpgradeRequired = upgrade || current.UpgradeRequired
      }, dropped);
   }
   /// <summary>
   /// Baseline for a snapshot into a new generation: only held entries, so unheld items are free to
   /// change.
   /// </summary>
   private static ImmutableDictionary<Guid, ManifestEntry> HeldEntries(SyncState? current)
   {
      return current is not null && !current.Held.IsEmpty
         ? ImmutableDictionary.ToImmutableDictionary(current.Entries
            .Where(p => current.Held.Contains(p.Key)))
         : ImmutableDictionary<Guid, ManifestEntry>.Empty;
   }
   /// <summary>Fetches the first snapshot page to confirm that the feed serves
   /// the session's new assignment before state is rebound.</summary>
   private async Task<SyncFeedResult> ConfirmAssignment(SyncScope scope,
      CancellationToken ct)
   {
      // Feed answers are mapped as in Page, except that snapshot-required is refused here without
      // a reset.
      var response = await feed!.ManifestAsync(scope, null, ct);
      if (response is SyncFeedUpgradeRequired)
      {
         ReportUpgrade();
         throw Refused(SyncFailure.UpgradeRequired);
      }
      if (response is SyncFeedUnavailable)
         throw Unavailable(response);
      if (response is not SyncFeedPage page) throw Refused();
      // A conforming snapshot for the device's own sale proves the assignment.
      MatchScope(SyncWire.Manifest(page.Body).Binding, scope, false);
      return response;
   }
   /// <summary>Persists committed state onto the new assignment: a snapshot is
   /// required and held rows whose bytes are no longer listed are dropped.
   /// A superseded commit is retried against a fresh read, three times, then
   /// refused.</summary>
   private async Task<SyncState> Rebind(ISyncSession session,
      SyncScope scope, SyncState current, CancellationToken ct)
   {
      // As in SwitchProfile, downloads are outdated before anything is committed.
      var latch = resets.GetValue(session, _ => new());
      Volatile.Write(ref latch.Required, true); Interlocked.Increment(ref latch.Epoch);
      for (var attempt = 0; attempt < 3; attempt++)
      {
         Current(session, scope);
         if (attempt > 0)
         {
            current = await state!.ReadAsync(scope, ct) ?? throw Refused();
         }
         // If another writer already rebound, the stored state is used as it is after a full
         // match.
         if (!SyncBindings.Reassigned(current.Binding, scope))
         {
            // Already rebound: nothing to commit.
            MatchScope(current.Binding, scope, failure: SyncFailure.Binding);
            Volatile.Write(ref latch.Required, false);
            return current;
         }
         if (current.Revision == long.MaxValue) throw Refused();
         // Only the assignment revision changes in the binding; ResetState requires a snapshot and
         // drops held rows that changed.
         var (next, dropped) = ResetState(current,
            current.Binding with { AssignmentRevision = scope.AssignmentRevision }, false);
         if (await state!.CommitAsync(session, current.Revision, next,
            new(false, dropped), ct))
         {
            Current(session, scope);
            Volatile.Write(ref latch.Required, false);
            ReportRebind(new(scope.SaleId, current.Binding.AssignmentRevision,
               scope.AssignmentRevision, next.Held.Count, dropped.Length, false));
            return next;
         }
      }
      throw Refused();
   }
   /// <summary>Downloads, verifies and commits held copies of committed entries
   /// not yet held, within the run's count and byte limits, previously failed
   /// entries last, then by lot, size and id.  With a batch-capable store and
   /// more than one lane the plan runs concurrently; otherwise entries run one
   /// at a time, a run of small objects being committed together at the end.
   /// Returns the number of representations committed.</summary>
   public async Task<int> DownloadPendingAsync(ISyncSession session,
      CancellationToken cancellation = default)
   {
      // One run at a time; staged content is disposed in the finally whether or not it was
      // committed.
      await downloadLane.WaitAsync(cancellation);
      var staged = new List<VerifiedSyncItem>();
      try
      {
         try
         {
            Ready(session);
            if (downloads is null || storage is null || clock is null) throw Refused();
            var scope = session.Scope;
            var reset = resets.GetValue(session, _ => new());
            // Captures the reset epoch now, so any reset that starts later fails every check
            // against downloadSession.
            var downloadSession = new DownloadSession(session, scope, reset,
               Volatile.Read(ref reset.Epoch));
            Current(downloadSession, scope);
            var initial = await state!.ReadAsync(scope, cancellation);
            Current(downloadSession, scope);
            // Only a Ready state is downloaded from; anything else returns zero.
            if (initial is null || initial.Phase != SyncPhase.Ready) return 0;
            // State for the same sale still awaiting a profile switch or rebind is left to a sync
            // pass; state of another sale reaches MatchScope and is refused.
            if (SyncProfiles.Supported(initial.Binding.V) && SyncBindings.SameSale(initial.Binding, scope) &&
               (initial.Binding.V != scope.SyncVersion ||
                initial.Binding.AssignmentRevision != scope.AssignmentRevision))
               return 0;
            MatchScope(initial.Binding, scope);
            var failures = itemFailures.GetValue(session, _ => new ItemFailures(clock!));
            failures.Prepare(scope, initial);
            // A resting lane or a pacer holding authorize calls skips the run; PassStarts follows
            // the resting check so a device refusal rests at least one run.
            if (failures.LaneResting()) return 0;
            failures.PassStarts();
            if (pacer is { Holding: true }) return 0;
            // Candidates are unheld entries: never-failed first, then older failures, then by lot
            // with no lot last, then size and id. Example: an unfailed 5 MB item comes before a 1
            // KB item that failed once.
            var selected = initial.Entries.Values
               .Where(e => !initial.Held.Contains(e.Representation.RepresentationId))
               .OrderBy(failures.Order)
               .ThenBy(e => e.LotId.GetValueOrDefault(int.MaxValue))
               .ThenBy(e => e.Representation.Length)
               .ThenBy(e => e.Representation.RepresentationId)
               .ToArray();
            var batchState = state as ITransactionalSyncBatchState;
            // Runs concurrently only with a batch-capable store and more than one lane; an empty
            // plan falls back to the sequential path.
            if (batchState is not null && Volatile.Read(ref downloadConcurrency) > 1)
            {
               var (plan, small) = ConcurrentPlan(selected, initial, failures);
               if (plan.Length > 0)
               {
                  var lanes = new LaneGate(this);
                  return await DownloadConcurrentAsync(plan, small, batchState, staged,
                     downloadSession, scope, initial, failures,
                     Authorizer(scope, _ => plan, lanes), lanes, cancellation);
               }
            }
            // The lookahead lambda captures these locals, so it sees their values at the moment
            // each authorization is requested.
            bool? smallRun = null;
            SyncRefusedException? deferred = null;
            var remaining = limits!.DownloadBytesPerRun;
            var completed = 0;
            var attempted = 0;
            var authorizer = Authorizer(scope, current => Lookahead(selected, current, initial,
               failures, smallRun.GetValueOrDefault(), remaining, attempted));
            foreach (var entry in selected)
            {
               // Stops at the run's count limit or once a lane failure started backoff.
               if (attempted >= limits.DownloadsPerRun || failures.LaneResting()) break;
               // Withheld, not-admitted and over-budget entries are skipped without using a slot.
               if (failures.Withheld(entry) || !stillAdmission.Allows(initial, entry) ||
                  entry.Representation.Length > remaining) continue;
               if (batchState is not null)
               {
                  // With a batch store, a run is either all small objects or one large object: the
                  // first admitted entry decides, and a small run's byte budget shrinks to the
                  // batch maximum.
                  var entryIsSmall = entry.Representation.Length <= SmallObjectBatch.ObjectBytes;
                  if (smallRun is null)
                  {
                     smallRun = entryIsSmall;
                     if (entryIsSmall) remaining = Math.Min(remaining, SmallObjectBatch.MaximumBytes);
                  }
                  if (entryIsSmall != smallRun || entry.Representation.Length > remaining) continue;
                  if (attempted >= (entryIsSmall ? SmallObjectBatch.MaximumObjects : 1)) break;
               }
               // Counted before fetching, so a failed attempt still uses its slot and bytes.
               attempted++;
               remaining -= entry.Representation.Length;
               Current(downloadSession, scope);
               var live = await state.ReadAsync(scope, cancellation);
               Current(downloadSession, scope);
               // The live state is rechecked before each fetch; an entry that changed or became
               // held meanwhile is skipped.
               if (!Eligible(live, initial.Binding, entry) || !stillAdmission.Allows(live, entry))
                  continue;
               SyncState? final = null;
               var before = staged.Count;
               var flags = new FetchFlags();
               try
               {
                  (final, _) = await FetchAsync(entry, downloadSession, scope, initial,
                     authorizer, flags, staged, cancellation);
               }
               catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
               {
                  throw;
               }
               catch (Exception error)
               {
                  cancellation.ThrowIfCancellationRequested();
                  Current(downloadSession, scope);
                  var smallBatch = batchState is not null && smallRun.GetValueOrDefault();
                  var (reason, deferrable, refused, requestCounted) = Classify(error, flags, smallBatch);
                  if (reason is DownloadFailure.AuthorizeThrottled or DownloadFailure.AuthorizeUnavailable)
                  {
                     // A throttled or unavailable authorization in a small run, with nothing
                     // staged by this attempt, stops the run; items staged so far are still
                     // committed and the error is thrown afterwards. Otherwise it fails the run.
                     if (smallBatch && staged.Count == before)
                     {
                        deferred ??= (SyncRefusedException)error;
                        break;
                     }
                     throw;
                  }
                  if (reason == DownloadFailure.AuthorizeDenied)
                  {
                     // A denial rests the lane until the next run, then is handled like a
                     // throttle.
                     failures.DeviceRefused();
                     if (smallBatch && staged.Count == before)
                     {
                        deferred ??= (SyncRefusedException)error;
                        break;
                     }
                     throw;
                  }
                  // Failures that made no counted request, such as authorize transport faults,
                  // count against the lane, not the item.
                  if (!requestCounted)
                  {
                     failures.LaneFailed();
                     throw;
                  }
                  // An origin refusal or malformed authorization of an entry that failed before
                  // counts against the lane; any other counted request shows the lane works.
                  if (refused && failures.Order(entry) != 0) failures.LaneFailed();
                  else failures.LaneWorks();
                  // An attempt that had already staged its content is not charged as an item
                  // failure.
                  if (staged.Count != before) throw;
                  var latest = await state.ReadAsync(scope, cancellation);
                  Current(downloadSession, scope);
                  // An entry that changed or got held meanwhile is not charged with a failure
                  // either.
                  if (!Eligible(latest, initial.Binding, entry) || !stillAdmission.Allows(latest, entry))
                     throw;
                  // A total timeout withholds the entry at once; signature mismatches are flagged
                  // for SignatureRefusedItems.
                  var withheld = failures.Failed(entry, reason == DownloadFailure.TimeoutTotal,
                     refused, reason == DownloadFailure.Signature);
                  // Small runs keep going where they can and report the first deferred refusal
                  // after the batch commit: authorization-level refusals stop the run, transport
                  // failures and refusals of the item's own continue, and a newly withheld item
                  // continues quietly.
                  if (smallBatch && withheld)
                     try { smallObjectWithheld?.Invoke(); } catch {}
                  if (smallBatch && AuthorizeLevel(reason))
                  {
                     deferred ??= (SyncRefusedException)error;
                     break;
                  }
                  if (smallBatch && deferrable)
                  {
                     deferred ??= (SyncRefusedException)error;
                     continue;
                  }
                  if (smallBatch && !withheld && OwnFailure(error, flags) is { } own)
                  {
                     deferred ??= own;
                     continue;
                  }
                  if (smallBatch && withheld) continue;
                  throw;
               }
               // Success clears the entry's failure record before its commit.
               failures.Succeeded(entry);
               // Small-run items wait for the batch commit; others are committed against the state
               // FetchAsync read just before sealing.
               if (batchState is not null && smallRun.GetValueOrDefault()) continue;
               await Commit(() => state.CommitHeldAsync(downloadSession, final!.Revision, entry,
                  staged[^1].Content, cancellation), final!.Revision);
               Current(downloadSession, scope);
               completed++;
            }
            // The whole small run commits in one call after checking every staged item against a
            // fresh read; one ineligible item refuses the batch.
            if (batchState is not null && smallRun.GetValueOrDefault() && staged.Count > 0)
            {
               var settled = await state.ReadAsync(scope, cancellation);
               Current(downloadSession, scope);
               if (staged.Any(item => !Eligible(settled, initial.Binding, item.Entry) ||
                  !stillAdmission.Allows(settled, item.Entry))) throw Refused();
               await Commit(() => batchState.CommitHeldBatchAsync(downloadSession,
                  settled!.Revision, staged, cancellation), settled!.Revision);
               Current(downloadSession, scope);
               completed = staged.Count;
            }
            // A deferred refusal is still reported after committing what could be committed.
            if (deferred is not null) throw deferred;
            return completed;

            // A thrown commit counts as a save failure; a refused one counts only if the revision
            // is still the one used, or cannot be read. Either way the run fails.
            async Task Commit(Func<ValueTask<bool>> commit, long revision)
            {
               bool saved;
               try { saved = await commit(); }
               catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
               catch (Exception) { failures.SaveFailed(); throw; }
               if (!saved)
               {
                  // Only a still-unchanged revision counts as a failed save;
                  // a superseding commit is progress elsewhere.
                  bool confirmed;
                  try
                  {
                     var latest = await state.ReadAsync(scope, cancellation);
                     confirmed = latest is not null && latest.Revision == revision;
                  }
                  catch (Exception) when (!cancellation.IsCancellationRequested) { confirmed = true; }
                  if (confirmed) failures.SaveFailed();
                  throw Refused();
               }
               failures.Saved();
            }
         }
         catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
         {
            throw;
         }
         catch (SyncRefusedException)
         {
            throw;
         }
         catch (Exception)
         {
            // Any other error becomes a plain refusal, while refusals and caller cancellation pass
            // through unchanged.
            throw Refused();
         }
      }
      finally
      {
         try
         {
            // The lane is released in its own finally, so a failing disposal cannot keep later
            // runs out.
            foreach (var item in staged)
               await item.Content.DisposeAsync();
         }
         finally
         {
            downloadLane.Release();
         }
      }
   }
   /// <summary>Classifies a failed download: whether it is a deferrable
   /// transport failure, whether the origin refused it, and whether the
   /// attempt counts as a request the lane made.</summary>
   private static (DownloadFailure? Reason, bool Deferrable,
      bool Refused, bool RequestCounted) Classify(Exception error,
      FetchFlags flags, bool smallBatch)
   {
      // Example: a hash mismatch sets flags.Integrity and counts as a request, while an authorize
      // transport fault never counts; inside a small batch any other failure counts too.
      var reason = (error as SyncRefusedException)?.DownloadFailure;
      var deferrable = reason is DownloadFailure.Transport or
         DownloadFailure.TimeoutConnect or DownloadFailure.TimeoutIdle;
      // Malformed authorizations and origin refusals both count as refused.
      var refused = flags.Malformed ||
         reason == DownloadFailure.RefusedOrigin;
      var requestCounted = reason is not
         (DownloadFailure.AuthorizeThrottled or DownloadFailure.AuthorizeUnavailable or
          DownloadFailure.AuthorizeTransport) &&
         (smallBatch || deferrable || flags.Integrity || refused ||
          reason is
            DownloadFailure.RefusedHeaders or DownloadFailure.HttpStatus or
            DownloadFailure.AuthorizeStatus or DownloadFailure.AuthorizeTimeout or
            DownloadFailure.AuthorizeBatchRejected);
      return (reason, deferrable, refused, requestCounted);
   }
   /// <summary>Authorization-level refusals stop a run of small objects.</summary>
   private static bool AuthorizeLevel(DownloadFailure? reason) =>
      reason is DownloadFailure.FeedSnapshotRequired
         or DownloadFailure.UpgradeRequired;
   /// <summary>The refusal an attempt counts as its own, if any.</summary>
   private static SyncRefusedException? OwnFailure(Exception error,
      FetchFlags flags)
   {
      // Classifies as outside a small batch, so only failures with evidence of their own, such as
      // integrity, origin or HTTP refusals, qualify.
      return error is SyncRefusedException refused &&
         Classify(error, flags, false).RequestCounted ? refused : null;
   }
   private async Task<(SyncState Final, VerifiedSyncItem Item)> FetchAsync(
      ManifestEntry entry, ISyncSession downloadSession,
      SyncScope scope, SyncState initial, PassAuthorizer authorizer,
      FetchFlags flags, List<VerifiedSyncItem> staged, CancellationToken cancellation)
   {
      // The answer may have been kept from an earlier batch.
      var (raw, prefetched) = await authorizer.GetAsync(entry, cancellation);
      Current(downloadSession, scope);
      DownloadAuthorization authorization;
      try { authorization = SyncWire.Authorization(raw); }
      catch (Exception) { flags.Malformed = true;
         throw new SyncRefusedException(DownloadFailure.AuthorizationMalformed); }
      var expected = entry.Representation;
      var now = clock!.GetUtcNow().ToUnixTimeSeconds();
      // The authorization must name exactly the listed representation; any difference is an
      // integrity failure.
      if (authorization.RepresentationId != expected.RepresentationId ||
         authorization.Version != expected.Version ||
         authorization.Length != expected.Length ||
         authorization.Mime != expected.Mime ||
         authorization.CloudETag != expected.CloudETag)
      {
         flags.Integrity = true;
         throw new SyncRefusedException(DownloadFailure.AuthorizationMismatch);
      }
      // An authorization must still be valid and expire within 300 s;
      // anything else transfers nothing.
      if (authorization.ExpiresAt <= now || authorization.ExpiresAt - now > 300)
         throw new SyncRefusedException(DownloadFailure.AuthorizationWindow);
      flags.ExpiresAt = authorization.ExpiresAt;
      // Only fresh answers update the observed lifetime, since a kept answer has already aged.
      if (!prefetched) ObserveLifetime(TimeSpan.FromSeconds(authorization.ExpiresAt - now));
      var current = await state!.ReadAsync(scope, cancellation);
      Current(downloadSession, scope);
      // Eligibility is rechecked before opening, after opening, around every read and before
      // sealing, so a reset or commit elsewhere stops the transfer within one chunk.
      if (!Eligible(current, initial.Binding, entry)) throw Refused();
      // Setting OpenedAt and starting the transfer count before opening means a concurrent run
      // samples the link and calls EndTransfer even when opening fails.
      flags.OpenedAt = clock.GetTimestamp();
      // Counted as transferring from here, before the first read.
      flags.IntegralAtOpen = flags.BeginTransfer?.Invoke() ?? 0;
      await using var input = await downloads!.OpenAsync(authorization, cancellation);
      Current(downloadSession, scope);
      var latest = await state.ReadAsync(scope, cancellation);
      Current(downloadSession, scope);
      if (!Eligible(latest, initial.Binding, entry)) throw Refused();
      await using var sink = await storage!.BeginAsync(downloadSession, initial.Binding, entry, cancellation);
      Current(downloadSession, scope);
      using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
      var buffer = new byte[limits!.ChunkBytes];
      long count = 0;
      // The first twelve bytes are kept for the media signature check.
      var prefix = new byte[12];
      var prefixCount = 0;
      // Only ChunkBytes is in flight; the buffer is reused.  X-ray metadata is
      // kept whole, bounded below, for its own validation.
      await using var metadata = entry.Resource.Kind == "xray-metadata"
         ? new MemoryStream() : null;
      for (;;)
      {
         Current(downloadSession, scope);
         var revalidated = await state.ReadAsync(scope, cancellation);
         Current(downloadSession, scope);
         if (!Eligible(revalidated, initial.Binding, entry)) throw Refused();
         var read = await input.ReadAsync(buffer, cancellation);
         Current(downloadSession, scope);
         var afterRead = await state.ReadAsync(scope, cancellation);
         Current(downloadSession, scope);
         if (!Eligible(afterRead, initial.Binding, entry)) throw Refused();
         if (read == 0) break;
         count += read;
         flags.Bytes = count;
         // Overlong content fails as soon as it passes the expected length, without reading the
         // rest.
         if (count > expected.Length)
         {
            flags.Integrity = true;
            throw new SyncRefusedException(DownloadFailure.Length);
         }
         // Copies only what still fits in the prefix; once twelve bytes are kept, retained is
         // zero.
         var retained = Math.Min(read, prefix.Length - prefixCount);
         buffer.AsSpan(0, retained).CopyTo(prefix.AsSpan(prefixCount));
         prefixCount += retained;
         if (metadata is not null)
         {
            // Checked on the running total, so oversized metadata stops early.
            if (count > DicomMetadataPolicy.MaximumBytes)
               throw new SyncRefusedException(DownloadFailure.Length);
            metadata.Write(buffer, 0, read);
         }
         sha.AppendData(buffer, 0, read);
         await sink.WriteAsync(buffer.AsMemory(0, read), cancellation);
         Current(downloadSession, scope);
      }
      if (count != expected.Length)
      {
         flags.Integrity = true;
         throw new SyncRefusedException(DownloadFailure.Length);
      }
      // The version is compared with the lowercase hex SHA-256 of the received bytes, so a match
      // proves the content.
      if (Convert.ToHexStringLower(sha.GetHashAndReset()) != expected.Version)
      {
         flags.Integrity = true;
         throw new SyncRefusedException(DownloadFailure.Hash);
      }
      // Entries StillMediaPolicy requires to carry a signature must begin with the magic for their
      // MIME type.
      if (StillMediaPolicy.RequiresSignature(entry) &&
         !StillMediaPolicy.MatchesMagic(expected.Mime, prefix.AsSpan(0, prefixCount)))
      {
         flags.Integrity = true;
         throw new SyncRefusedException(DownloadFailure.Signature);
      }
      if (metadata is not null &&
         !DicomMetadataPolicy.Valid(metadata.ToArray()))
      {
         flags.Integrity = true;
         throw new SyncRefusedException(DownloadFailure.Signature);
      }
      var final = await state.ReadAsync(scope, cancellation);
      Current(downloadSession, scope);
      // Re-check against the final committed state before sealing.
      if (!Eligible(final, initial.Binding, entry) || !stillAdmission.Allows(final, entry))
         throw Refused();
      // Sealed only after every check; the item joins the shared staged list under its lock
      // because concurrent lanes add to it.
      var content = await sink.SealAsync(cancellation);
      var item = new VerifiedSyncItem(entry, content);
      lock (staged)
         staged.Add(item);
      flags.Staged = true;
      Current(downloadSession, scope);
      // Returns the state read just before sealing, whose revision the sequential path commits
      // against.
      return (final, item);
   }
   /// <summary>
   /// Non-still entries are always admitted; stills only while the count of stills in the state
   /// passes AllowsProjectedCount.
   /// </summary>
   private bool Admits(SyncState state, ManifestEntry entry) =>
      !StillMediaPolicy.IsStill(entry) ||
      stillAdmission.AllowsProjectedCount(StillAdmissionPolicy.StillCount(state.Entries));
   /// <summary>Plans a concurrent run in selection order: entries of the same
   /// size class as the first admitted one, within the run's byte budget
   /// (16 MiB for small objects) and count limit (at most 64 small objects),
   /// and states whether it is a small run.</summary>
   private (ManifestEntry[] Plan, bool Small) ConcurrentPlan(ManifestEntry[] selected,
      SyncState initial, ItemFailures failures)
   {
      // Budget shrinks to the small-object maximum when the first admitted entry is small, and
      // entries of the other size class are skipped, so a plan never mixes the two.
      var plan = new List<ManifestEntry>();
      var budget = limits!.DownloadBytesPerRun;
      bool? small = null;
      foreach (var entry in selected)
      {
         // A small plan is capped at both the run limit and the batch object limit.
         if (plan.Count >= (small is true ? Math.Min(limits.DownloadsPerRun, SmallObjectBatch.MaximumObjects) :
            limits.DownloadsPerRun)) break;
         if (failures.Withheld(entry) || !Admits(initial, entry) ||
            entry.Representation.Length > budget) continue;
         var entryIsSmall = entry.Representation.Length <= SmallObjectBatch.ObjectBytes;
         if (small is null)
         {
            small = entryIsSmall;
            if (entryIsSmall) budget = Math.Min(budget, SmallObjectBatch.MaximumBytes);
         }
         if (entryIsSmall != small ||
            entry.Representation.Length > budget) continue;
         plan.Add(entry);
         budget -= entry.Representation.Length;
      }
      return (plan.ToArray(), small is true);
   }
   /// <summary>The entries after current that the same one-at-a-time run
   /// could still attempt, for batching their authorizations.</summary>
   private IEnumerable<ManifestEntry> Lookahead(ManifestEntry[] selected, ManifestEntry current,
      SyncState initial, ItemFailures failures, bool small, long remaining, int attempted)
   {
      // Entries not in selected get no lookahead.
      var index = Array.IndexOf(selected, current);
      if (index < 0) yield break;
      // Remaining authorization slots in the run; attempted already counts current, so a large run
      // gets none and authorizes singly.
      var slots = (small ? SmallObjectBatch.MaximumObjects : 1) - attempted;
      // The scan stops MaximumSnapshotPages entries past current.
      for (var i = index + 1; i < selected.Length && i <= index + MaximumSnapshotPages && slots > 0; i++)
      {
         var entry = selected[i];
         if ((entry.Representation.Length <= SmallObjectBatch.ObjectBytes) == small && !failures.Withheld(entry) &&
            Admits(initial, entry) && entry.Representation.Length <= remaining)
         {
            remaining -= entry.Representation.Length;
            slots--;
            yield return entry;
         }
      }
   }
   /// <summary>
   /// Runs the plan over lane tasks that take the next index from a shared counter. Lane errors
   /// stop all lanes and are thrown first; deferred refusals are thrown after the batch commit;
   /// item-local failures let the run continue and are thrown last.
   /// </summary>
   private async Task<int> DownloadConcurrentAsync(ManifestEntry[] plan, bool small,
      ITransactionalSyncBatchState batchState,
      List<VerifiedSyncItem> staged, ISyncSession downloadSession,
      SyncScope scope, SyncState initial, ItemFailures failures,
      PassAuthorizer authorizer, LaneGate lanes, CancellationToken cancellation)
   {
      Exception? laneError = null, itemError = null;
      SyncRefusedException? deferred = null;
      var stop = false;
      var next = -1;
      var completed = 0;
      var errors = new object();
      using var commitGate = new SemaphoreSlim(1);
      async Task RunLane()
      {
         // Makes each lane task return at once, so Select starts them all before any runs.
         await Task.Yield();
         while (!Volatile.Read(ref stop))
         {
            // A resting lane or an outdated session stops every lane.
            if (failures.LaneResting() || !downloadSession.IsCurrent)
            {
               Volatile.Write(ref stop, true);
               return;
            }
            // Interlocked increment hands each plan index to exactly one lane.
            var i = Interlocked.Increment(ref next);
            if (i >= plan.Length) return;
            var entry = plan[i];
            var lane = new Lane(entry.Representation.Length);
            // Entries that failed before enter alone.
            try { await lanes.EnterAsync(lane, failures.Order(entry) != 0, cancellation); }
            catch (Exception error)
            {
               // Failing to enter, caller cancellation included, stops the run; the first such
               // error wins.
               lock (errors) laneError ??= error;
               Volatile.Write(ref stop, true); break;
            }
            try
            {
               // Rechecked after a possibly long wait for admission.
               if (Volatile.Read(ref stop) || failures.LaneResting() ||
                  !downloadSession.IsCurrent)
               {
                  Volatile.Write(ref stop, true);
                  break;
               }
               // Large items count when their own commit succeeds; small items are counted after
               // the batch commit.
               if (await ItemAsync(entry, lane.Flags) && !small)
                  Interlocked.Increment(ref completed);
            }
            catch (ItemLocalFailure failure)
            {
               lock (errors) itemError ??= failure.InnerException;
            }
            catch (DeferredFailure failure)
            {
               lock (errors)
               {
                  deferred ??= failure.Reason;
                  if (failure.Stop) Volatile.Write(ref stop, true);
               }
            }
            catch (QuietStop)
            {
               Volatile.Write(ref stop, true);
            }
            catch (Exception error)
            {
               lock (errors) laneError ??= error;
               Volatile.Write(ref stop, true);
            }
            finally { lanes.Exit(lane); }
         }
      }
      // Example: concurrency 4 and a plan of 2 starts two lanes.
      await Task.WhenAll(Enumerable.Range(0,
         Math.Min(Volatile.Read(ref downloadConcurrency), plan.Length)).Select(_ => RunLane()).ToArray());
      // Rethrown with its original stack.
      if (laneError is not null) ExceptionDispatchInfo.Throw(laneError);
      // The small run's batch commit follows the same eligibility and save-failure rules as the
      // sequential path.
      if (small && staged.Count > 0)
      {
         var final = await state!.ReadAsync(scope, cancellation);
         Current(downloadSession, scope);
         if (staged.Any(item => !Eligible(final, initial.Binding, item.Entry) ||
            !stillAdmission.Allows(final, item.Entry))) throw Refused();
         bool committed;
         try
         {
            committed = await batchState.CommitHeldBatchAsync(downloadSession,
               final!.Revision, staged, cancellation);
         }
         catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
         catch (Exception) { failures.SaveFailed(); throw; }
         if (!committed)
         {
            // Only a still-unchanged revision counts as a failed save; a
            // superseding commit is progress elsewhere.
            bool confirmed;
            try
            {
               var latest = await state.ReadAsync(scope, cancellation);
               confirmed = latest is not null && latest.Revision == final.Revision;
            }
            catch (Exception) when (!cancellation.IsCancellationRequested) { confirmed = true; }
            if (confirmed) failures.SaveFailed();
            throw Refused();
         }
         // The batch commit counts every staged item.
         failures.Saved(); Current(downloadSession, scope); completed = staged.Count;
      }
      if (deferred is not null) throw deferred;
      if (itemError is not null) ExceptionDispatchInfo.Throw(itemError);
      return completed;

      async Task<bool> ItemAsync(ManifestEntry entry, FetchFlags flags)
      {
         Current(downloadSession, scope);
         var live = await state!.ReadAsync(scope, cancellation);
         Current(downloadSession, scope);
         if (!Eligible(live, initial.Binding, entry) || !stillAdmission.Allows(live, entry))
            return false;
         VerifiedSyncItem item;
         try
         {
            try
            {
               (_, item) = await FetchAsync(entry, downloadSession,
                  scope, initial, authorizer, flags, staged, cancellation);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
               throw;
            }
            catch (Exception error)
            {
               cancellation.ThrowIfCancellationRequested();
               Current(downloadSession, scope);
               // A local hold stops the run quietly, with no failure recorded.
               if (error is SyncRefusedException { LocalHold: true }) throw new QuietStop();
               var (reason, deferrable, refused, requestCounted) = Classify(error, flags, small);
               if (reason is DownloadFailure.AuthorizeThrottled or DownloadFailure.AuthorizeUnavailable)
               {
                  if (small) throw new DeferredFailure((SyncRefusedException)error, true);
                  throw;
               }
               if (reason == DownloadFailure.AuthorizeDenied)
               {
                  failures.DeviceRefused();
                  if (small) throw new DeferredFailure((SyncRefusedException)error, true);
                  throw;
               }
               if (!requestCounted)
               {
                  failures.LaneFailed();
                  throw;
               }
               if (refused && failures.Order(entry) != 0) failures.LaneFailed();
               else failures.LaneWorks();
               if (flags.Staged) throw;
               var latest = await state.ReadAsync(scope, cancellation);
               Current(downloadSession, scope);
               if (!Eligible(latest, initial.Binding, entry) || !stillAdmission.Allows(latest, entry))
                  throw;
               var withheld = failures.Failed(entry, reason == DownloadFailure.TimeoutTotal,
                  refused, reason == DownloadFailure.Signature);
               // Outside a small run an item failure is kept aside and other lanes continue; it is
               // thrown after the run.
               if (!small) throw new ItemLocalFailure(error);
               if (withheld)
                  try { smallObjectWithheld?.Invoke(); } catch {}
               // As in the sequential path: authorization-level refusals stop a small run,
               // transport failures and refusals of the item's own are deferred without stopping,
               // and a newly withheld item is dropped quietly.
               if (AuthorizeLevel(reason))
                  throw new DeferredFailure((SyncRefusedException)error, true);
               if (deferrable)
                  throw new DeferredFailure((SyncRefusedException)error, false);
               if (!withheld && OwnFailure(error, flags) is { } own)
                  throw new DeferredFailure(own, false);
               if (!withheld) throw;
               return false;
            }
         }
         finally
         {
            // Samples the link whenever the transfer was opened, failed ones included; average
            // lanes is the integral difference over elapsed seconds.
            if (flags.OpenedAt is { } opened)
            {
               var elapsed = clock!.GetElapsedTime(opened);
               linkRate.Sample(flags.Bytes, elapsed,
                  (lanes.EndTransfer() - flags.IntegralAtOpen) /
                  Math.Max(elapsed.TotalSeconds, 0.001));
            }
         }
         failures.Succeeded(entry);
         if (small) return true;
         return await CommitAsync(entry, item.Content);
      }
      // Example: a commit refused because another lane committed first finds a newer revision and
      // tries again; if the revision is unchanged, the refusal counts as a save failure.
      async Task<bool> CommitAsync(ManifestEntry entry, IVerifiedStagedContent content)
      {
         // The commit gate serializes concurrent writers; a superseded commit
         // is retried against the new revision, three times.
         await commitGate.WaitAsync(cancellation);
         try
         {
            for (var attempt = 0; attempt < 3; attempt++)
            {
               var live = await state!.ReadAsync(scope, cancellation);
               Current(downloadSession, scope);
               // An entry that changed or got held meanwhile is not committed and reports false.
               if (!Eligible(live, initial.Binding, entry) ||
                  !stillAdmission.Allows(live, entry)) return false;
               bool committed;
               try
               {
                  committed = await state.CommitHeldAsync(downloadSession, live!.Revision,
                     entry, content, cancellation);
               }
               catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
               catch (Exception) { failures.SaveFailed(); throw; }
               if (committed)
               {
                  failures.Saved(); Current(downloadSession, scope);
                  return true;
               }
               // Only a still-unchanged revision counts as a failed save.
               bool unchanged;
               try
               {
                  var current = await state.ReadAsync(scope, cancellation);
                  unchanged = current is not null && current.Revision == live.Revision;
               }
               catch (Exception) when (!cancellation.IsCancellationRequested)
               {
                  unchanged = true;
               }
               if (unchanged)
               {
                  failures.SaveFailed();
                  throw Refused();
               }
               // else superseded — try again against the new revision
            }
            // Three superseded commits in a row give up without counting a save failure.
            return false;
         }
         finally { commitGate.Release(); }
      }
   }
   /// <summary>
   /// Sequential runs pass a lookahead over the remaining selection; concurrent runs pass the whole
   /// plan and the lane gate that Fits reads.
   /// </summary>
   private PassAuthorizer Authorizer(SyncScope scope,
      Func<ManifestEntry, IEnumerable<ManifestEntry>> lookahead,
      LaneGate? lanes = null) =>
      new(this, scope, lookahead, lanes);
   /// <summary>Fetches download authorizations for one pass.  Where the
   /// download service authorizes batches, an item's request also asks for
   /// the entries its lookahead names; their answers are kept for their own
   /// requests while enough lifetime remains.</summary>
   private sealed class PassAuthorizer
   {
      private readonly SyncCoordinator owner;
      private readonly SyncScope scope;
      private readonly Func<ManifestEntry, IEnumerable<ManifestEntry>> lookahead;
      private readonly LaneGate? lanes;
      private readonly object sync = new();
      /// <summary>
      /// prefetched holds batch answers for other items until their own request; inFlight marks
      /// items named in a batch still awaiting its answer; requested marks items that asked
      /// themselves, so no later batch names them.
      /// </summary>
      private readonly Dictionary<Guid, (string Version, ReadOnlyMemory<byte> Raw,
         long ExpiresAt)> prefetched = new();
      private readonly Dictionary<Guid, Task> inFlight = new();
      private readonly HashSet<Guid> requested = new();
      public PassAuthorizer(SyncCoordinator owner, SyncScope scope,
         Func<ManifestEntry, IEnumerable<ManifestEntry>> lookahead, LaneGate? lanes)
      {
         this.owner = owner;
         this.scope = scope;
         this.lookahead = lookahead;
         this.lanes = lanes;
      }
      /// <summary>Returns the raw authorization and whether it came from an
      /// earlier batch answer.  An item whose batch is still in flight waits
      /// for it first.</summary>
      public async ValueTask<(ReadOnlyMemory<byte> Raw, bool Prefetched)> GetAsync(
         ManifestEntry entry, CancellationToken cancellation)
      {
         var id = entry.Representation.RepresentationId;
         var version = entry.Representation.Version;
         Task? wait;
         lock (sync)
         {
            // Recorded first so no later batch includes this item.
            requested.Add(id);
            inFlight.TryGetValue(id, out wait);
         }
         // Waiting lets this item use the answer that batch may bring; a failed batch is ignored
         // and the item asks on its own.
         if (wait is not null)
            // Success reads only the prefetched map, never the shared task's
            // outcome.
            try { await wait.WaitAsync(cancellation); }
            catch (Exception) when (!cancellation.IsCancellationRequested) {}
         lock (sync)
         {
            // A kept answer is taken out once and used only for the same version with enough
            // lifetime; otherwise it is discarded.
            if (prefetched.Remove(id, out var answer) && answer.Version == version &&
               Fits(answer.ExpiresAt, entry.Representation.Length))
               return (answer.Raw, true);
         }
         var batch = owner.downloads as ISyncBatchDownloads;
         // Batching needs a batch-capable service with a limit of at least two.
         var limit = batch?.BatchLimit(scope) ?? 1;
         if (batch is not null && limit >= 2)
         {
            List<(Guid Id, string Version)> items = [(id, version)];
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (sync)
            {
               // Example: with 64-character versions each item takes 137 bytes plus 12 for
               // framing, so 64 items take 8,780 bytes and the 64-item cap ends a group before the
               // byte limit.
               var bytes = BatchBytes(items);
               foreach (var candidate in lookahead(entry))
               {
                  if (items.Count >= Math.Min(limit, 64)) break;
                  var other = candidate.Representation;
                  // Skips items that already asked, have an answer waiting, or belong to another
                  // batch.
                  if (requested.Contains(other.RepresentationId) ||
                     prefetched.ContainsKey(other.RepresentationId) ||
                     inFlight.ContainsKey(other.RepresentationId)) continue;
                  var itemBytes = ItemBytes(other.RepresentationId, other.Version);
                  // A group ends where the request would exceed its size limit.
                  if (bytes + itemBytes > SyncCoordinator.MaximumBatchRequestBytes) break;
                  items.Add((other.RepresentationId, other.Version));
                  bytes += itemBytes;
                  inFlight[other.RepresentationId] = completion.Task;
               }
            }
            // A lookahead that added nobody falls through to a single request.
            if (items.Count >= 2) try
            {
               var batchResult = await Call(() => batch.AuthorizeBatchAsync(
                  scope, items, cancellation), cancellation);
               // A default result falls through to the single request.
               if (!batchResult.IsDefault)
               {
                  // Answers from index 1 onward are kept with their expiry, unparsable ones
                  // dropped. Index 0 is this item's own; if missing, it fails as AuthorizeStatus.
                  lock (sync)
                     for (var i = 1; i < items.Count; i++)
                        if (batchResult[i] is { } answer &&
                           Expiry(answer) is { } expiresAt)
                           prefetched[items[i].Id] = (items[i].Version, answer, expiresAt);
                  if (batchResult[0] is { } primary) return (primary, false);
                  throw new SyncRefusedException(DownloadFailure.AuthorizeStatus);
               }
            }
            // A rejected batch falls back to this item's own single request.
            catch (SyncRefusedException refused)
               when (refused.DownloadFailure == DownloadFailure.AuthorizeBatchRejected &&
                  !refused.BatchStopped) {}
            catch (SyncRefusedException rejected)
               when (rejected.DownloadFailure == DownloadFailure.AuthorizeBatchRejected)
            {
               try { owner.batchRejected?.Invoke(); } catch {}
            }
            finally
            {
               // Members are released and waiters woken whatever happened, so an item waiting on
               // this batch never hangs.
               lock (sync) foreach (var member in items.Skip(1)) inFlight.Remove(member.Id);
               completion.TrySetResult();
            }
         }
         // Single request, also used after a rejected or empty batch.
         var single = await Call(() => owner.downloads!.AuthorizeAsync(scope, id,
            version, cancellation), cancellation);
         return (single, false);
      }
      /// <summary>
      /// Example: 30 MB on a 2 MB/s link shared by two lanes takes 30 s, so the answer needs 90 s
      /// with the margin, but at least the 120 s minimum.
      /// </summary>
      private bool Fits(long expiresAt, long length)
      {
         var lifetime = TimeSpan.FromSeconds(expiresAt - owner.clock!.GetUtcNow().ToUnixTimeSeconds());
         if (lifetime < MinimumPrefetchedLifetime) return false;
         // An answer that cannot carry its own transfer over the admitted
         // lanes is spent as a normal request.
         if (owner.TransferTime(length, Math.Max(1, lanes?.Active ?? 1)) is { } transfer)
            return lifetime >= transfer + TransferMargin;
         return true;
      }
      /// <summary>
      /// With a pacer, every call waits its turn and reports its outcome: an answer, a throttle
      /// with its retry-after, or a server error. Other failures are not reported.
      /// </summary>
      private async ValueTask<T> Call<T>(Func<ValueTask<T>> call, CancellationToken cancellation)
      {
         if (owner.pacer is null) return await call();
         await owner.pacer.WaitTurnAsync(cancellation);
         try
         {
            var result = await call();
            owner.pacer.Answered();
            return result;
         }
         catch (SyncRefusedException refused) when (refused.DownloadFailure == DownloadFailure.AuthorizeThrottled)
         {
            owner.pacer.Throttled(refused.RetryAfter);
            throw;
         }
         catch (SyncRefusedException refused) when (refused.ServerError)
         {
            owner.pacer.ServerError();
            throw;
         }
      }
      private static long? Expiry(ReadOnlyMemory<byte> raw)
      {
         // An answer whose expiry cannot be read is not kept.
         try { return SyncWire.Authorization(raw).ExpiresAt; }
         catch { return null; }
      }
      private static int BatchBytes(List<(Guid Id, string Version)> items) =>
         // The batch request's fixed framing, then each item followed by its
         // trailing comma.
         12 + items.Sum(item => ItemBytes(item.Id, item.Version));
      private static int ItemBytes(Guid id, string version) =>
         System.Text.Encoding.UTF8.GetByteCount(
            $"{{\"representationId\":\"{id:D}\",\"version\":\"{version}\"}},");
   }
   /// <summary>
   /// Keeps the last eight fresh lifetimes, each clamped to between 10 and 300 seconds.
   /// </summary>
   private void ObserveLifetime(TimeSpan lifetime)
   {
      lock (recentLifetimes)
      {
         recentLifetimes.Enqueue(Math.Clamp(
            lifetime.Ticks, TimeSpan.FromSeconds(10).Ticks,
            MaximumAuthorizationLifetime.Ticks));
         while (recentLifetimes.Count > 8)
            recentLifetimes.Dequeue();
      }
   }
   /// <summary>
   /// The shortest recent lifetime, or 300 s before any was seen; LaneFits sizes candidates against
   /// it.
   /// </summary>
   private TimeSpan ObservedLifetime
   {
      get
      {
         lock (recentLifetimes)
            return TimeSpan.FromTicks(recentLifetimes.Count == 0 ? MaximumAuthorizationLifetime.Ticks
               : recentLifetimes.Min());
      }
   }
   private readonly LinkRate linkRate;
   private readonly Queue<long> recentLifetimes = new();
   /// <summary>Admits a lane when the lane count stays within the concurrency
   /// setting and, at the measured link rate shared by all lanes, the
   /// candidate fits within the observed authorization lifetime and every
   /// running lane can still finish its remaining bytes before its
   /// authorization expires.  Without a measured rate only a first lane is
   /// admitted.</summary>
   private bool LaneFits(IReadOnlyList<Lane> running, Lane candidate)
   {
      // Example: rate 4 MB/s with one lane running gives each 2 MB/s; with 300 s observed, a
      // candidate up to 480 MB fits, and the running lane's remaining bytes must fit in 2 MB/s
      // times its remaining window less 10 s.
      if (running.Count == 0) return true;
      if (running.Count + 1 > Volatile.Read(ref downloadConcurrency) ||
         linkRate.Estimate is not { } rate) return false;
      var share = rate / (running.Count + 1);
      if (candidate.Size > share * (ObservedLifetime - TransferMargin).TotalSeconds) return false;
      var now = clock!.GetUtcNow().ToUnixTimeSeconds();
      foreach (var lane in running)
      {
         var left = Math.Max(0, lane.Size - Volatile.Read(ref lane.Flags.Bytes));
         var expires = Volatile.Read(ref lane.Flags.ExpiresAt);
         // A lane without an authorization yet assumes the observed lifetime.
         var window = (expires > 0 ? expires - now : ObservedLifetime.TotalSeconds) -
            RunningMargin.TotalSeconds;
         if (left > share * Math.Max(0, window)) return false;
      }
      return true;
   }
   /// <summary>
   /// Null without a current estimate. Example: 60 MB on a 3 MB/s link shared by 2 lanes takes 40
   /// s.
   /// </summary>
   private TimeSpan? TransferTime(long size, int lanes) =>
      linkRate.Estimate is { } rate ? TimeSpan.FromSeconds(size / (rate / Math.Max(1, lanes))) : null;
   private ImmutableHashSet<string> Cursors(ImmutableHashSet<string> seen, string? cursor)
   {
      // A null cursor ends paging and is not recorded.
      if (cursor is null) return seen;
      if (seen.Contains(cursor) || seen.Count >= limits!.MaximumPages) throw Refused();
      return seen.Add(cursor);
   }
   /// <summary>
   /// An entry may be fetched or committed only while the state is Ready under the same binding,
   /// the item is unheld and the listed entry is still identical.
   /// </summary>
   private static bool Eligible(SyncState? current, Binding binding, ManifestEntry entry) =>
      current is { Phase: SyncPhase.Ready } && current.Binding == binding &&
      !current.Held.Contains(entry.Representation.RepresentationId) &&
      current.Entries.TryGetValue(entry.Representation.RepresentationId, out var live) &&
      SameEntry(live, entry);
   /// <summary>
   /// Compares every field of the entry, including audience member and required-audience lists in
   /// order.
   /// </summary>
   private static bool SameEntry(ManifestEntry a, ManifestEntry b) =>
      a.Representation == b.Representation && a.Resource == b.Resource && a.LotId == b.LotId &&
      a.ItemRevision == b.ItemRevision && a.Audience.Kind == b.Audience.Kind &&
      a.Audience.MemberIds.SequenceEqual(b.Audience.MemberIds) &&
      a.Audience.RequiredAudiences.SequenceEqual(b.Audience.RequiredAudiences);
   private void Ready(ISyncSession session)
   {
      if (limits is null || feed is null || state is null) throw Refused(SyncFailure.Other);
      Current(session, session.Scope);
   }
   /// <summary>
   /// Refuses with Other when the session has moved on, its scope lacks any required id or sale, or
   /// its SyncVersion is unsupported.
   /// </summary>
   private static void Current(ISyncSession session, SyncScope scope)
   {
      if (!session.IsCurrent || session.Scope != scope || scope.SaleId <= 0 ||
         scope.VenueId == Guid.Empty || scope.VenueServerId == Guid.Empty ||
         scope.CredentialRevision == Guid.Empty || scope.AssignmentRevision == Guid.Empty ||
         !SyncProfiles.Supported(scope.SyncVersion)) throw Refused(SyncFailure.Other);
   }
   /// <summary>
   /// With version false the value must still be supported but need not equal the scope's
   /// SyncVersion.
   /// </summary>
   private static void MatchScope(Binding binding, SyncScope scope,
      bool version = true, SyncFailure? failure = null)
   {
      if (!SyncProfiles.Supported(binding.V) ||
         (version && binding.V != scope.SyncVersion) ||
         binding.VenueId != scope.VenueId || binding.VenueServerId != scope.VenueServerId ||
         binding.SaleId != scope.SaleId || binding.CredentialRevision != scope.CredentialRevision ||
         binding.AssignmentRevision != scope.AssignmentRevision)
         throw new SyncRefusedException { SyncFailure = failure };
   }
   /// <summary>
   /// Plain refusal; Sync reports it under its current stage.
   /// </summary>
   private static SyncRefusedException Refused() => new();
   private static SyncRefusedException Refused(SyncFailure failure) =>
      new() { SyncFailure = failure };
   /// <summary>Stops a concurrent run quietly when an item hits a local hold.</summary>
   private sealed class QuietStop : Exception {}
   /// <summary>One item's own failure, inside the lane's run.</summary>
   private sealed class ItemLocalFailure(Exception inner) : Exception("item-local", inner);
   /// <summary>A refusal a concurrent run reports after its lanes finish,
   /// optionally stopping further work.</summary>
   private sealed class DeferredFailure(SyncRefusedException reason, bool stop) : Exception
   {
      public SyncRefusedException Reason => reason;
      public bool Stop => stop;
   }
}
