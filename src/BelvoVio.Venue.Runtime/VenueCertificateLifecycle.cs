/*
 * Keeps the certificate for one installation's derived DNS name and the key the listener serves
 * with. The constructor loads or creates the persisted record, refuses a record from another
 * installation, and installs a cached chain only if it matches the name and key. Newly issued
 * chains pass through ImportIfNewer, which checks revocation online, saves the record and then
 * installs. Record and Resolve keep the order-attempt ledger in the same record. One gate lock
 * guards record, current and retired, and the store is saved before the in-memory record changes.
 * RunAsync loops on StepAsync, sleeping for whatever delay it returns.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace BelvoVio.Venue.Runtime;

/// <summary>
/// Supervises the certificate behind the served HTTPS channel: loads a cached chain
/// at startup, imports issued chains after a revocation-checked chain check, and
/// retires old material (the listener holds only the current one). API, storage and
/// clock are injected.
/// </summary>
internal sealed partial class VenueCertificateLifecycle : IDisposable
{
    internal static readonly TimeSpan PendingPoll = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan IssuedPoll = TimeSpan.FromHours(6);
    internal static readonly TimeSpan RenewalWindowPoll = TimeSpan.FromHours(1);
    internal static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(30);
    internal static readonly TimeSpan CredentialPoll = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan MinimumWait = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(30);

    private readonly Guid installationId;
    private readonly string dnsName;
    private readonly VenueTlsKey tlsKey;
    private readonly ECDsa key;
    private readonly string spki;
    private readonly IVenueCertificateApi api;
    private readonly IVenueCertificateStore store;
    private readonly Func<DateTimeOffset?> trustedNow;
    private readonly TimeProvider time;
    private readonly ChainCheck check;
    private readonly object gate = new();
    /// <summary>
    /// Replaced only after store.Save returns, so a save that throws leaves the in-memory record as
    /// it was.
    /// </summary>
    private VenueCertificateRecord record;
    private Installed? current;
    /// <summary>
    /// Replaced installations are disposed only in Dispose, so a context already handed out by
    /// Current stays usable.
    /// </summary>
    private readonly List<IDisposable> retired = new();
    /// <summary>
    /// Consecutive failure count that drives Backoff. It is incremented atomically.
    /// </summary>
    private int failures;

    internal VenueCertificatePhase Phase { get; private set; }

    internal VenueCertificateLifecycle(Guid installationId, Guid serverId, VenueTlsKey key,
        IVenueCertificateApi api, IVenueCertificateStore store, Func<DateTimeOffset?> trustedNow,
        TimeProvider? time = null, ChainCheck? check = null)
    {
        if (installationId == Guid.Empty || serverId == Guid.Empty) throw new VenueRuntimeRefusal();
        this.installationId = installationId;
        dnsName = VenueCertificateMaterial.ExpectedName(serverId);
        tlsKey = key;
        this.key = key.Signer;
        spki = VenueCertificateMaterial.Spki(this.key);
        this.api = api;
        this.store = store;
        this.trustedNow = trustedNow;
        this.time = time ?? TimeProvider.System;
        this.check = check ?? ((name, k, chain, revocation)
            => VenueCertificateMaterial.Validate(name, k, chain, null, revocation));
        try
        {
            record = store.Load()
                ?? new(1, installationId, null, null, null, new List<VenueCertificateAttempt>());
            // A record persisted for another installation is refused rather than overwritten.
            if (record.InstallationId != installationId) throw new VenueRuntimeRefusal();
            LoadCached();
        }
        catch
        {
            // No instance exists to dispose on failure, so the constructor releases the key it was
            // given before rethrowing.
            tlsKey.Dispose(); throw;
        }
    }

    internal string DnsName => dnsName;
    internal string KeySpki => spki;
    internal IReadOnlyList<VenueCertificateAttempt> Attempts
    {
        // Returns a copy, so callers can enumerate it without holding the lock.
        get { lock (gate) return record.Attempts.ToArray(); }
    }

    internal SslStreamCertificateContext? Current
    {
        get
        {
            lock (gate)
            {
                var value = current;
                if (value is null) return null;
                var now = time.GetUtcNow().UtcDateTime;
                // An installed chain outside its leaf's validity period yields null here, though
                // NotAfter still reports it.
                return now >= value.Leaf.NotBefore.ToUniversalTime()
                       && now < value.Leaf.NotAfter.ToUniversalTime()
                    ? value.Context : null;
            }
        }
    }

    internal DateTimeOffset? NotAfter
    {
        get
        {
            lock (gate) return current is null
                ? null : new DateTimeOffset(current.Leaf.NotAfter.ToUniversalTime());
        }
    }

    private void LoadCached()
    {
        // The cached chain must match both the registered name and our key, then
        // pass the chain check without a revocation lookup.
        if (record.ChainPem is null || record.DnsName != dnsName || record.Spki != spki) return;
        var chain = VenueCertificateMaterial.ParseChain(record.ChainPem);
        try
        {
            // No revocation lookup is made here, unlike ImportIfNewer. Any throw from parsing
            // checks or Install disposes the parsed certificates and leaves current unset.
            check(dnsName, key, chain, X509RevocationMode.NoCheck);
            Install(chain);
        }
        catch { foreach (var item in chain) item.Dispose(); }
    }

    private void Install(X509Certificate2Collection chain)
    {
        // The first chain element is taken as the leaf and bound to the key. The rest are passed
        // as intermediates, and the context is built offline.
        var leaf = tlsKey.Bind(chain[0]);
        var extras = new X509Certificate2Collection();
        foreach (var item in chain.Skip(1)) extras.Add(item);
        var context = SslStreamCertificateContext.Create(leaf, extras, offline: true);
        lock (gate)
        {
            if (current is not null) retired.Add(current);
            current = new(leaf, chain, context);
        }
    }

    /// <summary>
    /// Doubles from 30 seconds per failure: the first failure gives 30s, the sixth 960s. From the
    /// seventh the exponent stops at 6, giving 1920s, which is then capped to 1800s.
    /// </summary>
    private TimeSpan Backoff() => TimeSpan.FromSeconds(Math.Min(
        MaximumBackoff.TotalSeconds, 30 * Math.Pow(2, Math.Min(Interlocked.Increment(ref failures) - 1, 6))));

    private static TimeSpan Clamp(TimeSpan value, TimeSpan minimum, TimeSpan maximum) =>
        value < minimum ? minimum : value > maximum ? maximum : value;

    private void ImportIfNewer(X509Certificate2Collection chain)
    {
        lock (gate)
        {
            // Skips a chain with the same leaf thumbprint or one expiring earlier. An equal
            // NotAfter with a new thumbprint still proceeds.
            if (current is not null && (current.Leaf.Thumbprint == chain[0].Thumbprint
                    || chain[0].NotAfter < current.Leaf.NotAfter))
            {
                foreach (var item in chain) item.Dispose(); return;
            }
        }
        // This check runs outside the lock. If it throws, nothing has been saved or installed.
        check(dnsName, key, chain, X509RevocationMode.Online);
        var pem = chain.ExportCertificatePems();
        lock (gate)
        {
            var candidate = record with { DnsName = dnsName, Spki = spki, ChainPem = pem };
            store.Save(candidate);
            record = candidate;
        }
        Install(chain);
    }

    private void Record(VenueCertificateAttempt attempt, DateTimeOffset now)
    {
        lock (gate)
        {
            // Prune keeps attempts newer than 8 days and at most the last 63. With the new one
            // added, the list stays within the 64 entries Require accepts.
            var attempts = VenueCertificateLedger.Prune(record.Attempts, now);
            attempts.Add(attempt);
            var candidate = record with { Attempts = attempts };
            store.Save(candidate);
            record = candidate;
        }
    }

    private void Resolve(DateTimeOffset now, string outcome)
    {
        lock (gate)
        {
            var attempts = record.Attempts.ToList();
            var at = now.ToUnixTimeMilliseconds();
            // Matches the intent by exact millisecond timestamp, so the caller must pass the same
            // now used when the intent was recorded. If nothing matches, Resolve returns without
            // saving.
            var index = attempts.FindLastIndex(a => a.Outcome == "intent"
                && a.DnsName == dnsName && a.AtUnixMilliseconds == at);
            if (index < 0) return;
            attempts[index] = attempts[index] with { Outcome = outcome };
            var candidate = record with { Attempts = attempts };
            store.Save(candidate);
            record = candidate;
        }
    }

    internal async Task RunAsync(CancellationToken cancellation)
    {
        // The delay runs on the injected TimeProvider. Cancellation during the wait ends the loop
        // by throwing rather than by the loop condition.
        while (!cancellation.IsCancellationRequested)
            await Task.Delay(await StepAsync(cancellation), time, cancellation);
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Disposes the current and all retired installations under the lock, and only then
            // releases the key.
            current?.Dispose(); current = null;
            foreach (var item in retired) item.Dispose(); retired.Clear();
        }
        tlsKey.Dispose();
    }

    public override string ToString() => "[venue certificate lifecycle]";
    internal delegate void ChainCheck(string dnsName, ECDsa key, X509Certificate2Collection chain,
        X509RevocationMode revocation);
    private sealed record Installed(X509Certificate2 Leaf, X509Certificate2Collection Chain,
        SslStreamCertificateContext Context) : IDisposable
    {
        public void Dispose()
        {
            Leaf.Dispose(); foreach (var item in Chain) item.Dispose();
        }
    }
}
