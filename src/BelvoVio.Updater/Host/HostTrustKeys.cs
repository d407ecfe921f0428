/*
 * Pins the production app-inventory signing key. The kid, SPKI and fingerprint are forwarded from
 * UpdaterTrustKeys, and the key only counts once PinnedPublicKey.Resolve accepts the SPKI against
 * its SHA-256.
 */
using System.Collections.Generic;
using BelvoVio.Server.Core.Security;

namespace BelvoVio.Updater.Host;

internal static class HostTrustKeys
{
    public const string CompiledChannel = "prod";
    public const string AppInventoryKid = UpdaterTrustKeys.AppInventoryKid;
    internal const string AppInventorySpki = UpdaterTrustKeys.AppInventorySpki;
    internal const string AppInventorySpkiSha256 = UpdaterTrustKeys.AppInventorySpkiSha256;
    public static AppInventoryIdentity Identity => AppInventoryIdentity.Prod;
    public static bool AppInventoryProvisioned
        => PinnedPublicKey.Resolve(
            AppInventoryKid, AppInventorySpki, AppInventorySpkiSha256) is not null;
    /// <summary>
    /// Yields exactly one app-inventory key when resolution succeeds and an empty list otherwise.
    /// </summary>
    public static IReadOnlyList<UpdateTrustKey> Compiled
        => PinnedPublicKey.Resolve(
            AppInventoryKid, AppInventorySpki, AppInventorySpkiSha256) is { } k
            ? [new UpdateTrustKey(AppInventoryKid, "app-inventory", k)]
            : [];
}
