using System.Buffers;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Selbevex.Core;

/// <summary>
/// What the backend is willing to accept, shared by the sanitiser, the queue
/// and the request builder. Kept together so the client can never hold a pending
/// batch the backend would reject whole.
/// </summary>
public static class UsageTelemetryLimits
{
    /// <summary>
    /// A request is cut at whichever comes first: 200 events or 65,536 bytes of JSON, envelope
    /// included.
    /// </summary>
    public const int MaxEventsPerRequest = 200;
    public const int MaxBytesPerRequest = 64 * 1024;
    public const int MaxPropsPerEvent = 16;
    public const int MaxKeyLength = 32;
    public const int MaxStringLength = 128;
    public const int MaxOsLength = 128;
    public const int MaxNameLength = 64;

    /// <summary>The backend's own expiry, mirrored so local eviction lines up.</summary>
    public static readonly TimeSpan MaxEventAge = TimeSpan.FromDays(7);

    /// <summary>The oldest events give way first once this is reached.</summary>
    public const int DefaultQueueCapacity = 1000;
}

/// <summary>
/// One value on a telemetry event. Text and number are held apart so the wire
/// type matches what the backend stores, instead of stringifying a number on the
/// way out.
/// </summary>
public readonly record struct UsageProp(string Key, string? Text, double Number)
{
    /// <summary>
    /// A text prop never holds null, because Truncate turns null into an empty string, so an empty
    /// text still reads as text.
    /// </summary>
    public bool IsNumber => Text is null;
}

/// <summary>
/// An event before it is serialised.
/// </summary>
public sealed class UsageEvent
{
    public UsageEvent(DateTime timeUtc, string name, string sessionId, string appVersion, UsageProp[] props)
    {
        // ToUniversalTime treats an Unspecified kind as local time and shifts it.
        TimeUtc = timeUtc.Kind == DateTimeKind.Utc ? timeUtc : timeUtc.ToUniversalTime();
        Name = UsageProps.Truncate(name ?? "", UsageTelemetryLimits.MaxNameLength);
        // The session id is kept whole; batching compares it by exact value.
        SessionId = sessionId ?? "";
        AppVersion = UsageProps.Truncate(appVersion ?? "", UsageTelemetryLimits.MaxStringLength);
        Props = props ?? Array.Empty<UsageProp>();
    }

    public DateTime TimeUtc { get; }
    public string Name { get; }
    public string SessionId { get; }
    public string AppVersion { get; }
    public UsageProp[] Props { get; }
}

/// <summary>Identity and platform, stamped once per request rather than per event.</summary>
public sealed record UsageEnvelope(string InstallId, string Platform, string Os);

/// <summary>
/// One POST worth of events, ready to send, serialised to a single buffer the
/// moment it is built.
/// </summary>
public sealed class UsageBatch
{
    internal UsageBatch(byte[] json, List<UsageEvent> events)
    {
        Json = json;
        Events = events;
    }

    public byte[] Json { get; }

    /// <summary>Exactly the events that went into <see cref="Json"/>.</summary>
    public IReadOnlyList<UsageEvent> Events { get; }
    public int Count => Events.Count;
}

