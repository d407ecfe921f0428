/*
 * Guards an update channel against forks, where device and cloud histories split. ForkGuardCloud
 * checks each sequenced request and links it to the previous one with an HMAC-SHA256 chain token
 * built from the epoch, sequence and body hash. It returns the new cloud state, an acknowledgement
 * carrying the next token, and a flag. ForkGuardDevice builds and persists one pending request at
 * a time in Prepare and commits the matching acknowledgement in Acknowledge, so calls must
 * alternate in that order.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace BelvoVio.Updater;
public static class ForkGuardCloud
{
    /// <summary>
    /// Equals 2^53 − 1. Sequences above it are refused on both sides.
    /// </summary>
    public const long MaxSequence = 9007199254740991;
    public static ForkResult Accept(Guid enrolledEpoch, ForkCloudState state, ForkRequest request, ReadOnlySpan<byte> deploymentKey)
    {
        if (deploymentKey.Length < 32) throw new ArgumentException("Fork key too short");
        if (request.Epoch == Guid.Empty || request.Epoch != enrolledEpoch || request.Sequence < 1 || request.Sequence > MaxSequence || request.Body.Length < 1 || request.Body.Length > 65536) throw new UpdateRefused("trustRefused");
        Versions.Hash(request.BodySha256);
        if (Convert.ToHexStringLower(SHA256.HashData(request.Body)) != request.BodySha256) throw new UpdateRefused("trustRefused");
        if (request.ChainToken is not null && SignedDocuments.Base64(request.ChainToken, 32).Length != 32) throw new UpdateRefused("trustRefused");
        // Once a fork is suspected, no further request is accepted and no token is issued.
        if (state.ForkSuspected) return new(state, new(request.Sequence, null, "forkSuspected"), false);
        var keyBytes = deploymentKey.ToArray();
        string Next(long seq, string hash) => TokenFor(keyBytes, enrolledEpoch, seq, hash);
        // A retry with the same sequence and body hash found in Recent gets its token reissued and
        // leaves the state unchanged, so resending is harmless.
        if (state.Recent.Any(e => e.Sequence == request.Sequence && e.BodySha256 == request.BodySha256)) return new(state, new(request.Sequence, Next(request.Sequence, request.BodySha256), "ok"), false);
        // A request that skips ahead counts as behind. For example, with last 5 and request 8 it
        // is accepted without a chain check and Recent is reset.
        var behind = request.Sequence > state.LastSequence + 1;
        // Only an empty state accepts sequence 1, and only when no chain token is sent.
        bool first = state.LastSequence == 0 && request.Sequence == 1 && request.ChainToken is null;
        // The sent token must equal the one issued for the last accepted sequence and hash, and
        // the comparison runs in fixed time.
        var chained = state.LastSequence > 0 && request.Sequence == state.LastSequence + 1 && state.LastBodySha256 is not null && request.ChainToken is not null && CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(request.ChainToken), Convert.FromBase64String(Next(state.LastSequence, state.LastBodySha256)));
        // Any other case marks the state as fork-suspected, and later calls stop at the check
        // above. Examples are a wrong token, or an old sequence with a new hash.
        if (!first && !chained && !behind) return new(state with { ForkSuspected = true }, new(request.Sequence, null, "forkSuspected"), false);
        // Recent keeps at most the 16 newest entries.
        var recent = (behind ? Array.Empty<ForkEntry>() : state.Recent).Append(new(request.Sequence, request.BodySha256)).TakeLast(16).ToArray();
        return new(new(request.Sequence, request.BodySha256, recent, false), new(request.Sequence, Next(request.Sequence, request.BodySha256), behind ? "cloudBehind" : "ok"), behind);
    }
    /// <summary>
    /// The HMAC input is the label, the 16 epoch bytes in big-endian order, the 8-byte big-endian
    /// sequence, and the 32 hash bytes decoded from hex.
    /// </summary>
    public static string TokenFor(ReadOnlySpan<byte> key, Guid epoch, long sequence, string bodySha256)
    {
        var label = "tv-forkguard-v1"u8.ToArray();
        var data = new byte[label.Length + 16 + 8 + 32];
        label.CopyTo(data, 0);
        epoch.TryWriteBytes(data.AsSpan(label.Length, 16), true, out _);
        BinaryPrimitives.WriteInt64BigEndian(data.AsSpan(label.Length + 16, 8), sequence);
        Convert.FromHexString(bodySha256).CopyTo(data, label.Length + 24);
        return Convert.ToBase64String(HMACSHA256.HashData(key, data));
    }
}
public sealed record ForkDeviceState(Guid Epoch, long LastAckedSequence, string? LastAckedBodySha256, string ChainToken, ForkRequest? Pending, bool ForkSuspected);
public sealed class ForkGuardDevice(IForkDeviceStore store) : IDisposable
{
    /// <summary>
    /// The store's exclusive lock is taken at construction and held until Dispose. The counter is
    /// per instance.
    /// </summary>
    private readonly IForkDeviceStore store = store; private readonly IDisposable lifetimeLock = store.AcquireLifetimeExclusiveLock(); private long counter;
    private readonly object gate = new(); private readonly string instanceNonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
    public ForkRequest Prepare(Func<string, long, byte[]> canonicalBody)
    {
        lock (gate)
        {
            // A stored pending request is returned again, so retries resend the same sequence and
            // body and hit the cloud's replay path.
            var state = store.Read(); if (state.ForkSuspected) throw new UpdateRefused("forkSuspected")
            ; if (state.Pending is ForkRequest pending) return Copy(pending);
            if (state.LastAckedSequence >= ForkGuardCloud.MaxSequence) throw new UpdateRefused("recoveryFailed");
            // The body must embed this instance's nonce and a fresh counter, which is checked below,
            // so a body from another process or an earlier call is refused.
            var body = canonicalBody(instanceNonce, checked(++counter));
            if (body.Length is < 1 or > 65536) throw new UpdateRefused("trustRefused");
            using var document = StrictJson.Parse(body, 65536); if (StrictJson.String(document.RootElement, "instanceNonce") != instanceNonce ||
                (!document.RootElement.GetProperty("counter").TryGetInt64(out long seen) || seen != counter)) throw new UpdateRefused("trustRefused");
            var req = new ForkRequest(state.Epoch, state.LastAckedSequence + 1, state.ChainToken, Convert.ToHexStringLower(SHA256.HashData(body)), body.ToArray());
            // The request is persisted before it is returned, so a restart resends it rather than
            // building a new one.
            store.CommitSealed(state with { Pending = req });
            return Copy(req);
        }
    }
    public void Acknowledge(ForkAck ack)
    {
        lock (gate)
        {
            // The ack must match the pending sequence. A forkSuspected ack only persists the flag
            // and keeps the pending request.
            var s = store.Read(); if (s.Pending is not { } p || ack.Sequence != p.Sequence) throw new UpdateRefused("trustRefused")
            ; if (ack.State == "forkSuspected") { store.CommitSealed(s with { ForkSuspected = true }); return; }
            if (ack.State is not ("ok" or "cloudBehind") || ack.NextChainToken is null || SignedDocuments.Base64(ack.NextChainToken, 32).Length != 32) throw new UpdateRefused("trustRefused");
            // This advances the acknowledged sequence, stores the new chain token and clears
            // pending, which lets Prepare build the next request.
            store.CommitSealed(s with { LastAckedSequence = p.Sequence, LastAckedBodySha256 = p.BodySha256, ChainToken = ack.NextChainToken, Pending = null });
        }
    }
    /// <summary>
    /// A fresh body array keeps callers from changing the stored request.
    /// </summary>
    private static ForkRequest Copy(ForkRequest r) => r with { Body = r.Body.ToArray() };
    /// <summary>
    /// The delays are 5, 10, 20 and 40 seconds for failures 0–3. From 4 on, 80 is capped to 60, and
    /// negative counts act as 0.
    /// </summary>
    public static TimeSpan RetryDelay(int failures) => TimeSpan.FromSeconds(Math.Min(60, 5 * Math.Pow(2, Math.Clamp(failures, 0, 4))));
    public void Dispose() => lifetimeLock.Dispose();
}
