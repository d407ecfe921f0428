/*
 * Admits a disk write only if free space still covers every outstanding lease plus the new
 * request, after subtracting a fixed operating reserve. Requests not marked as active-sale work
 * must also leave room for a separately set active-sale reserve. Each lease holds its byte count
 * against the outstanding total until it is disposed.
 */
namespace BelvoVio.Server.Core.Security;

public sealed class DiskReservation
{
    private readonly Func<long> availableBytes;
    private readonly object _gate = new();
    private readonly long _operatingReserve;
    private long _outstandingBytes;
    private long _activeSaleBytes;

    public DiskReservation(Func<long> availableBytes, long operatingReserveBytes)
    {
        this.availableBytes = availableBytes;
        if (operatingReserveBytes < 0) throw new ArgumentOutOfRangeException(nameof(operatingReserveBytes));
        _operatingReserve = operatingReserveBytes;
    }

    public void SetActiveSaleReserve(long bytes)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        lock (_gate) _activeSaleBytes = bytes;
    }

    public Lease Acquire(long maximumBytes, bool forActiveSale)
    {
        if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        lock (_gate)
        {
            long available = availableBytes();
            if (available < 0) throw new IOException("Disk free-space measurement is invalid.");
            long required = checked(_operatingReserve + (forActiveSale ? 0 : _activeSaleBytes));
            // The checks are written as subtractions so large values cannot overflow. With 1000
            // available, reserve 200 and sale reserve 300, a non-sale request of 300 with 100
            // outstanding passes (100 ≤ 1000−500−300), leaving 400 outstanding.
            if (available < required || maximumBytes > available - required ||
                _outstandingBytes > available - required - maximumBytes)
                throw new IOException("Insufficient disk space after reserved capacity.");
            _outstandingBytes = checked(_outstandingBytes + maximumBytes);
            return new Lease(this, maximumBytes);
        }
    }

    public sealed class Lease : IDisposable
    {
        private DiskReservation? _owner;
        public long MaximumBytes { get; }
        internal Lease(DiskReservation owner, long maximumBytes) { _owner = owner; MaximumBytes = maximumBytes; }
        public void Dispose()
        {
            // The exchange makes Dispose idempotent, so only the first call returns the bytes.
            DiskReservation? owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            lock (owner._gate) owner._outstandingBytes -= MaximumBytes;
        }
    }
}