/// <summary>Turns untrusted input into the bounded, plain values the wire allows.</summary>
public static class UsageProps
{
    /// <summary>
    /// Booleans, numbers and strings pass; anything else is stringified and
    /// truncated rather than rejected, because one odd value should not cost the
    /// whole event. Empty and repeated keys are dropped.
    /// </summary>
    public static UsageProp[] Sanitise(
        IEnumerable<(string Key, object? Value)>? props,
        int maxProps = UsageTelemetryLimits.MaxPropsPerEvent)
    {
        if (props is null) return Array.Empty<UsageProp>();

        var result = new List<UsageProp>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (key, value) in props)
        {
            // The cap counts only kept props, so dropped keys do not use up a slot.
            if (result.Count >= maxProps) break;

            // Keys are trimmed before the length cut and checked for repeats after it, so two keys
            // sharing their first 32 characters count as one and the later is dropped.
            var trimmed = UsageProps.Truncate((key ?? "").Trim(), UsageTelemetryLimits.MaxKeyLength);
            if (trimmed.Length == 0 || !seen.Add(trimmed)) continue;

            // Order matters: bool is tried before the numbers, and IFormattable only catches what
            // the numeric cases did not, such as DateTime or sbyte, written in invariant culture.
            // ulong values above 2^53 lose precision as doubles.
            UsageProp? prop = value switch
            {
                null => null,
                string s => new UsageProp(trimmed, UsageProps.Truncate(s, UsageTelemetryLimits.MaxStringLength), 0),
                bool b => new UsageProp(trimmed, null, b ? 1 : 0),
                double d => UsageProps.Number(trimmed, d),
                float f => UsageProps.Number(trimmed, f),
                int i => new UsageProp(trimmed, null, i),
                long l => new UsageProp(trimmed, null, l),
                short sh => new UsageProp(trimmed, null, sh),
                byte by => new UsageProp(trimmed, null, by),
                uint u => new UsageProp(trimmed, null, u),
                ulong ul => new UsageProp(trimmed, null, ul),
                decimal m => new UsageProp(trimmed, null, (double)m),
                IFormattable f => new UsageProp(trimmed,
                    UsageProps.Truncate(f.ToString(null, CultureInfo.InvariantCulture) ?? "", UsageTelemetryLimits.MaxStringLength), 0),
                _ => new UsageProp(trimmed, UsageProps.Truncate(value.ToString() ?? "", UsageTelemetryLimits.MaxStringLength), 0),
            };

            // A key whose value came to nothing is released, so a later entry with the same key
            // can still take it.
            if (prop is { } p) result.Add(p);
            else seen.Remove(trimmed);
        }

        return result.ToArray();
    }

    /// <summary>A NaN or infinite number is an empty value, not a number.</summary>
    private static UsageProp? Number(string key, double value)
        => double.IsFinite(value) ? new UsageProp(key, null, value) : null;

    /// <summary>
    /// Truncated by UTF-16 character rather than failing, but never left ending
    /// on half a surrogate pair. Null stays empty so failures degrade predictably.
    /// </summary>
    public static string Truncate(string? text, int max)
    {
        // Null and empty both come back as an empty string, never null.
        if (string.IsNullOrEmpty(text) || text.Length <= max) return text ?? "";

        var length = max;
        // Example: max 5 with a high surrogate at index 4 returns 4 characters.
        if (length > 0 && char.IsHighSurrogate(text[length - 1]))
            length--; // keep the whole pair out rather than send a lone high surrogate

        return text[..length];
    }
}

/// <summary>
/// The app's string for a module's identity: a store module by its pack, an
/// authored one by the factory its definition traces to, and a bundled code
/// builtin by its display name.
/// </summary>
public static class UsageModuleId
{
    public const string Store = "store";
    public const string User = "user";
    public const string Builtin = "builtin";

    /// <param name="factoryNameByDefinition">
    /// Resolves an authored device's definition id to a bundled factory's
    /// display name. Null when the definition did not come from one of this
    /// app's own factories.
    /// </param>
    /// <param name="isCodeFactoryName">
    /// Whether a display name is one of the compiled-in factory code builtins.
    /// </param>
    public static string For(
        ChainDevice device,
        Func<Guid, string?> factoryNameByDefinition,
        Func<string, bool> isCodeFactoryName)
    {
        ArgumentNullException.ThrowIfNull(device);

        // A module carrying a pack is store property whichever store issued it.
        if (device.Ref is not null)
            return Store;

        // An authored or imported device is told by the definition it traces to.
        if (device.SourceDefinitionId is { } definitionId)
        {
            var factory = factoryNameByDefinition(definitionId);
            // A blank factory name means the definition is not one of the app's own, so it counts
            // as user-authored.
            return string.IsNullOrWhiteSpace(factory) ? User : Factory(factory);
        }

        // Code builtins are matched by display name.
        var name = device.Name;
        // A blank name is never handed to the callback.
        return !string.IsNullOrWhiteSpace(name) && isCodeFactoryName(name)
            ? Factory(name!)
            : Builtin;
    }

