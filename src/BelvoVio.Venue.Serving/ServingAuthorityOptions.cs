/*
 * Immutable settings: deployment name, server binding, not-before leeway seconds and a
 * remembered-key limit.
 */
using System.Text.Json.Serialization;

namespace BelvoVio.Venue.Serving;

public sealed record ServingAuthorityOptions(
    string Deployment,
    ServingServerBinding Server,
    int NotBeforeLeewaySeconds,
    int MaximumRememberedKeys);
