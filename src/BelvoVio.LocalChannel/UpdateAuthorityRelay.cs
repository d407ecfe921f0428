using System.Text.Json;

namespace BelvoVio.LocalChannel;

/// <summary>One signed device command as the role relays it: the cloud's signed bytes in base64 and
/// how long the role has held it, in milliseconds.</summary>
public sealed record RelayedUpdateCommand(string Signed, ulong AgeMilliseconds);

/// <summary>readUpdateAuthority's status: the commands the role holds, oldest first.</summary>
public sealed record UpdateAuthorityStatus(IReadOnlyList<RelayedUpdateCommand> Commands);

/// <summary>
/// The signed device commands the cloud holds for this installation, kept by the role with the time
/// each was first received until its notAfterUtc passes. The role does not verify them (the updater
/// does); it reads only their expiry.
/// </summary>
public sealed class UpdateAuthorityRelay(TimeProvider clock)
{
    private sealed record Held(byte[] Signed, long ReceivedAt, long ExpiresAt);

    private IReadOnlyList<Held> held = [];

    /// <summary>Takes the commands of one fetch, at the cloud's time of that answer: a command already
    /// held keeps its receipt time, one the cloud no longer answers is let go, an expired one dropped.</summary>
    public int Receive(IEnumerable<byte[]> signed, DateTimeOffset cloudNow)
    {
        var now = clock.GetTimestamp();
        var previous = held;
        var next = new List<Held>();
        foreach (var command in signed)
        {
            if (NotAfter(command) is not { } notAfter || notAfter <= cloudNow) continue;
            var kept = previous.FirstOrDefault(h => h.Signed.AsSpan().SequenceEqual(command));
            next.Add(kept ?? new Held(command, now, now + (long)((notAfter - cloudNow).TotalSeconds * clock.TimestampFrequency)));
        }
        held = [.. next.OrderBy(h => h.ReceivedAt)];
        return held.Count;
    }

    /// <summary>The unexpired commands, oldest first, as many as <paramref name="fits"/> admits.</summary>
    public IReadOnlyList<RelayedUpdateCommand> Relay(Func<IReadOnlyList<RelayedUpdateCommand>, bool> fits)
    {
        var now = clock.GetTimestamp();
        var relayed = new List<RelayedUpdateCommand>();
        foreach (var command in held.Where(h => h.ExpiresAt > now))
        {
            relayed.Add(new RelayedUpdateCommand(Convert.ToBase64String(command.Signed),
                (ulong)clock.GetElapsedTime(command.ReceivedAt, now).TotalMilliseconds));
            if (!fits(relayed))
            {
                relayed.RemoveAt(relayed.Count - 1);
                break;
            }
        }
        return relayed;
    }

    // The envelope's payload is base64 of the command's JSON; its notAfterUtc, or null when unreadable.
    private static DateTimeOffset? NotAfter(byte[] signed)
    {
        try
        {
            using var envelope = JsonDocument.Parse(signed);
            using var payload = JsonDocument.Parse(Convert.FromBase64String(envelope.RootElement.GetProperty("payload").GetString()!));
            return payload.RootElement.GetProperty("notAfterUtc").GetDateTimeOffset();
        }
        catch (Exception failure) when (failure is JsonException or FormatException or InvalidOperationException
            or KeyNotFoundException or ArgumentNullException) { return null; }
    }
}