    /// <summary>
    /// Example: " Reverb " becomes "factory:reverb", capped at 128 characters.
    /// </summary>
    private static string Factory(string name)
        => UsageProps.Truncate($"factory:{name.Trim().ToLowerInvariant()}", UsageTelemetryLimits.MaxStringLength);
}

/// <summary>
/// Bounded and in-memory, and it never does I/O itself — the delivery loop drains
/// it. Locked rather than lock-free because enqueues and the drain come from
/// different threads, and the counters matter more than their speed.
/// </summary>
public sealed class UsageEventQueue
{
    /// <summary>
    /// Incremented under the lock but read without it, hence Interlocked on both sides.
    /// </summary>
    private long dropped;

    private readonly object gate = new();
    private readonly LinkedList<UsageEvent> events = new();
    private bool enabled = true;

    public UsageEventQueue(int capacity = UsageTelemetryLimits.DefaultQueueCapacity)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        Capacity = capacity;
    }

    public int Capacity { get; }

    public bool Enabled
    {
        get { lock (gate) return enabled; }
        set
        {
            lock (gate)
            {
                enabled = value;
                // Turning telemetry off discards what was pending without counting it as dropped;
                // turning it back on starts empty.
                if (!value) events.Clear();
            }
        }
    }

    public int Count
    {
        get { lock (gate) return events.Count; }
    }

    public long Dropped => Interlocked.Read(ref dropped);

    /// <summary>False when disabled. Over capacity it sheds from the front and counts it.</summary>
    public bool Enqueue(UsageEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        lock (gate)
        {
            if (!enabled) return false;
            events.AddLast(evt);
            trimLocked();
            return true;
        }
    }

    /// <summary>
    /// Unlike shedding, clearing does not add to the dropped count.
    /// </summary>
    public void Clear()
    {
        lock (gate) events.Clear();
    }

    /// <summary>Sheds the oldest pending event and counts it.</summary>
    public bool DropOldest()
    {
        lock (gate)
        {
            if (events.Count == 0) return false;
            events.RemoveFirst();
            Interlocked.Increment(ref dropped);
            return true;
        }
    }

    /// <summary>A snapshot because the payload and save code enumerates at their own pace.</summary>
    public List<UsageEvent> Snapshot()
    {
        lock (gate) return events.ToList();
    }

    /// <summary>Drops events the backend would already have discarded, so time spent
    /// offline counts against the right window. Returns how many.</summary>
    public int PruneExpired(DateTime nowUtc)
    {
        // An event exactly seven days old is kept; RestorePending uses the same boundary.
        var cutoff = nowUtc - UsageTelemetryLimits.MaxEventAge;
        var removed = 0;

        lock (gate)
        {
            // The whole list is scanned because position is not time order: restored events go to
            // the front.
            var node = events.First;
            while (node is not null)
            {
                var next = node.Next;
                if (node.Value.TimeUtc < cutoff)
                {
                    events.Remove(node);
                    removed++;
                }
                node = next;
            }
        }

        return removed;
    }

    /// <summary>
    /// A batch is only ever a run of events that can ride in one request. What is
    /// left over goes next round.
    /// </summary>
    public UsageBatch? NextBatch(UsageEnvelope envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        List<UsageEvent> taken;
        lock (gate)
        {
            if (events.Count == 0) return null;

            // A batch carries one session and app version: those of the oldest event.
            var head = events.First!.Value;

            // At most 200 events are collected here; Build then applies the byte limit and may
            // take fewer.
            taken = new List<UsageEvent>(Math.Min(events.Count, UsageTelemetryLimits.MaxEventsPerRequest));
            foreach (var evt in events)
            {
                if (taken.Count >= UsageTelemetryLimits.MaxEventsPerRequest) break;
                // The run stops at the first event from another session or version, even if later
                // ones match the head again, so queue order holds.
                if (evt.SessionId != head.SessionId || evt.AppVersion != head.AppVersion) break;
                taken.Add(evt);
            }
        }

        // Serialisation happens outside the lock.
        return UsagePayload.Build(envelope, taken);
    }

    /// <summary>
    /// The events are taken off the queue only after the POST succeeded — on
    /// failure they stay queued, which is the offline spool and the retry both.
    /// Matches by identity, so anything the cap already shed while this was in
    /// flight is left alone.
    /// </summary>
    public void Remove(UsageBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        // References rather than values: two distinct queued events can be identical
        // down to the property, and they are still two events to deliver.
        var sent = new HashSet<UsageEvent>(batch.Events, ReferenceEqualityComparer.Instance);

        lock (gate)
        {
            var node = events.First;
            // Stops once every sent event is found; events shed while in flight are never found,
            // and then the whole list is walked.
            while (node is not null && sent.Count > 0)
            {
                var next = node.Next;
                if (sent.Remove(node.Value)) events.Remove(node);
                node = next;
            }
        }
    }

    /// <summary>Everything still pending, in a form <see cref="RestorePending"/> reads back.</summary>
    public string SerializePending()
    {
        // Serialising a snapshot keeps the lock free while the JSON is written.
        var snapshot = Snapshot();

        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartArray();
            foreach (var evt in snapshot)
            {
                writer.WriteStartObject();
                writer.WriteString("t", UsagePayload.FormatTime(evt.TimeUtc));
                writer.WriteString("name", evt.Name);
                writer.WriteString("s", evt.SessionId);
                writer.WriteString("v", evt.AppVersion);
                // Props are saved in the wire's shape, so ReadSaved gets them back with the same
                // types.
                UsagePayload.WriteProps(writer, evt.Props);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    /// <summary>
    /// Loads a <see cref="SerializePending"/> file back at the head, older than
    /// anything recorded since the start. Malformed input and expired events are
    /// dropped rather than rejected. Returns how many were read back.
    /// </summary>
    public int RestorePending(string json, DateTime nowUtc)
    {
        // Parsing happens before the lock is taken, so a large file does not hold up enqueues.
        if (string.IsNullOrWhiteSpace(json)) return 0;

        var saved = new List<UsageEvent>();
        var cutoff = nowUtc - UsageTelemetryLimits.MaxEventAge;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return 0;

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var evt = ReadSaved(item);
                if (evt is not null && evt.TimeUtc >= cutoff) saved.Add(evt);
            }
        }
        catch (JsonException) { return 0; }

        lock (gate)
        {
            // Disabled by the user while the file was being read: store nothing.
            if (!enabled) return 0;

            // Reverse, so the file's order is what comes out the front.
            for (var i = saved.Count - 1; i >= 0; i--) events.AddFirst(saved[i]);

            // The cap applies to the combined queue, and the newest still wins.
            trimLocked();
        }

        // The count includes restored events the cap then shed.
        return saved.Count;
    }

    private static UsageEvent? ReadSaved(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object
            || !item.TryGetProperty("t", out var t) || t.ValueKind != JsonValueKind.String
            || !item.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String
            || !item.TryGetProperty("s", out var s) || s.ValueKind != JsonValueKind.String
            || !item.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.String
            || !DateTime.TryParse(t.GetString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time))
            return null;

        var props = new List<(string Key, object? Value)>();
        if (item.TryGetProperty("props", out var saved) && saved.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in saved.EnumerateObject())
            {
                // Booleans were saved as 1 or 0, so only strings and numbers come back; anything
                // else becomes null and Sanitise drops it.
                object? value = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number => prop.Value.GetDouble(),
                    _ => null,
                };
                props.Add((prop.Name, value));
            }
        }

        // Going through Sanitise and the constructor reapplies every limit, so an edited file
        // cannot exceed them.
        return new UsageEvent(time, name.GetString()!, s.GetString()!, v.GetString()!,
            UsageProps.Sanitise(props));
    }

    private void trimLocked()
    {
        // The front holds the oldest by position, including restored events, so those are shed
        // first.
        while (events.Count > Capacity)
        {
            events.RemoveFirst();
            Interlocked.Increment(ref dropped);
        }
    }
}

