namespace Selbevex.Audio;

/// <summary>
/// #393 — the floating audio panels' tap. A tap records one module's OUTPUT(s): the
/// owning module-hosting thread writes every mixed block into the circular log, a
/// reader on some other thread copies the most recent frames out. One writer and one
/// reader; the writer never blocks and the reader never takes a lock. The log is
/// positioned by stream frame: writes at a later position zero the gap in between.
/// Writes fill the ring, then publish <c>Written</c> and <c>End</c> with a release
/// fence, and the reader acquires <c>End</c> before copying.
/// </summary>
public sealed class AudioTap
{
    /// <summary>The per-tap ring: power of two, ~5.46 s at 48 kHz.</summary>
    public const int RingFrames = 1 << 18;
    private const int RingMask = RingFrames - 1;

    private long _written;  // count of real frames ever written
    private long _end;      // stream frame just past everything written
    private long _lastReadMs;

    internal AudioTap(Guid channel, Guid module, string ports, long nowMs)
    {
        Channel = channel;
        Module = module;
        Ports = ports;
        var plus = ports.IndexOf('+');
        PortA = plus < 0 ? ports : ports[..plus];
        PortB = plus < 0 ? null : ports[(plus + 1)..];
        _lastReadMs = nowMs;
    }

    /// <summary>The hosted channel whose blocks feed the tap.</summary>
    public Guid Channel { get; }
    /// <summary>The module whose ports are recorded.</summary>
    public Guid Module { get; }
    /// <summary>The port spec as requested.</summary>
    public string Ports { get; }
    /// <summary>The (mono) port to record — the spec's first port.</summary>
    public string PortA { get; }
    /// <summary>The second port for the mono sum; <c>null</c> records the single port
    /// as-is.</summary>
    public string? PortB { get; }

    /// <summary>Frames written since creation.</summary>
    public long Written => Volatile.Read(ref _written);

    /// <summary>The stream frame just past everything written — where
    /// <see cref="CopyLatest"/> copies from. Differs from <see cref="Written"/> after a
    /// write at a non-contiguous stream position.</summary>
    public long End => Volatile.Read(ref _end);

    /// <summary>Last reader touch (tick ms) — <see cref="Wanted"/>'s keep-alive.</summary>
    public long LastReadMs => Volatile.Read(ref _lastReadMs);

    internal void Touch(long nowMs) => Volatile.Write(ref _lastReadMs, nowMs);

    /// <summary>True while a reader touched the tap within <see cref="AudioTaps.IdleMilliseconds"/>.</summary>
    public bool Wanted(long nowMs) => nowMs - LastReadMs <= AudioTaps.IdleMilliseconds;

