using System.Net;
using System.Security.Cryptography;
using BelvoVio.Server.Installation;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Venue.Runtime;

/// <summary>
/// Serving: the authority feed and the grant keys kept in the durable state, the serving authority
/// over them, the venue's certificate, and the HTTPS listener on the chosen address and the table
/// port. The address is pinned by <c>&lt;data-dir&gt;/venue/listen-address</c> (one IPv4 address)
/// when that file exists.
/// </summary>
internal sealed partial class VenueRuntime
{
    private const string TlsKeyName = "tls-key";
    private const string PinFile = "listen-address";
    // Without a fast-authority policy a snapshot serves 45 s: it is read again well inside that.
    private static readonly TimeSpan AuthorityPoll = TimeSpan.FromSeconds(15);
    // Serving counts grant keys stale after 15 minutes.
    private static readonly TimeSpan KeysPoll = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan ListenerCheck = TimeSpan.FromSeconds(10);

    private readonly VenueErrorWindow errors = new(TimeProvider.System);
    private VenueCertificateLifecycle? certificates;
    private VenueTlsListener? listener;
    private string? authorityOutcome;
    private VenueNicOutcome? nic;

    private FastAuthorityPolicy Policy() => Volatile.Read(ref plan)?.FastAuthority!;

    private void OpenServing()
    {
        authority = new SignedServingAuthority(new ServingAuthorityOptions(ChannelIdentity.Compiled.Name, Server, 30, 64), State, clock, Policy);
        var handler = new ServingHandler(authority, (identity, start, count, cancellation) =>
            State!.ReadHeld(identity) is { } held ? Bytes!.ReadAsync(held, start, count, cancellation) : null, errors.Observe);
        certificates = new VenueCertificateLifecycle(pairing.Options.InstallationId, enrolled.ServerId, OpenTlsKey(),
            new VenueCertificateApi(api), new VenueCertificateStore(VenueDirectory, files), TrustedNow,
            check: VenueCertificateLifecycle.TrustStoreWithoutRevocation);
        listener = new VenueTlsListener(handler.HandleAsync, () => certificates.Current!);
    }

    // Windows keeps the key in CNG; elsewhere it is the sealed tls-key secret, created once.
    private VenueTlsKey OpenTlsKey()
    {
        if (OperatingSystem.IsWindows())
            return VenueTlsKey.OpenOrCreateWindows(VenueTlsKey.InstalledKeyName(pairing.Options.InstallationId, enrolled.ServerId),
                VenueTlsKeyScope.Machine, pairing.Options.ServiceSid);
        if (secrets.Inspect(TlsKeyName) != VenueSecretState.Current) secrets.WriteNew(TlsKeyName, VenueCertificateMaterial.NewKey());
        var pkcs8 = secrets.Read(TlsKeyName);
        try { return VenueTlsKey.FromPkcs8(pkcs8); }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }

    // One read of the plan's authority scope within the policy's deadline: a complete read is
    // committed, a broken feed has the next read start from a snapshot.
    private async Task<TimeSpan> AuthorityStepAsync(CancellationToken stop)
    {
        var (current, feed) = (Volatile.Read(ref plan), transport);
        // Serving waits for the first read, which follows the plan's first sale at once.
        if (current?.Authority is not { } scope || feed is null) return TimeSpan.FromSeconds(1);
        var wait = current.FastAuthority?.Interval ?? AuthorityPoll;
        var expected = State!.ReadState();
        var reader = new AuthorityFeedReader(feed, scope, ChannelIdentity.Compiled.Name, State.ReadRetained, clock, policy: Policy);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop);
        deadline.CancelAfter(current.FastAuthority?.ReadDeadline ?? AuthorityPoll);
        AuthorityChangesResult result;
        try { result = await reader.ReadCompleteAsync(expected, deadline.Token); }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { result = new AuthorityChangesResult.Unavailable(); }
        var outcome = result switch
        {
            AuthorityChangesResult.Complete complete => State.TryCommit(expected, complete, stop) ? "current" : "refused by the store",
            AuthorityChangesResult.SnapshotRequired => State.TryRequireSnapshot(expected, stop) ? "snapshot required" : "refused by the store",
            _ => "unavailable",
        };
        if (outcome != authorityOutcome) logger.LogInformation("Venue authority: {Outcome}", authorityOutcome = outcome);
        return wait;
    }

    private async Task<TimeSpan> KeysStepAsync(CancellationToken stop)
    {
        var fetched = clock.Monotonic;
        var keys = await api.KeysAsync(stop);
        if (!State!.TryUpdateKeys(keys, fetched, stop)) logger.LogWarning("Venue store refused the grant keys");
        return KeysPoll;
    }

    // The lifecycle waits a minute without trusted time, so it starts once the cloud's clock is read.
    private async Task CertificateAsync(CancellationToken stop)
    {
        try
        {
            while (clock.ReadCurrent() is null) await Task.Delay(TimeSpan.FromSeconds(1), stop);
            await certificates!.RunAsync(stop);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    // The listener runs on the chosen address while a certificate is served; it follows the address.
    private async Task<TimeSpan> ListenerStepAsync(CancellationToken stop)
    {
        var pin = Path.Combine(VenueDirectory, PinFile);
        var (outcome, address) = VenueNetworkSelector.Select(File.Exists(pin) ? IPAddress.Parse(File.ReadAllText(pin).Trim()) : null);
        if (outcome != nic && (nic = outcome) != VenueNicOutcome.Selected) logger.LogWarning("Venue listener address: {Outcome}", outcome);
        if (address is null || certificates!.Current is null)
        {
            if (listener!.Listening) logger.LogWarning("Venue listener stopped: no address or certificate");
            await listener.StopAsync();
        }
        else if (await listener!.StartAsync(address, VenueTlsListener.TablePort, stop))
            logger.LogInformation("Serving on https://{Address}:{Port} as {Name}", address, listener.Port, certificates.DnsName);
        return ListenerCheck;
    }

    private async Task StopServingAsync()
    {
        if (listener is not null) await listener.DisposeAsync();
        certificates?.Dispose();
    }
}
