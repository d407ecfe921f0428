namespace BelvoVio.Venue.Sync;

/// <summary>Small-object batch bounds: 1 MiB per object, at most 64 objects,
/// and 16,777,216 sealed bytes per batch.</summary>
public static class SmallObjectBatch
{
    /// <summary>
    /// 64 objects at 1048576 bytes each is 67108864, so the 16777216-byte total, not the count,
    /// limits a batch of full-size objects.
    /// </summary>
    public const long ObjectBytes = 1048576;
    public const int MaximumObjects = 64;
    public const long MaximumBytes = 16777216;
}