/// <summary>
/// Assembly of the POST body.
/// </summary>
public static class UsagePayload
{
    /// <summary>
    /// Accumulates to at most <see cref="UsageTelemetryLimits.MaxEventsPerRequest"/>
    /// events or <see cref="UsageTelemetryLimits.MaxBytesPerRequest"/> bytes,
    /// whichever comes first.
    /// </summary>
    /// <returns>Null when nothing fits, rather than sending an empty batch.</returns>
    public static UsageBatch? Build(UsageEnvelope envelope, IReadOnlyList<UsageEvent> events)
    {
        if (events.Count == 0) return null;

        var first = events[0];
        // Size of the envelope with an empty events array; each event then adds its bytes plus a
        // comma. Example: an empty size of 180 and events of 300 bytes give 480, 781, 1082 and so
        // on. The first event's session and version stand for the whole request, so callers pass a
        // single run, as NextBatch does.
        var emptySize = Write(envelope, first.SessionId, first.AppVersion, Array.Empty<byte[]>()).Length;

        // One full serialisation per candidate would be quadratic; encode each
        // event once and assemble the request from those bytes.
        var encoded = new List<byte[]>();
        var included = new List<UsageEvent>();
        var size = emptySize;

        foreach (var evt in events)
        {
            if (included.Count >= UsageTelemetryLimits.MaxEventsPerRequest) break;

            var bytes = EncodeEvent(evt);
            var addition = bytes.Length + (encoded.Count > 0 ? 1 : 0); // +1 for the separating comma
            // An event that alone would pass the limit stops the batch; if it is the first,
            // nothing fits and null comes back.
            if (size + addition > UsageTelemetryLimits.MaxBytesPerRequest) break;

            size += addition;
            encoded.Add(bytes);
            included.Add(evt);
        }

        if (included.Count == 0) return null;

        var json = Write(envelope, first.SessionId, first.AppVersion, encoded);
        return new UsageBatch(json, included);
    }

