using System.Text.Json;

namespace BelvoVio.Venue.Runtime;

/// <summary>
/// One bucket's progress in a lot report: every counted item, and the held, pending and failing ones
/// among them. The property names are the lots body's wire names (camelCase).
/// </summary>
internal sealed record VenueProgress(int Total, int Held, int Pending, int Failing);

internal static class VenueSaleTelemetry
{
    /// <summary>How long a horse the cloud refused as unassigned is left out before it is tried again.</summary>
    internal static readonly TimeSpan UnassignedReprobe = TimeSpan.FromMinutes(30);

    /// <summary>How long a sale whose report met a conflict (409) is held.</summary>
    internal static readonly TimeSpan ConflictBackoff = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One progress object: exactly the four counts, none negative, and every item held, pending or
    /// failing.
    /// </summary>
    internal static void Progress(JsonElement value, Func<Exception> refuse)
    {
        VenueWire.Fields(value, refuse, "total", "held", "pending", "failing");
        int Count(string name) => value.GetProperty(name) is { ValueKind: JsonValueKind.Number } n
            && n.TryGetInt32(out var count) && count >= 0 ? count : throw refuse();
        if ((long)Count("held") + Count("pending") + Count("failing") != Count("total")) throw refuse();
    }
}