    /// <summary>One mixed block of the port(s), appended at <see cref="End"/>. Called only
    /// from the owning module-hosting thread.</summary>
    public void Write(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
        => Write(_end, a, b);

    /// <summary>
    /// One mixed block of the port(s) at a known stream position, mono-summed when
    /// <paramref name="b"/> is given. Called only from the owning module-hosting thread;
    /// the log stretches to the position, zeroing the gap.
    /// </summary>
    public void Write(long position, ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        if (a.Length == 0) return;
        var chase = _end;
        // The first write fixes the origin, so CopyAt zero-fills everything before it instead of
        // showing the ring's initial zeros as data.
        if (_first == long.MinValue) { _first = position; chase = position; }
        else if (position > chase)
        {
            // Clear a bounded span below the new position, so stale content from
            // earlier laps of the ring does not re-emerge in the gap.
            var span = Math.Min(position - chase, RingFrames);
            // The clear is capped at one ring length; a jump of 1,000,000 frames clears only the
            // 262,144 slots just below the new position, which already covers the whole ring.
            for (var i = position - span; i < position; i++) _ring[i & RingMask] = 0f;
        }
        else if (position < _first) _first = position;
        var mono = b.Length > 0;
        for (var i = 0; i < a.Length; i++)
            _ring[(position + i) & RingMask] = mono ? (a[i] + b[i]) * 0.5f : a[i];
        // The ring is filled before these writes so a reader that sees the new End also sees the
        // samples behind it.
        Volatile.Write(ref _written, _written + a.Length);
        // Max keeps End from moving back when a block lands behind the head, so an earlier rewrite
        // never shortens the log.
        Volatile.Write(ref _end, Math.Max(chase, position + a.Length));
    }

    private readonly float[] _ring = new float[RingFrames];
    private long _first = long.MinValue;

    /// <summary>Copies <paramref name="dest"/>.Length frames ending at <see cref="End"/>,
    /// zero-filling the span before the first real write. Returns the frames actually
    /// copied; safe to call any time from the registered reader.</summary>
    public int CopyLatest(Span<float> dest) => CopyAt(dest, End);

    /// <summary>
    /// Copies the window that ENDS at <paramref name="heardEnd"/> (capped at
    /// <see cref="End"/>) — the output's consume frame — so the scope and the spectrum
    /// show the sound that is heard rather than the still-writing head. Frames outside
    /// the ring's valid span are zero-filled. Returns the frames actually copied.
    /// </summary>
    public int CopyAt(Span<float> dest, long heardEnd)
    {
        var end = End;
        var origin = Volatile.Read(ref _first);
        // No write yet: the whole window is silence and nothing counts as copied.
        if (origin == long.MinValue) { dest.Clear(); return 0; }
        // A heard frame ahead of the log is capped so the copy never reads slots not yet written.
        var consume = Math.Min(heardEnd, end);
        var start = consume - dest.Length;
        // The floor bounds the copy to what the ring still holds.
        var oldest = Math.Max(origin, end - RingFrames);
        var copied = 0;
        for (var i = 0; i < dest.Length; i++)
        {
            var frame = start + i;
            if (frame < oldest || frame >= consume) { dest[i] = 0f; continue; }
            dest[i] = _ring[frame & RingMask];
            copied++;
        }
        return copied;
    }
}

/// <summary>
/// The tap registry. Readers register an (owning channel, module, ports) triple; the
/// registry is a copy-on-write array — writers read a snapshot lock-free, and adds and
/// removals publish a new array under the gate.
/// </summary>
public static class AudioTaps
{
    /// <summary>No reader touch for this long → the tap is stale.</summary>
    public const int IdleMilliseconds = 1000;

    private const int ModeUnset = 0;
    private const int ModeStream = 1;
    private const int ModeOff = 2;

    private static readonly object Gate = new();
    private static AudioTap[] _active = Array.Empty<AudioTap>();
    /// <summary>
    /// Half of MinValue makes now minus this stay positive and huge instead of overflowing, so
    /// AnyWanted starts false.
    /// </summary>
    private static long _liveWantedAtMs = long.MinValue / 2;

    /// <summary>The lock-free view of the active taps — the copy-on-write array.</summary>
    public static AudioTap[] Active => Volatile.Read(ref _active);

    /// <summary>Any tap still live: a reader touched it within <see cref="IdleMilliseconds"/>,
    /// or <see cref="WantLive"/> was called within the same window.</summary>
    public static bool AnyWanted()
    {
        // TickCount64 is monotonic milliseconds, so these differences are unaffected by wall-clock
        // changes.
        var now = Environment.TickCount64;
        if (now - Volatile.Read(ref _liveWantedAtMs) <= IdleMilliseconds) return true;
        foreach (var tap in Active)
            if (tap.Wanted(now)) return true;
        return false;
    }

