/*
 * Carries one sale's wanted state, with an optional sync start, purge time and schedule error.
 */
using System;

namespace BelvoVio.Venue.Runtime;

internal sealed record VenueDesiredSale(
    int SaleId,
    Guid AssignmentRevision,
    string State,
    DateTimeOffset? SyncStartUtc,
    DateTimeOffset? PurgeAfterUtc,
    string? ScheduleError);
