using System.Security.Cryptography.X509Certificates;

namespace BelvoVio.Venue.Runtime;

internal sealed partial class VenueCertificateLifecycle
{
    /// <summary>
    /// One pass: read the cloud's certificate status, install an issued chain made for this key, order
    /// a certificate (as the ledger allows) while none is installed or the installed one is inside the
    /// renewal window, and return how long to wait.
    /// </summary>
    internal async Task<TimeSpan> StepAsync(CancellationToken cancellation)
    {
        // Without trusted time neither the renewal window nor the order spacing can be judged.
        if (trustedNow() is not { } now) return MinimumWait;
        try
        {
            var status = await api.ReadAsync(cancellation);
            if (status.Phase == VenueCertificatePhase.Issued) Take(status.ChainPem);
            var hold = TimeSpan.Zero;
            if (status.Phase is VenueCertificatePhase.NoCertificate or VenueCertificatePhase.Issued && Due(now))
            {
                var next = VenueCertificateLedger.NextSubmission(Attempts, dnsName, now);
                if (next > now) hold = next - now;
                else
                {
                    // The intent is stored before the order leaves, so an order whose reply is lost
                    // still counts against the spacing.
                    Record(new(dnsName, spki, now.ToUnixTimeMilliseconds(), "intent"), now);
                    status = await api.SubmitAsync(VenueCertificateMaterial.Csr(dnsName, key), cancellation);
                    Resolve(now, status.Phase is VenueCertificatePhase.Pending or VenueCertificatePhase.Issued
                        ? "submitted" : "refused");
                    if (status.Phase == VenueCertificatePhase.Issued) Take(status.ChainPem);
                }
            }
            Phase = status.Phase;
            if (status.Phase is VenueCertificatePhase.Unavailable or VenueCertificatePhase.CooldownRefused
                or VenueCertificatePhase.NameRefused or VenueCertificatePhase.Starting)
                return Clamp(status.RetryAfter ?? Backoff(), MinimumWait, MaximumBackoff);
            failures = 0;
            return status.Phase switch
            {
                VenueCertificatePhase.Pending => PendingPoll,
                VenueCertificatePhase.CredentialRejected => CredentialPoll,
                _ when Due(now) => Clamp(hold, MinimumWait, RenewalWindowPoll),
                // Wake no later than the start of the renewal window.
                _ => Clamp(NotAfter!.Value - RenewalWindow - now, MinimumWait, IssuedPoll),
            };
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch
        {
            Phase = VenueCertificatePhase.Unavailable;
            return Backoff();
        }
    }

    private bool Due(DateTimeOffset now) => NotAfter is not { } end || end - now <= RenewalWindow;

    /// <summary>Installs an issued chain when its leaf carries this key; a chain for another key is dropped.</summary>
    private void Take(string? pem)
    {
        if (pem is null) return;
        var chain = VenueCertificateMaterial.ParseChain(pem);
        try
        {
            if (VenueCertificateMaterial.SameKey(chain[0], key)) { ImportIfNewer(chain); return; }
        }
        catch { foreach (var item in chain) item.Dispose(); throw; }
        foreach (var item in chain) item.Dispose();
    }

    /// <summary>
    /// The chain checked against the machine's trust store without a revocation lookup, for a CA whose
    /// leaves name no CRL or OCSP responder (the default's online lookup cannot succeed for them).
    /// </summary>
    internal static readonly ChainCheck TrustStoreWithoutRevocation = (name, key, chain, _) =>
        VenueCertificateMaterial.Validate(name, key, chain, revocation: X509RevocationMode.NoCheck);
}
