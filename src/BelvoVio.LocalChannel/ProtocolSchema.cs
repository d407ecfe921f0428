/*
 * Defines the handshake messages: a request with schema version, attempt, role and client nonce,
 * and a reply with the same fields plus a server nonce and session id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoVio.LocalChannel;

public enum HandshakeReplyFailure
{
    InvalidHandshake,
    HandshakeFailure,
}

public sealed record HandshakeRequest(
    int SchemaVersion,
    Guid? InstallationId,
    Guid AttemptId,
    string Role,
    string ClientNonce);

/// <summary>
/// Unlike the request, InstallationId is not nullable here, so every reply carries an installation
/// id.
/// </summary>
public sealed record HandshakeReply(
    int SchemaVersion,
    Guid InstallationId,
    Guid AttemptId,
    string Role,
    string ClientNonce,
    string ServerNonce,
    Guid SessionId);
