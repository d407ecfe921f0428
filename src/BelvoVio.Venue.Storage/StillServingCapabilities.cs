/*
 * Reports whether still-image admission is active. That holds only when no purges are pending and
 * some assigned scope is in the Active sync phase with a matching version and assignment revision,
 * has a still count the policy admits, and has manifest and live sale epochs both equal to the
 * epoch in its sync binding.
 */
using System.Globalization;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Storage;

/// <summary>The live-storage admission capability: still aging and verifying only
/// while a current assignment still belongs to the same matching assignment epoch.</summary>
public sealed class StillServingCapabilities : IServingCapabilities
{
    DurableVenueState state;

    StillAdmissionPolicy admission;

    readonly SyncScope[] assignments;

    public StillServingCapabilities(DurableVenueState state, IEnumerable<SyncScope> scopes, StillAdmissionPolicy admission)
    {
        this.state = state;
        this.admission = admission;
        assignments = scopes.ToArray();
    }

    public async ValueTask<bool> StillsActiveAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // A null policy or pending purges rule out admission before any scope is read.
        if (admission is null || state.HasPendingPurges)
            return false;
        foreach (var scope in assignments)
        {
            var sync = await state.ReadAsync(scope, cancellation);
            if (sync is not { Phase: SyncPhase.Active } ||
                sync.Binding.V != scope.SyncVersion ||
                sync.Binding.AssignmentRevision != scope.AssignmentRevision)
            {
                continue;
            }
            int stillCount = StillAdmissionPolicy.StillCount(sync.Entries);
            if (stillCount == 0 || !admission.AllowsProjectedCount(stillCount))
                continue;
            var current = state.ReadCurrent();
            if (current?.ManifestSaleEpochs is null ||
                !current.ManifestSaleEpochs.TryGetValue(scope.SaleId, out var manifestEpoch) ||
                !current.SaleEpochs.TryGetValue(scope.SaleId, out var liveEpoch) ||
                !long.TryParse(sync.Binding.SaleEpoch, NumberStyles.None, CultureInfo.InvariantCulture, out long syncEpoch) ||
                manifestEpoch != syncEpoch || liveEpoch != syncEpoch)
            {
                continue;
            }
            // Purges are checked again because they may have begun while the reads were awaited.
            return !state.HasPendingPurges;
        }
        return false;
    }
}
