/*
 * Records for the updater's fork seam: a sequenced request carrying a chain token and body hash,
 * its acknowledgement with the next token, and cloud state keeping recent hashes and a
 * fork-suspected flag.
 */
namespace BelvoVio.Updater;

/// <summary>Updater fork-seam request.</summary>
public sealed record ForkRequest(
    Guid Epoch, long Sequence,
    string? ChainToken, string BodySha256, byte[] Body);

public sealed record ForkAck(
    long Sequence, string NextChainToken, string State);

/// <summary>One recently acknowledged audit body hash, indexed by sequence.</summary>
public sealed record ForkEntry(long Sequence, string BodySha256);

public sealed record ForkCloudState(
    long LastSequence, string LastBodySha256,
    ForkEntry[] Recent, bool ForkSuspected);

public sealed record ForkResult(
    ForkCloudState State, ForkAck Ack, bool AuditCloudBehind);
