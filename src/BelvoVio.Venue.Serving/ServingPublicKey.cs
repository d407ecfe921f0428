/*
 * Immutable key record: a kid identifier plus X and Y component strings.
 */
namespace BelvoVio.Venue.Serving;

public sealed record ServingPublicKey(
    string Kid,
    string X,
    string Y);