    /// <summary>Registers a reader's tap (idempotent per exact channel+module+ports — a
    /// re-open of the same panel reuses the log). Touches an existing match; when any
    /// other tap is stale, publishes a new array without the stale ones (never mutates
    /// the published array).</summary>
    public static AudioTap Request(Guid channel, Guid module, string ports)
    {
        var now = Environment.TickCount64;
        var snapshot = Active;
        AudioTap? existing = null;
        var hasStale = false;
        foreach (var tap in snapshot)
        {
            if (tap.Channel == channel && tap.Module == module && string.Equals(tap.Ports, ports, StringComparison.Ordinal))
                existing = tap;
            else if (!tap.Wanted(now))
                hasStale = true;
        }
        // Fast path without the lock only when nothing needs pruning; otherwise the gate rebuilds
        // the array.
        if (existing is not null && !hasStale) { existing.Touch(now); return existing; }
        lock (Gate)
        {
            var next = new List<AudioTap>(_active.Length + 1);
            // The rebuild reads _active again under the gate, since the snapshot may be outdated
            // by another Request or Release.
            foreach (var tap in _active)
                if (ReferenceEquals(tap, existing) || tap.Wanted(now)) next.Add(tap);
            if (existing is null) { existing = new AudioTap(channel, module, ports, now); next.Add(existing); }
            existing.Touch(now);
            // A fresh array is published rather than editing the old one, because writers may be
            // iterating the old one lock-free.
            Volatile.Write(ref _active, next.ToArray());
            return existing;
        }
    }

    /// <summary>Drops specific taps now (a closing window).</summary>
    public static void Release(IReadOnlyCollection<AudioTap> taps)
    {
        if (taps.Count == 0) return;
        lock (Gate)
        {
            var next = new List<AudioTap>(_active.Length);
            foreach (var tap in _active)
            { var doomed = false; foreach (var t in taps) doomed |= ReferenceEquals(tap, t); if (!doomed) next.Add(tap); }
            Volatile.Write(ref _active, next.ToArray());
        }
    }

    /// <summary>Request + one copy of an address's tap — the channel-window read path.
    /// <paramref name="heardEnd"/> reads at the output's consume frame
    /// (<see cref="AudioTap.CopyAt"/>); omit it for raw log-end reads.</summary>
    public static int Read(Guid channel, Guid module, string ports, Span<float> dest, long heardEnd = -1)
    {
        var tap = Request(channel, module, ports);
        // A negative heardEnd selects the raw log-end read, so -1 is the default.
        return heardEnd >= 0 ? tap.CopyAt(dest, heardEnd) : tap.CopyLatest(dest);
    }

    /// <summary>Marks a display consumer live without owning a tap, so
    /// <see cref="AnyWanted"/> stays true for <see cref="IdleMilliseconds"/>.</summary>
    public static void WantLive() => Volatile.Write(ref _liveWantedAtMs, Environment.TickCount64);

    /// <summary>Drops every tap — tests only.</summary>
    public static void Clear()
    {
        lock (Gate) Volatile.Write(ref _active, Array.Empty<AudioTap>());
    }

    [ThreadStatic] private static int t_mode;      // ModeUnset, ModeStream or ModeOff
    [ThreadStatic] private static long t_barStream;

    /// <summary>This thread's access context — <c>(mode, barStream)</c> where mode 0
    /// is unset, 1 stream and 2 off. A caller that opens a nested access saves this and
    /// <see cref="Restore"/>s it afterwards.</summary>
    public static (int Mode, long BarStream) Current => (t_mode, t_barStream);
    /// <summary>Restores an access context saved with <see cref="Current"/>.</summary>
    public static void Restore((int Mode, long BarStream) context) { t_mode = context.Mode; t_barStream = context.BarStream; }

    /// <summary>Brackets the stream position of the block about to render into the log.</summary>
    public static void EnterStream(long barStream) { t_mode = ModeStream; t_barStream = barStream; }
    /// <summary>Brackets a block rendered off the stream — tapped off.</summary>
    public static void EnterOff() => t_mode = ModeOff;
    /// <summary>
    /// Exit always returns to unset rather than to an outer mode; nested callers restore with
    /// Restore.
    /// </summary>
    public static void Exit() => t_mode = ModeUnset;

    /// <summary>
    /// Unset still feeds, so only an explicit EnterOff stops a thread's blocks reaching the taps.
    /// </summary>
    internal static bool ThreadFeeds => t_mode != ModeOff;

    /// <summary>The per-iteration capture position: the block's stream base plus
    /// <paramref name="frameInBar"/>, or -1 when no stream access is active.</summary>
    internal static long PositionOf(int frameInBar) => t_mode == ModeStream ? t_barStream + frameInBar : -1;
}
