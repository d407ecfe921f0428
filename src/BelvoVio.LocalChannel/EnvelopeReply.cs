/*
 * Defines a reply envelope whose Status stays undecoded JSON, plus two small status records.
 */
using System.Text.Json;

namespace BelvoVio.LocalChannel;

internal sealed record EnvelopeReply(
    int SchemaVersion,
    Guid SessionId,
    Guid RequestId,
    string Outcome,
    JsonElement Status);

internal sealed record BindingStatus(string BindingNonce);
internal sealed record EmptyStatus;
