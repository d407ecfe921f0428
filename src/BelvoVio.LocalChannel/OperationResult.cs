using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelvoVio.LocalChannel;

public sealed record SetupStepStatus(string Step, string State, string Reason);

public sealed record SetupChannelStatus(Guid AttemptId, string Phase, bool AuthorizationPending,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<SetupStepStatus>? Steps = null);

public sealed record UpdaterChannelStatus(string? AppVersion, string? AppOfferedVersion,
    string? EngineVersion, string? UpdaterVersion, string? EngineOfferedVersion, string State,
    string? Reason, uint? ConflictOwnerPid, string? ObservedUtc);

public sealed record OperationResult(string Outcome, ChannelStatus Status)
{
    public SetupChannelStatus? Setup { get; init; }
    public UpdaterChannelStatus? Update { get; init; }
    public UpdateAuthorityStatus? Authority { get; init; }
    public bool ReasonRequested { get; init; }

    internal JsonElement SerializeStatus(string operation)
        => SerializeStatus(operation, ChannelRole.Venue);

    internal JsonElement SerializeStatus(string operation, ChannelRole role) => operation switch
    {
        "setupStatus" when Setup is not null && Update is null => JsonSerializer.SerializeToElement(Setup, ChannelJson.Default.SetupChannelStatus),
        "updateStatus" or "checkNow" when Update is not null && Setup is null => JsonSerializer.SerializeToElement(Update, ChannelJson.Default.UpdaterChannelStatus),
        "setupStatus" or "updateStatus" or "checkNow" => throw new ChannelRefusedException("refused"),
        "readUpdateAuthority" when Authority is not null && Setup is null && Update is null => JsonSerializer.SerializeToElement(Authority, ChannelJson.Default.UpdateAuthorityStatus),
        _ when Setup is null && Update is null && Status.DisplayCapped && Status.RoleShaped(role) && !ReasonRequested
            => JsonSerializer.SerializeToElement(Status, ChannelJson.Default.ChannelStatus),
        _ when Setup is null && Update is null && Status.DisplayCapped && Status.RoleShaped(role)
            => WithReason(JsonSerializer.SerializeToElement(Status, ChannelJson.Default.ChannelStatus), ChannelStatus.ClosedReason(Status.Reason, role)),
        _ => throw new ChannelRefusedException("refused"),
    };

    // Splices the reason word into an already serialized element and returns a detached copy.
    private static JsonElement WithReason(JsonElement status, string reason)
    {
        JsonObject detached = JsonObject.Create(status)
            ?? throw new ChannelRefusedException("refused");
        detached["reason"] = reason;
        using var through = new MemoryStream();
        using (var writer = new Utf8JsonWriter(through))
        {
            detached.WriteTo(writer);
        }
        // The result is parsed back and cloned so that it stays valid after the document is
        // disposed.
        using var read = JsonDocument.Parse(through.ToArray());
        return read.RootElement.Clone();
    }
}

public static partial class ClosedToken
{
    public const int MaxLength = 120;
    public const string Invalid = "invalidToken";