    /// <summary>
    /// Seconds precision: fractions are dropped, and an Unspecified kind is read as local.
    /// </summary>
    public static string FormatTime(DateTime utc)
        => utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    internal static void WriteProps(Utf8JsonWriter writer, UsageProp[] props)
    {
        writer.WriteStartObject("props");
        foreach (var prop in props)
        {
            // Sanitise keeps NaN and infinities out; Utf8JsonWriter rejects them as numbers.
            if (prop.IsNumber) writer.WriteNumber(prop.Key, prop.Number);
            else writer.WriteString(prop.Key, prop.Text);
        }
        writer.WriteEndObject();
    }

    private static byte[] EncodeEvent(UsageEvent evt)
    {
        var buffer = new ArrayBufferWriter<byte>(128);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("t", FormatTime(evt.TimeUtc));
            writer.WriteString("name", evt.Name);
            UsagePayload.WriteProps(writer, evt.Props);
            writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    private static byte[] Write(
        UsageEnvelope envelope,
        string sessionId,
        string appVersion,
        IReadOnlyList<byte[]> events)
    {
        var buffer = new ArrayBufferWriter<byte>(1024);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("installId", envelope.InstallId);
            writer.WriteString("sessionId", sessionId);
            writer.WriteString("appVersion", appVersion);
            writer.WriteString("platform", envelope.Platform);
            // The OS string is capped here, at write time, not when the envelope is made.
            writer.WriteString("os", UsageProps.Truncate(envelope.Os ?? "", UsageTelemetryLimits.MaxOsLength));

            writer.WriteStartArray("events");
            // Validation is skipped because each fragment came from EncodeEvent's own writer; this
            // writer still inserts the commas Build counted.
            foreach (var evt in events) writer.WriteRawValue(evt, skipInputValidation: true);
            writer.WriteEndArray();

            writer.WriteEndObject();
        }

        return buffer.WrittenSpan.ToArray();
    }
}
