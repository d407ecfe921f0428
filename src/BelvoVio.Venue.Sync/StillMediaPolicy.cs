using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoVio.Venue.Sync;

/// <summary>Caps still-image admission by the measured purge cost of the stills already present.</summary>
public sealed class StillAdmissionPolicy
{
    /// <summary>
    /// Keyed by map reference, so each immutable map instance is counted once and its entry is
    /// released with the map. The cached count stays valid because the map cannot change.
    /// </summary>
    static readonly ConditionalWeakTable<ImmutableDictionary<Guid, ManifestEntry>,StrongBox<int>> stills=[];
    private readonly Action<int,int,decimal>? refused;
    /// <summary>Initializes a still admission policy with measured purge cost.</summary>
    public StillAdmissionPolicy(decimal measuredPurgeMillisecondsPerObject=1m,Action<int,int,decimal>? refused=null)
    {
        // Zero or negative cost would make the cap meaningless. Any cost above 30,000 ms allows no
        // stills at all, even though it passes this check.
        if(measuredPurgeMillisecondsPerObject<=0m||measuredPurgeMillisecondsPerObject>60_000m)
            throw new ArgumentOutOfRangeException(nameof(measuredPurgeMillisecondsPerObject));
        MeasuredPurgeMillisecondsPerObject=measuredPurgeMillisecondsPerObject;
        this.refused=refused;
    }
    /// <summary>Counts stills with cached accounting for identical manifest maps.</summary>
    public static int StillCount(ImmutableDictionary<Guid,ManifestEntry> entries)=>stills.GetValue(entries,map=>new(map.Values.Count(StillMediaPolicy.IsStill))).Value;
    /// <summary>Gets the measured still-purge cost in milliseconds per object.</summary>
    public decimal MeasuredPurgeMillisecondsPerObject{get;}
    /// <summary>Checks cached count against the still-admission budget.</summary>
    public bool AllowsProjectedCount(int count)=>count>=0&&(decimal)count*MeasuredPurgeMillisecondsPerObject<=AdmissionBudgetMilliseconds;
    /// <summary>Admits non-still media or still media within the binding budget.</summary>
    public bool Allows(SyncState state,ManifestEntry entry)
    {
        // Non-still kinds bypass the budget and never trigger counting.
        if(!StillMediaPolicy.IsStill(entry))return true;
        // Counts only stills already in the map; the candidate entry is not included.
        int projected=StillCount(state.Entries);
        // Computed before the check so the refusal callback receives the same cost that was
        // tested.
        decimal cost=projected*MeasuredPurgeMillisecondsPerObject;
        // At 1 ms per object up to 30,000 existing stills pass; at 2.5 ms the limit drops to
        // 12,000.
        if(AllowsProjectedCount(projected))return true;
        // Invoked only on refusal, with the sale id, the existing still count and its cost.
        refused?.Invoke(state.Binding.SaleId,projected,cost);
        return false;
    }
    /// <summary>The signed final-list still budget in milliseconds.</summary>
    public const decimal AdmissionBudgetMilliseconds=30_000m;
}
/// <summary>Signed still/document media class policy from the sync contract.</summary>
public static class StillMediaPolicy
{
    /// <summary>Returns whether entry is a still image kind.</summary>
    public static bool IsStill(ManifestEntry entry)=>entry.Resource.Kind is "scope-poster"or"xray-still"or"study-image";
    /// <summary>Returns whether entry requires a detached signature.</summary>
    public static bool RequiresSignature(ManifestEntry entry)=>IsStill(entry)||entry.Resource.Kind is "approved-pdf"or"catalogue-pdf"or"xray-preview";
    /// <summary>Tests file magic bytes against the declared MIME type.</summary>
    public static bool MatchesMagic(string mime,ReadOnlySpan<byte> prefix)=>mime switch{
        "image/jpeg"=>prefix.StartsWith(new byte[]{255,216,255}),
        "image/png"=>prefix.StartsWith(new byte[]{137,80,78,71,13,10,26,10}),
        "image/webp"=>prefix.Length>=12&&prefix[..4].SequenceEqual("RIFF"u8)&&prefix.Slice(8,4).SequenceEqual("WEBP"u8),
        "application/pdf"=>prefix.StartsWith("%PDF-"u8),_=>false};
}
