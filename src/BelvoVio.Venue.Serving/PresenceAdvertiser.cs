namespace BelvoVio.Venue.Serving;

/// <summary>
/// Keeps one mDNS service record registered while the venue is ready, and withdraws it when the venue
/// stops being ready or the advertiser stops.
/// </summary>
public sealed class PresenceAdvertiser
{
    /// <summary>
    /// How often readiness is rechecked and the advertisement reconciled, so the interval bounds how long
    /// a venue that stopped being ready stays advertised.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(10);

    IMdnsResponder? responder;
    Func<CancellationToken, ValueTask<bool>> isReady;
    Func<MdnsServiceRecord?> recordSource;
    IPresenceLog log;
    MdnsServiceRecord? registered;

    public PresenceAdvertiser(IMdnsResponder? responder, Func<CancellationToken, ValueTask<bool>> ready, Func<MdnsServiceRecord?> record, IPresenceLog log)
    {
        this.responder = responder;
        isReady = ready;
        recordSource = record;
        this.log = log;
    }

    internal MdnsServiceRecord? Registered => registered;

    /// <summary>
    /// Registers the record while ready; withdraws when the venue stops being ready. A failed
    /// registration is recorded rather than raised, so a responder that refuses the advertisement
    /// leaves this venue online.
    /// </summary>
    public async Task TickAsync(CancellationToken cancellation)
    {
        // Without a responder nothing can be registered, so every tick only records that mDNS is
        // unavailable.
        if (responder is null)
        {
            log.Write(PresenceEvent.MdnsUnavailable, PresenceLinkReason.None);
            return;
        }

        bool ready;
        // A readiness check that throws counts as not ready, so a faulty probe withdraws the
        // advertisement rather than keeping a stale one; only a requested cancellation escapes.
        try { ready = await isReady(cancellation); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception fault) when (fault is not OutOfMemoryException) { ready = false; }

        MdnsServiceRecord? wanted = null;
        if (ready)
        {
            // A record source that throws is treated like having no record to advertise.
            try { wanted = recordSource(); }
            catch (Exception fault) when (fault is not OutOfMemoryException) { wanted = null; }
        }

        // An unchanged record is left alone, so a steady venue does not re-register every tick.
        if (wanted is not null && registered is not null && Same(wanted, registered))
            return;

        // Any change, including a different record, withdraws the old one first, so at most one
        // record is ever registered.
        if (registered is not null)
            await WithdrawAsync(cancellation);

        if (wanted is null)
            return;

        bool accepted;
        try { accepted = await responder.RegisterAsync(wanted, cancellation); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception fault) when (fault is not OutOfMemoryException) { accepted = false; }

        // Only an accepted registration is remembered; a refusal is retried on the next tick.
        if (accepted)
        {
            registered = wanted;
            log.Write(PresenceEvent.MdnsRegistered, PresenceLinkReason.None);
        }
        else log.Write(PresenceEvent.MdnsUnavailable, PresenceLinkReason.None);
    }

    /// <summary>
    /// Ticks at <see cref="Interval"/> until cancelled, then WITHDRAWS. A teardown that removed nothing
    /// would leave a stopped venue's record live until it ages out; the withdrawal runs on a fresh capped
    /// token, so a venue stopping for any reason cannot strand a record.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellation, TimeProvider? time = null)
    {
        var clock = time ?? TimeProvider.System;
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                await TickAsync(cancellation);
                // The delay follows the supplied clock, so a test's time provider drives the loop.
                await Task.Delay(Interval, clock, cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation is the normal way to stop, so it ends the loop quietly and leaves
            // withdrawal to the finally block.
            return;
        }
        finally
        {
            // Runs with no caller token because the caller's token is already cancelled here; the
            // five second cap inside the withdrawal bounds it.
            await WithdrawAsync(CancellationToken.None);
        }
    }

    async Task WithdrawAsync(CancellationToken cancellation)
    {
        if (registered is null || responder is null)
            return;

        // Forgotten before the attempt, so a failed withdrawal is not retried against a responder
        // that may already have removed it.
        registered = null;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Caps the deregistration, so a hung responder cannot hold up shutdown.
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            await responder.DeregisterAsync(deadline.Token);
        }
        catch (Exception fault) when (fault is not OutOfMemoryException)
        {
            log.Write(PresenceEvent.MdnsUnavailable, PresenceLinkReason.None);
        }
    }

    /// <summary>
    /// Compares field by field, with the TXT entries in order, so a reordered TXT list counts as a
    /// change and re-registers.
    /// </summary>
    static bool Same(MdnsServiceRecord a, MdnsServiceRecord b) =>
        a.InstanceName == b.InstanceName && a.ServiceType == b.ServiceType && a.HostName == b.HostName
        && a.Address.Equals(b.Address) && a.Port == b.Port && a.InterfaceIndex == b.InterfaceIndex
        && a.Txt.SequenceEqual(b.Txt);
}
