namespace BelvoVio.Venue.Runtime;

/// <summary>What a discovery registration tells the cloud besides the address: the features the venue
/// serves and whether it needs an upgrade.</summary>
internal sealed record VenueRegistrationSignals(bool Stills, bool UpgradeRequired, bool Browser);
