/*
 * Holds the updater's peer admission check, a Windows boot clock and the compiled trust key set.
 * UpdaterPeer.Require checks the caller's token and process facts first, then allows only
 * operations that fit whether the peer is the launcher. WindowsBootClock fixes BootId once at
 * construction and reads interrupt time on every Milliseconds call. UpdaterTrustKeys merges the
 * host's app-inventory key with an optional device-command key.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using BelvoVio.Server.Core.Security;

namespace BelvoVio.Updater;

public enum ApiReachability { Unknown, Reachable, Unreachable }

public sealed record UpdaterPeerEvidence(
    bool Interactive,
    bool Network,
    uint IntegrityRid,
    bool Restricted,
    bool AppContainer,
    bool AdministratorsEnabledOrDenyOnly,
    uint TokenSession,
    uint ProcessSession,
    ulong ProcessCreatedFileTime,
    ulong PipeConnectedFileTime,
    bool ProcessAlive,
    bool AdmittedImageAndSigner,
    bool Launcher,
    bool HasElectronTypeArgument);

public static class UpdaterPeer
{
    /// <summary>
    /// Every failure throws the same "trustRefused" code, so the caller cannot tell which check
    /// failed. The general checks run first, so bad evidence is refused whatever the operation.
    /// </summary>
    public static void Require(UpdaterPeerEvidence p, string operation)
    {
        // Requires an interactive, non-network token with exactly integrity RID 0x00002000 that is
        // neither restricted nor in an AppContainer. The token must share the process session, and
        // the process must be alive and admitted. Its creation time must be nonzero and strictly
        // earlier than the pipe connection.
        if (!p.Interactive || p.Network
            || p.IntegrityRid != 0x00002000 || p.Restricted || p.AppContainer
            || p.TokenSession != p.ProcessSession || !p.ProcessAlive
            || !p.AdmittedImageAndSigner
            || p.ProcessCreatedFileTime == 0
            || p.ProcessCreatedFileTime >= p.PipeConnectedFileTime)
        {
            throw new UpdateRefused("trustRefused");
        }
        if (p.Launcher)
        {
            bool launcherOperation = operation is "appStarted" or "appStartFailed";
            if (!launcherOperation)
            {
                throw new UpdateRefused("trustRefused");
            }
        }
        else
        {
            // The or-patterns bind to operation only, so this means no Electron type argument and
            // one of three operations.
            bool uiOperation = !p.HasElectronTypeArgument
                && operation is "updateStatus" or "checkNow" or "returnToPreviousGateway";
            if (!uiOperation)
            {
                throw new UpdateRefused("trustRefused");
            }
            // Returning to the previous gateway also needs the Administrators flag.
            if (operation == "returnToPreviousGateway"
                && !p.AdministratorsEnabledOrDenyOnly)
            {
                throw new UpdateRefused("trustRefused");
            }
        }
    }
}

public sealed class WindowsBootClock : IBootClock
{
    [StructLayout(LayoutKind.Explicit, Size = 712)]
    private struct SharedDataPrefix
    {
        [FieldOffset(0x02c4)] public uint BootSequence;
    }
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern void QueryInterruptTime(out ulong interruptTime);

    public System.Guid BootId { get; }

    public WindowsBootClock()
    {
        // Construction throws before any memory is read unless this is x64 Windows at 10.0.17763
        // or later. For example, 10.0.19045 passes and 10.0.17134 fails.
        if (!OperatingSystem.IsWindows() || !Admits(
            Environment.OSVersion.Version, RuntimeInformation.ProcessArchitecture))
        {
            throw new PlatformNotSupportedException();
        }
        var p = Marshal.PtrToStructure<SharedDataPrefix>(
            new nint(unchecked((int)0x7ffe0000)));
        // A zero boot sequence is refused with "recoveryFailed" rather than yielding an ID.
        if (p.BootSequence == 0)
        {
            throw new UpdateRefused("recoveryFailed");
        }
        // Only the first field varies, so two clocks produce the same BootId exactly when they
        // read the same boot sequence.
        BootId = new Guid(unchecked((int)p.BootSequence), 0x5456, 0x4232, 0x80,
            0, 0, 0, 0, 0, 0, 0x01);
    }

    internal static bool Admits(Version os, Architecture arch)
        => arch == Architecture.X64
            && os >= new Version(10, 0, 17763);

    public ulong Milliseconds
    {
        get
        {
            QueryInterruptTime(out var hundredNanoseconds);
            // Interrupt time counts 100-nanosecond units, so dividing by 10000 gives truncated
            // milliseconds: 25,000,000 becomes 2500.
            return hundredNanoseconds / 10000;
        }
    }
}

public static class UpdaterTrustKeys
{
    public const string AppInventoryKid = "tv-prod-app-inventory-2026-10";
    /// <summary>
    /// When CompiledTrustKeys supplies an app-inventory key, the SPKI and its hash both come from
    /// it. Otherwise both fall back to the embedded pair, which keeps the key and its fingerprint
    /// matched.
    /// </summary>
    internal const string AppInventorySpki = CompiledTrustKeys.AppInventoryKey != "" ? CompiledTrustKeys.AppInventoryKey : "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzgPM4lV2EfKXa33XHnA2b+jS+NbtkBg6XKRVOOjlkyduL0QBIe3t8MtyZmO0KYyLBdToR4D8K+x7gsS7GtO89A==";
    internal const string AppInventorySpkiSha256 = CompiledTrustKeys.AppInventoryKey != "" ? CompiledTrustKeys.AppInventoryKeySha256 :
        "a5e5526b2d6b943b4b5e09cd4e1f18493e93798cc9500a744669eb0c99738a0c";
    public const string DeviceCommandKid = "tv-prod-device-command-2026-10";
    internal const string DeviceCommandSpki = CompiledTrustKeys.DeviceCommandKey;
    internal const string DeviceCommandSpkiSha256 = CompiledTrustKeys.DeviceCommandKeySha256;
    public static bool AppInventoryProvisioned
        => BelvoVio.Updater.Host.HostTrustKeys.AppInventoryProvisioned;
    public static bool DeviceCommandProvisioned
        => PinnedPublicKey.Resolve(
            DeviceCommandKid, DeviceCommandSpki, DeviceCommandSpkiSha256) is not null;
    /// <summary>
    /// Builds a fresh list on each read. It takes the host's app-inventory key if it resolves, then
    /// the device-command key if it resolves, so it holds zero to two keys.
    /// </summary>
    public static IReadOnlyList<UpdateTrustKey> Compiled
    {
        get
        {
            var keys = new List<UpdateTrustKey>(
                BelvoVio.Updater.Host.HostTrustKeys.Compiled);
            if (PinnedPublicKey.Resolve(
                DeviceCommandKid, DeviceCommandSpki, DeviceCommandSpkiSha256) is { } k)
            {
                keys.Add(new UpdateTrustKey(
                    DeviceCommandKid, "device-command", k));
            }
            return keys;
        }
    }
    public static SignedDocuments CreateDocuments() => new(Compiled);
    public static AppInventoryIdentity Identity => AppInventoryIdentity.Prod;
}