    // Protocol tokens are ASCII letters, digits and the joining signs - _ . : only.
    public static bool Valid(string? token)
    {
        if (token is null || token.Length is < 1 or > MaxLength)
        {
            return false;
        }
        foreach (var letter in token)
        {
            if (letter is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                or '-' or '_' or '.' or ':'))
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// An invalid token, including null or an empty string, becomes Invalid rather than throwing.
    /// </summary>
    public static string Of(string? token) => Valid(token) ? token! : Invalid;
    public static string Of(Exception failure) => failure is ChannelRefusedException refused
        ? refused.Reason
        : Of(failure.GetType().Name);

    // A named platform failure answers in the channel's own vocabulary: its class and the numeric
    // part of its code, never the text the runtime wrote. The message is consulted for one thing:
    // whether it is itself a platform code token.
    public static string Native(Exception failure) => failure switch
    {
        InvalidOperationException when NtMessage().IsMatch(failure.Message) => failure.Message,
        IOException or UnauthorizedAccessException
            => Of(failure.GetType().Name) + ":" + (failure.HResult & 0xFFFF).ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => Of(failure),
    };

    [System.Text.RegularExpressions.GeneratedRegex(@"\Ant-[a-z-]{1,24}(:[0-9a-f]{1,8})?\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex NtMessage();
}

// A seam for the trace sites: NoClosedTrace answers every record call with nothing at all.
public interface IClosedTrace
{
    void Record(string token, Guid? attempt = null);
    // DeferredClosedTrace replays held records through this with the instant they were taken.
    void RecordAt(DateTime utc, string token, Guid? attempt = null) => Record(token, attempt);
    void Flush() { }
}

public sealed class NoClosedTrace : IClosedTrace
{
    public static NoClosedTrace Instance { get; } = new();
    public void Record(string token, Guid? attempt = null) { }
}

// Holds records until the trace is opened, then replays them; once dropped, records are discarded.
public sealed class DeferredClosedTrace : IClosedTrace
{
    private const int Unknown = 0;
    private const int Opened = 1;
    private const int Dropping = 2;

    private IClosedTrace inner;
    private int maxHeld;
    private readonly object gate = new();
    private readonly Func<DateTime> now;
    private readonly List<Held> held = new();
    private int state;
    // The last held record of each class: a repeat of its token is counted on it instead of being
    // held again, and the replay writes it as many times as it was recorded.
    private readonly Dictionary<string, Held> lastByClass = new(StringComparer.Ordinal);

    public DeferredClosedTrace(IClosedTrace inner, int maxHeld, Func<DateTime>? utcNow = null)
    {
        this.inner = inner;
        this.maxHeld = maxHeld;
        this.now = utcNow ?? (() => DateTime.UtcNow);
    }

    public void Record(string token, Guid? attempt = null)
    {
        lock (gate)
        {
            if (state == Unknown)
            {
                var safe = ClosedToken.Of(token);
                var cls = ClosedTokenLog.Class(safe);
                // Only an exact repeat of the class's most recent held token is folded. A
                // different token of the same class replaces the class entry, so alternating
                // tokens A, B, A hold three records.
                if (lastByClass.TryGetValue(cls, out var prior) && prior.Token == safe)
                {
                    prior.Repeats++;
                    return;
                }
                // Once the cap is reached, new tokens are ignored, but repeats of tokens already
                // held are still counted above. A maxHeld of zero or less holds nothing.
                if (held.Count >= maxHeld)
                {
                    return;
                }
                var fresh = new Held(now(), safe, attempt);
                held.Add(fresh);
                lastByClass[cls] = fresh;
                return;
            }
            if (state == Dropping)
            {
                return;
            }
        }
        // Reached only after Open. The call runs outside the gate so a slow inner trace doesn't
        // block other callers, and an inner failure never reaches the caller.
        try
        {
            // Live records are narrowed to the token vocabulary, as held records are.
            inner.Record(ClosedToken.Of(token), attempt);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
        }
    }

    // Opening and dropping are made excluding a record in flight: taking the gate waits for a
    // concurrent Record's append to finish, so no record can land between the move of the held
    // lines and the opening of the voice, and no record can slip into a channel already cut.
    public void Open()
    {
        Held[] replay;
        lock (gate)
        {
            // A second Open, or an Open after Drop, does nothing, so held records are replayed at
            // most once.
            if (state != Unknown)
            {
                return;
            }
            // The state is set before the replay runs outside the gate. Records that arrive during
            // the replay go straight to the inner trace, so they can appear before older held
            // records.
            state = Opened;
            replay = held.ToArray();
            held.Clear();
            lastByClass.Clear();
        }
        foreach (var recorded in replay)
        {
            // Writes a record once plus once per counted repeat, so a record with Repeats of 2 is
            // replayed three times at its original instant.
            for (var repeat = 0; repeat <= recorded.Repeats; repeat++)
            {
                try
                {
                    inner.RecordAt(recorded.At, recorded.Token, recorded.Attempt);
                }
                catch (Exception failure) when (failure is not OutOfMemoryException)
                {
                }
            }
        }
    }
    public void Drop()
    {
        lock (gate)
        {
            // Drop after Open leaves the trace open. The held lists are already empty then, so the
            // clears have no effect.
            if (state == Unknown)
            {
                state = Dropping;
            }
            held.Clear();
            lastByClass.Clear();
        }
    }
    public void Flush()
    {
        lock (gate)
        {
            // Before Open the inner trace has received nothing, so a flush is skipped. After Drop
            // it is always skipped.
            if (state != Opened)
            {
                return;
            }
        }
        try
        {
            inner.Flush();
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
        }
    }

    private sealed class Held
    {
        public Held(DateTime at, string token, Guid? attempt)
        {
            At = at;
            Token = token;
            Attempt = attempt;
        }
        public DateTime At { get; }
        public string Token { get; }
        public Guid? Attempt { get; }
        public int Repeats;
    }
}
