/*
 * Sets the supported sync profile versions to 1 through 4 and names feature strings for profiles 3
 * and 4.
 */
namespace BelvoVio.Venue.Sync;

public static class SyncProfiles
{
    public const int Maximum = 4;
    public const int MetadataV4 = 4; public const string FeatureV4 = "sync-v4";
    public const int MediaV3 = 3; public const string FeatureV3 = "sync-v3";
    public static bool Supported(int version) => version >= 1 && version <= Maximum;
}
