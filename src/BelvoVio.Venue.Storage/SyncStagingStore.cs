/*
 * Takes synced content through a bounded in-memory pipe and streams it into an encrypted per-sale
 * store under a newly created sale generation, keeping staged bytes apart from committed ones.
 * BeginAsync checks the session and sale ids, then returns a Writer whose background pump feeds
 * the pipe's reader into the store while WriteAsync fills the writer end. SealAsync waits for the
 * pump and returns a Staged token. An unsealed Writer, or a Staged token that was not adopted,
 * purges its generation on disposal, while the remaining members pass straight through to the
 * store.
 */
using System.Buffers;
using System.IO.Pipelines;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Storage;

// Staged content is written under a fresh sale generation, kept apart from
// committed content until a commit adopts it.
public sealed class SyncStagingStore : IVerifiedSyncStorage
{
    private readonly EncryptedSaleStore Bytes;

    public SyncStagingStore(EncryptedSaleStore bytes)
    {
        Bytes = bytes;
    }

    // Content arrives through a bounded pipe. A sender that outruns durable
    // media waits on the writer's progress rather than being buffered without
    // bound.
    private const long StagingPipeMaxBytes = 1L << 21;

    public ValueTask<IStagingWrite> BeginAsync(
        ISyncSession session,
        Binding binding,
        ManifestEntry entry,
        CancellationToken cancellation)
    {
        // A cancelled token refuses before any generation exists, so there is nothing to purge.
        cancellation.ThrowIfCancellationRequested();
        // The session must still be current, and the binding, session scope and entry must all
        // name one sale; otherwise no writer is created.
        if (!session.IsCurrent
            || session.Scope.SaleId != binding.SaleId
            || entry.Resource.SaleId != binding.SaleId)
        {
            throw new SyncRefusedException();
        }

        Representation d = entry.Representation;
        // A new Guid per call gives every staging attempt its own generation, even for the same
        // representation.
        var staged = new StoredRepresentation(
            new SaleGeneration(binding.SaleId, Guid.NewGuid()),
            d.RepresentationId,
            d.Version,
            d.Length,
            d.Mime);
        return ValueTask.FromResult<IStagingWrite>(new Writer(this, staged, cancellation));
    }

    internal IReadOnlySet<SaleGeneration> ListGenerations() => Bytes.ListGenerations();

    internal Task PurgeAsync(SaleGeneration sale, CancellationToken cancellation) =>
        Bytes.PurgeAsync(sale, cancellation);

    internal Task ShredAsync(
        IReadOnlyCollection<SaleGeneration> items,
        IReadOnlySet<int> wholeSales,
        CancellationToken cancellation) =>
        Bytes.ShredAsync(items, wholeSales, cancellation);

    internal Task ReclaimAsync(SaleGeneration sale, CancellationToken cancellation) =>
        Bytes.ReclaimAsync(sale, cancellation);

    internal Task<IReadOnlyCollection<SaleGeneration>> RecoverAsync(CancellationToken cancellation) =>
        Bytes.RecoverAsync(cancellation);

    internal bool IsShredded(SaleGeneration sale) => Bytes.IsShredded(sale);

    internal IReadOnlyCollection<int> ListKeySales() => Bytes.ListKeySales();

    // Null when no reclaim is pending.
    internal long? OldestPendingReclaimUnixMs => Bytes.OldestPendingReclaimUnixMs;
    internal bool DirectoryFlushDegraded => Bytes.DirectoryFlushDegraded;

    // A verified value, not a bare reference — nothing outside Storage stages
    // content directly.
    internal sealed class Staged : IVerifiedStagedContent
    {
        internal readonly SyncStagingStore Owner;

        // What the generation holds.
        internal readonly StoredRepresentation Reference;

        /// <summary>
        /// The two flags are independent: an adopted token can still be disposed, which then only
        /// marks it.
        /// </summary>
        private bool adopted;
        private bool disposed;

        public Staged(SyncStagingStore owner, StoredRepresentation reference)
        {
            Owner = owner;
            Reference = reference;
        }

        // Neither adopted nor disposed.
        internal bool Available => !adopted && !disposed;

