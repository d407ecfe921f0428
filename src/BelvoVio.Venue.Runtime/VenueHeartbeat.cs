/*
 * Builds, checks and sends a venue telemetry heartbeat. VenueHeartbeatSender takes a snapshot and
 * reserves a sequence number through VenueHeartbeatSequence, which writes the number to disk
 * before returning it. VenueHeartbeatWire.Build then serializes the body and re-parses it against
 * the wire rules, and the sender POSTs it, accepting only status 200. On a 400 refusal the sender
 * drops the browser, sync-v4 and sync-v3 features in that order and retries with a fresh number.
 * VenueErrorWindow separately keeps recent serving error codes over a sliding 15-minute window.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BelvoVio.Server.Installation;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Storage;

namespace BelvoVio.Venue.Runtime;

/// <summary>
/// The 0.7 at-least-once heartbeat. The sequence file is secret-free, has
/// relationship guards, and is committed before the POST so a crash cannot reuse
/// a number for different content. The response is success-only for Core.
/// </summary>
internal static class VenueHeartbeatWire
{
  /// <summary>
  /// Three numeric parts of up to five digits, optionally followed by a -dev, -beta or -rc counter;
  /// \A and \z anchor the whole string, so "1.2.3-rc.4" matches but "1.2.3+abc" or a trailing
  /// newline does not.
  /// </summary>
  internal static readonly Regex Semver = new(
    @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}(?:-(?:dev|beta|rc)\.[0-9]{1,8})?\z",
    RegexOptions.CultureInvariant);
  /// <summary>
  /// Same three-part shape as Semver but with no pre-release suffix allowed.
  /// </summary>
  private static readonly Regex Engine = new(
    @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z", RegexOptions.CultureInvariant);
  /// <summary>
  /// A lowercase letter followed by up to 31 letters or digits, so at most 32 characters; used for
  /// self-test ids and detail codes.
  /// </summary>
  internal static readonly Regex Token = new(
    @"\A[a-z][A-Za-z0-9]{0,31}\z", RegexOptions.CultureInvariant);
  internal static readonly string[] Results = ["pass", "warn", "fail", "unknown", "na"];
  internal static readonly string[] Categories = ["private", "public", "domain", "unknown"];
  /// <summary>
  /// Copy of VenueFeatures.All; Validate uses it as the allow-list, and its length caps the size of
  /// the features array.
  /// </summary>
  internal static readonly string[] Features = [.. VenueFeatures.All];
  internal const string Path = "/api/venue-telemetry/heartbeat";
  internal const int MaximumBodyBytes = 4 * 1024;

  /// <summary>
  /// Keeps only the text before the first '+', so "1.2.3+abc" becomes "1.2.3".
  /// </summary>
  internal static string HostVersion =>
    typeof(VenueHeartbeatWire).Assembly.GetCustomAttribute<
      System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
    ?.Split('+', StringSplitOptions.None)[0];

  /// <summary>
  /// The browser feature is advertised only when both the snapshot and the caller allow it. The
  /// details flag gates selfTest, networkCategory and engineVersion. A snapshot that breaks the
  /// wire rules throws VenueRuntimeRefusal here rather than reaching the network.
  /// </summary>
  internal static byte[] Build(long sequence, VenueHeartbeatSnapshot s, bool details,
    bool syncV3 = true, bool syncV4 = false, bool browser = true)
  {
    JsonArray features = new();
    foreach (string f in VenueFeatures.Heartbeat(s.Stills, s.Browser && browser, syncV3, syncV4))
      features.Add(f);
    var root = new JsonObject
    {
      ["sequence"] = sequence,
      ["version"] = s.Version,
      ["health"] = s.Health,
      ["capacityBytes"] = s.CapacityBytes,
      ["usedBytes"] = s.UsedBytes,
      ["freeBytes"] = s.FreeBytes,
      ["errorCode"] = s.ErrorCode,
      ["errorCount"] = s.ErrorCount,
      ["features"] = features,
      ["upgradeRequired"] = s.UpgradeRequired,
    };
    if (details)
    {
      // An empty self-test list is left out entirely, because Validate requires between 1 and 16
      // rows when the field is present.
      if (s.SelfTest is { Count: > 0 })
      {
        JsonArray rows = new();
        foreach (var row in s.SelfTest)
        {
          var o = new JsonObject { ["id"] = row.Id, ["result"] = row.Result };
          // Absent optional values are omitted rather than written as null, since Validate refuses
          // any null value.
          if (row.DetailCode is not null)
            o["detailCode"] = row.DetailCode;
          if (row.Value is { } value)
            o["value"] = value;
          rows.Add(o);
        }
        root["selfTest"] = rows;
      }

      if (s.NetworkCategory is not null)
        root["networkCategory"] = s.NetworkCategory;
      if (s.EngineVersion is not null)
        root["engineVersion"] = s.EngineVersion;
    }
    var bytes = JsonSerializer.SerializeToUtf8Bytes(root);
    Validate(bytes, sequence);
    return bytes;
  }

  /// <summary>
  /// The cheap size and sequence checks run before parsing. A non-numeric field makes GetInt64
  /// throw InvalidOperationException rather than VenueRuntimeRefusal.
  /// </summary>
  internal static void Validate(byte[] bytes, long sequence)
  {
    if (bytes.Length > MaximumBodyBytes || sequence <= 0)
      throw new VenueRuntimeRefusal();
    // A depth of 4 is enough for the deepest legal shape: root object, then the selfTest array,
    // then a row object.
    using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
    var root = document.RootElement;
    VenueWire.NoDuplicates(root);
    string[] names = [.. root.EnumerateObject().Select(p => p.Name)];
    string[] required = ["sequence", "version", "health", "capacityBytes", "usedBytes",
      "freeBytes", "errorCode", "errorCount", "features", "upgradeRequired"];
    string[] optional = ["selfTest", "networkCategory", "engineVersion"];
    // The body must carry every required name, no unknown names, and no null values.
    if (required.Any(r => !names.Contains(r))
      || names.Any(n => !required.Contains(n) && !optional.Contains(n))
      || root.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.Null))
      throw new VenueRuntimeRefusal();

    long Int(string name, long min, long max) => Int64(root.GetProperty(name), min, max);
    // The serialized sequence must equal the number the caller reserved.
    if (Int("sequence", 1, long.MaxValue) != sequence
      || !Semver.IsMatch(root.GetProperty("version").GetString() ?? ""))
      throw new VenueRuntimeRefusal();
    Int("health", 1, 4);
    long capacity = Int("capacityBytes", 0, 1_152_921_504_606_846_976L);
    // used plus free may not exceed capacity; for example, capacity 100, used 60 and free 50 gives
    // 110 and is refused.
    if (Int("usedBytes", 0, 1_152_921_504_606_846_976L)
      + Int("freeBytes", 0, 1_152_921_504_606_846_976L) > capacity)
      throw new VenueRuntimeRefusal();
    // errorCode and errorCount must be zero together or non-zero together: (0, 0) and (2, 7) pass,
    // while (2, 0) or (0, 3) is refused.
    if ((Int("errorCode", 0, 5) == 0) != (Int("errorCount", 0, 1_000_000) == 0))
      throw new VenueRuntimeRefusal();
    var features = root.GetProperty("features");
    // features must be an array of distinct allow-listed strings compared ordinally, and
    // upgradeRequired must be a JSON boolean.
    if (features.ValueKind != JsonValueKind.Array || features.GetArrayLength() > Features.Length
      || features.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.String
      || !Features.Contains(v.GetString()))
      || features.EnumerateArray().Select(v => v.GetString()).Distinct(StringComparer.Ordinal)
        .Count() != features.GetArrayLength()
      || root.GetProperty("upgradeRequired").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
      throw new VenueRuntimeRefusal();

    if (root.TryGetProperty("selfTest", out var rows))
    {
      if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() is < 1 or > 16)
        throw new VenueRuntimeRefusal();
      // Row ids must be unique within one body, compared ordinally.
      var ids = new HashSet<string>(StringComparer.Ordinal);
      foreach (var row in rows.EnumerateArray())
      {
        if (row.ValueKind != JsonValueKind.Object)
          throw new VenueRuntimeRefusal();
        string[] fields = [.. row.EnumerateObject().Select(p => p.Name)];
        // A row may hold only id, result, detailCode and value, must include id and result, and
        // may hold no nulls.
        if (fields.Any(f => f is not ("id" or "result" or "detailCode" or "value"))
          || !fields.Contains("id") || !fields.Contains("result")
          || row.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.Null))
          throw new VenueRuntimeRefusal();
        string id = row.GetProperty("id").GetString() ?? "";
        string result = row.GetProperty("result").GetString() ?? "";
        if (!Token.IsMatch(id) || !ids.Add(id) || !Results.Contains(result))
          throw new VenueRuntimeRefusal();
        if (row.TryGetProperty("detailCode", out var code)
          && !Token.IsMatch(code.GetString() ?? ""))
          throw new VenueRuntimeRefusal();
        if (row.TryGetProperty("value", out var value))
          Int64(value, 0, 1_000_000_000_000_000L);
      }
    }
    if (root.TryGetProperty("networkCategory", out var category)
      && !Categories.Contains(category.GetString()))
      throw new VenueRuntimeRefusal();
    if (root.TryGetProperty("engineVersion", out var engine))
    {
      if (!Engine.IsMatch(engine.GetString() ?? ""))
        throw new VenueRuntimeRefusal();
    }
  }

  /// <summary>
  /// Both bounds are inclusive; a value outside them throws VenueRuntimeRefusal.
  /// </summary>
  internal static long Int64(JsonElement element, long min, long max)
  {
    long value = element.GetInt64();
    if (value < min || value > max)
      throw new VenueRuntimeRefusal();
    return value;
  }
}

/// <summary>Durable, monotonic heartbeat sequence presenting relationship
/// guards. This file contains no credential, setup artifact, or capture data.</summary>
internal sealed class VenueHeartbeatSequence(
  string directory, Guid venueId, Guid serverId, Guid credentialRevision,
  Action<string> check, StoreFiles? files = null,
  string name = "heartbeat.json")
{
  /// <summary>
  /// Unknown members in the stored file raise JsonException, which Read treats as no stored state.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new()
  {
    UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
  };
  private readonly StoreFiles disk = files ?? new StoreFiles();
  /// <summary>
  /// -1 means the file has not been read yet; it is loaded lazily once, and afterwards the
  /// in-memory value is used.
  /// </summary>
  private long last = -1;
  private string File => Path.Combine(directory, name);

  /// <summary>
  /// Returns 0 when the file is missing, shorter than 2 or longer than 4096 bytes, or malformed. It
  /// also returns 0 when the format is not version 1, the stored number is not positive, or the
  /// venue, server or credential revision differs from this instance's.
  /// </summary>
  private long Read()
  {
    check(File);
    if (!System.IO.File.Exists(File))
      return 0;
    try
    {
      using var stream = disk.Open(File, FileMode.Open, FileAccess.Read, FileShare.Read,
        4096, FileOptions.None);
      if (stream.Length is < 2 or > 4096)
        return 0;
      byte[] bytes = new byte[stream.Length];
      stream.ReadExactly(bytes);
      var state = JsonSerializer.Deserialize<State>(bytes, Json);
      return state is { V: 1, VenueId: var v, ServerId: var s,
        CredentialRevision: var c, Last: > 0 } && v == venueId && s == serverId
        && c == credentialRevision ? state.Last : 0;
    }
    catch (JsonException)
    {
      return 0;
    }
  }

  /// <summary>Returns the durably reserved number before transport.</summary>
  internal long Next(long? trustedUnixMilliseconds)
  {
    if (last < 0)
      last = Read();
    // The result is the later of last + 1 and the trusted clock: last 41 with no clock gives 42,
    // while last 41 with clock 1000 gives 1000. checked makes long.MaxValue overflow throw instead
    // of wrapping.
    long next = Math.Max(checked(last + 1), trustedUnixMilliseconds ?? 0);
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new State(
      1, venueId, serverId, credentialRevision, next), Json);
    // The new state is written to a side file and flushed before it replaces the real file, and
    // then the directory is flushed. This persists the number before it is returned for transport.
    string temporary = File + ".new";
    check(File);
    check(temporary);
    using (var stream = disk.Open(temporary, FileMode.Create, FileAccess.Write, FileShare.None,
      4096, FileOptions.None))
    {
      stream.Write(bytes);
      stream.Flush(flushToDisk: true);
    }
    check(temporary);
    StoreDurability.Replace(disk, temporary, File);
    StoreDurability.TryFlushDirectory(directory);
    // last is updated only after the replace, so a failed write leaves the previous value and the
    // next call recomputes the same number.
    last = next;
    return next;
  }

  private sealed record State(int V, Guid VenueId, Guid ServerId,
    Guid CredentialRevision, long Last);
}

/// <summary>Counts same-launch serving errors and clears after 15 minutes.</summary>
internal sealed class VenueErrorWindow(System.TimeProvider time)
{
  internal static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
  private readonly object gate = new();
  private readonly Queue<(long At, int Code)> events = new();

  /// <summary>
  /// Only codes 2 and 3 are recorded; past 10,000 entries the oldest are dropped.
  /// </summary>
  internal void Observe(int code)
  {
    if (code is not (2 or 3)) return;
    lock (gate)
    {
      events.Enqueue((time.GetTimestamp(), code));
      while (events.Count > 10_000)
        events.Dequeue();
    }
  }

  /// <summary>
  /// Low disk overrides everything with (1, 1). Otherwise entries older than the window are pruned,
  /// and the result is the most recent code with the count of that code alone, so events 2, 2, 3
  /// give (3, 1). The count is capped to stay within Validate's errorCount range.
  /// </summary>
  internal (int Code, int Count) Current(bool lowDisk)
  {
    if (lowDisk) return (1, 1);
    lock (gate)
    {
      while (events.TryPeek(out var first) && time.GetElapsedTime(first.At) > Window)
        events.Dequeue();
      if (events.Count == 0) return (0, 0);
      int code = events.Last().Code;
      int count = Math.Min(1_000_000,
        events.Count(e => e.Code == code));
      return (code, count);
    }
  }
}

/// <summary>One foreground heartbeat; committed sequence plus Core success.</summary>
internal sealed class VenueHeartbeatSender(
  VenueDeviceApi api, VenueHeartbeatSequence sequence, VenueCloudClock clock,
  Func<System.Threading.CancellationToken, System.Threading.Tasks.ValueTask<VenueHeartbeatSnapshot?>>
    source, System.TimeProvider? time = null)
{
  internal static readonly TimeSpan DetailsHold = TimeSpan.FromHours(1);
  private static readonly HashSet<int> Ok = [200];
  private readonly System.TimeProvider clockTime = time ?? System.TimeProvider.System;
  /// <summary>
  /// Timestamps come from TimeProvider.GetTimestamp; null means no refusal is being held.
  /// </summary>
  private long? detailsRefusedAt;
  private long? syncV3RefusedAt, syncV4RefusedAt, browserRefusedAt;
  /// <summary>
  /// The sync profile at the moment browser was refused; a later, higher profile offers browser
  /// again despite the hold.
  /// </summary>
  private int browserHoldProfile;
  private bool Held(long? timestamp) => timestamp is { } value
    && clockTime.GetElapsedTime(value) < DetailsHold;
  internal bool DetailsWithheld => Held(detailsRefusedAt);
  internal bool SyncV3Withheld => Held(syncV3RefusedAt);

  internal async System.Threading.Tasks.Task<bool> SendAsync(
    System.Threading.CancellationToken cancellation)
  {
    var snapshot = await source(cancellation);
    if (snapshot is null)
      return false;
    // Profiles below 1 or at 3 or above always send sync-v3. Profile 1 or 2 omits it while a
    // refusal is held, for example one made 30 minutes ago.
    bool syncV3 = snapshot.SyncProfile is < 1 or >= 3 || !SyncV3Withheld;
    bool syncV4 = snapshot.SyncProfile is < 1 or >= 4 || !Held(syncV4RefusedAt);
    bool browser = snapshot.Browser && (snapshot.SyncProfile < 1
      || snapshot.SyncProfile > browserHoldProfile || !Held(browserRefusedAt));
    // The starting choices are kept so that, on success, holds start only for features dropped
    // during this call.
    bool initialV3 = syncV3, initialV4 = syncV4, initialBrowser = browser;
    bool details = !DetailsWithheld;
    // Each retry drops one more feature, so four attempts cover the original request plus one
    // retry per droppable feature.
    for (int attempt = 0; attempt < 4; attempt++)
    {
      cancellation.ThrowIfCancellationRequested();
      // Every attempt reserves a new number, because the body differs after a feature is dropped
      // and a number must not be reused for different content.
      long number = sequence.Next(clock.ReadCurrent()?.LatestUnixMilliseconds);
      byte[] request = VenueHeartbeatWire.Build(number, snapshot, details, syncV3, syncV4, browser);
      try
      {
        var response = await api.ExchangeAsync(HttpMethod.Post,
          VenueHeartbeatWire.Path, request, Ok, cancellation);
        using var document = JsonDocument.Parse(response.Body, new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement;
        VenueWire.NoDuplicates(root);
        VenueWire.Fields(root, null, "sequence", "receivedUtc", "duplicate");
        // The reply must echo the sent sequence, give receivedUtc with a zero offset and a boolean
        // duplicate; a mismatch returns false without retrying.
        bool ok = root.GetProperty("sequence").GetInt64() == number
          && root.GetProperty("receivedUtc").GetDateTimeOffset().Offset == TimeSpan.Zero
          && root.GetProperty("duplicate").ValueKind is JsonValueKind.True or JsonValueKind.False;
        cancellation.ThrowIfCancellationRequested();
        // Holds are recorded only on an accepted response and only for snapshots with sync profile
        // 1 or higher.
        if (ok && snapshot.SyncProfile >= 1)
        {
          long rejection = clockTime.GetTimestamp();
          if (initialBrowser && !browser)
          {
            browserRefusedAt = rejection;
            browserHoldProfile = snapshot.SyncProfile;
          }
          if (initialV4 && !syncV4)
            syncV4RefusedAt = rejection;
          if (initialV3 && !syncV3)
            syncV3RefusedAt = rejection;
        }
        return ok;
      }
      catch (VenueApiStatus problem) when (problem.Status == 400)
      {
        bool invalid = VenueDeviceApi.FeaturesInvalid(problem.Problem);
        bool refused = invalid || VenueDeviceApi.TelemetryRefused(problem.Problem);
        if (refused && browser)
        {
          browser = false;
          continue;
        }
        if (refused && syncV4 && snapshot.SyncProfile < 4)
        {
          syncV4 = false;
          continue;
        }
        if (refused && syncV3 && snapshot.SyncProfile < 3)
        {
          syncV3 = false;
          continue;
        }
        // A telemetry refusal that dropping features cannot settle withholds details for an hour
        // and ends the call, so the next send goes without details.
        if (!invalid && details)
        {
          detailsRefusedAt = clockTime.GetTimestamp();
          return false;
        }
        throw;
      }
    }
    throw new VenueRuntimeRefusal();
  }
}