        // A commit record now claims the generation: `DisposeAsync` becomes a no-op
        // rather than purging bytes a publication may be about to reference.
        internal void Adopt() => adopted = true;

        public async ValueTask DisposeAsync()
        {
            if (disposed)
            {
                return;
            }

            // Set before the await, so a repeated dispose returns at once instead of purging
            // again.
            disposed = true;
            if (!adopted)
            {
                // Not adopted: destroy the generation and its key.
                await Owner.Bytes.PurgeAsync(Reference.Sale, default).ConfigureAwait(false);
            }
        }
    }

    private sealed class Writer : IStagingWrite
    {
        private readonly SyncStagingStore owner;
        private readonly StoredRepresentation reference;
        private readonly CancellationTokenSource stop;
        private readonly Task pump;
        /// <summary>
        /// Writes pause once 2 MiB (1L &lt;&lt; 21 bytes) sit unread in the pipe and resume when
        /// the reader has drained it to 1 MiB.
        /// </summary>
        private readonly Pipe pipe = new(new PipeOptions(
            pauseWriterThreshold: StagingPipeMaxBytes,
            resumeWriterThreshold: StagingPipeMaxBytes / 2,
            useSynchronizationContext: false));

        private bool sealedContent;
        private bool disposed;

        internal Writer(
            SyncStagingStore owner,
            StoredRepresentation reference,
            CancellationToken cancellation)
        {
            this.owner = owner;
            this.reference = reference;
            // Linked to the caller's token, so either that token or an internal Cancel stops both
            // the store write and any blocked WriteAsync.
            stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // The pump starts at construction and runs alongside the writes until the writer end
            // completes or the token fires.
            pump = Pump();
        }

        private async Task Pump()
        {
            try
            {
                try
                {
                    await owner.Bytes.PutAsync(
                        reference, pipe.Reader.AsStream(), stop.Token).ConfigureAwait(false);
                }
                catch
                {
                    // Stop pending writes before the failure propagates.
                    stop.Cancel();
                    throw;
                }
            }
            finally
            {
                // The reader is completed on success and on failure alike, so the writer end
                // learns that no more data will be consumed.
                await pipe.Reader.CompleteAsync().ConfigureAwait(false);
            }
        }

        public async ValueTask WriteAsync(
            ReadOnlyMemory<byte> data,
            CancellationToken cancellation)
        {
            if (sealedContent || disposed)
            {
                throw new SyncRefusedException();
            }

            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation, stop.Token);
            // A write blocked on back-pressure wakes when the caller cancels or the pump fails.
            await pipe.Writer.WriteAsync(data, linked.Token).ConfigureAwait(false);
        }

        public async ValueTask<IVerifiedStagedContent> SealAsync(CancellationToken cancellation)
        {
            if (sealedContent || disposed)
            {
                throw new SyncRefusedException();
            }

            // Completing the writer marks the end of the content, which lets the pump's store
            // write finish.
            await pipe.Writer.CompleteAsync().ConfigureAwait(false);
            // A pump failure rethrows here and leaves the writer unsealed, so DisposeAsync still
            // purges. WaitAsync stops waiting on cancellation without stopping the pump, and that
            // unsealed writer is purged on dispose as well.
            await pump.WaitAsync(cancellation).ConfigureAwait(false);
            // Also covers a cancellation that lands just as the pump finishes, so a cancelled seal
            // never returns content.
            cancellation.ThrowIfCancellationRequested();
            sealedContent = true;
            return new Staged(owner, reference);
        }

        public async ValueTask DisposeAsync()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            if (!sealedContent)
            {
                // Stop the writer before destroying the generation it writes.
                stop.Cancel();
                await pipe.Writer.CompleteAsync().ConfigureAwait(false);
                try
                {
                    // Awaited so the purge cannot overlap the store write of the same generation.
                    await pump.ConfigureAwait(false);
                }
                catch
                {
                    // Abandonment: the writer discards its own work.
                }

                // The purge gets no caller token (default), so abandonment always runs to
                // destroying the generation.
                await owner.Bytes.PurgeAsync(reference.Sale, default).ConfigureAwait(false);
            }

            // Runs on both paths; after a seal the pump has already finished.
            stop.Dispose();
        }
    }
}
