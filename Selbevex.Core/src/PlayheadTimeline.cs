namespace Selbevex.Core;

/// <summary>
/// Every span of song time the audio engine has actually rendered, in exactly the
/// order it produced them.
///
/// The engine renders far ahead of what the speakers will play, so the position that
/// matters is read from this timeline, never from the engine's own estimate of "now."
/// Every frame the engine rendered passes through here exactly once.
///
/// It is bounded rather than drained by consumption: the UI reads on a frame timer
/// and falls behind under load. Once full, the oldest spans are overwritten.
///
/// Owned by the player thread. The UI thread only reads, through one short lock.
/// </summary>
public sealed class PlayheadTimeline
{
    private readonly Entry[] entries;

    // `count` is how many are live; `head` is the slot the next one overwrites.
    // The live ones are the `count` slots ending just before `head`, oldest first.
    private int head;
    private int count;

    /// <summary>Stream frames rendered since construction or the last Reset.</summary>
    private long streamFrames;

    private readonly object gate = new();

    public PlayheadTimeline(int capacity = 4096)
    {
        // The ring arithmetic below expects a capacity of at least two.
        if (capacity < 2)
            throw new ArgumentOutOfRangeException(nameof(capacity),
                capacity, "a timeline needs room for at least two spans");
        entries = new Entry[capacity];
    }

    /// <summary>
    /// Stream frames rendered so far.
    /// </summary>
    public long StreamFrames
    {
        get
        {
            lock (gate) return streamFrames;
        }
    }

    /// <summary>Empty the timeline and start the stream clock again from zero.</summary>
    public void Reset()
    {
        lock (gate)
        {
            head = 0;
            count = 0;
            streamFrames = 0;
        }
    }

    /// <summary>
    /// A render of <paramref name="frames"/> frames of song time starting at
    /// <paramref name="songFrame"/>, appended at the current end of the stream.
    /// </summary>
    public void Record(long songFrame, int frames, int barFrames)
    {
        // An empty or negative render, or a zero bar length, is dropped without advancing the
        // stream clock. This keeps a zero away from the bar division in TryBarsAt.
        if (frames <= 0 || barFrames <= 0) return;
        lock (gate)
        {
            entries[head] = new Entry(streamFrames, songFrame, frames, barFrames);
            // Once full, head lands on the oldest slot, so the next Record overwrites it while
            // count stays at capacity. With capacity 4, after five records head is 1, count is 4
            // and the oldest span is in slot 1.
            head = (head + 1) % entries.Length;
            if (count < entries.Length) count++;
            // Each span starts where the previous one ended, so live spans tile the stream without
            // gaps or overlap.
            streamFrames += frames;
        }
    }

    /// <summary>
    /// The spans covering <paramref name="frames"/> frames of the stream starting at
    /// <paramref name="streamStart"/>, clipped to that window and written to
    /// <paramref name="dest"/> in stream order.
    ///
    /// Copies rather than enumerates, so the caller does not hold the lock while it
    /// works through them.
    /// </summary>
    public int CopySpans(long streamStart, int frames, Span<PlayheadSpan> dest)
    {
        if (frames <= 0 || dest.IsEmpty) return 0;
        long end = streamStart + frames;
        int written = 0;
        lock (gate)
        {
            // The oldest live slot. head - count can be negative, and C#'s % keeps the sign, so
            // the length is added back. With head 1, count 3 and length 4: (-2 % 4 + 4) % 4 = 2.
            int first = ((head - count) % entries.Length + entries.Length) % entries.Length;
            for (int i = 0; i < count && written < dest.Length; i++)
            {
                Entry e = entries[(first + i) % entries.Length];
                long lo = Math.Max(e.StreamFrame, streamStart);
                long hi = Math.Min(e.StreamEnd, end);
                if (hi <= lo) continue;
                // The song position moves by as many frames as were clipped from the front. A span
                // at stream 1000 and song 48000, read from stream 1100, starts at song 48100.
                long skip = lo - e.StreamFrame;
                dest[written++] = new PlayheadSpan(
                    lo, e.SongFrame + skip, (int)(hi - lo), e.BarFrames);
            }
        }
        return written;
    }

    /// <summary>
    /// The song position at <paramref name="streamFrame"/>, in bars. False (and zero)
    /// until anything is rendered.
    /// </summary>
    public bool TryBarsAt(long streamFrame, out double bars)
    {
        lock (gate)
        {
            if (count == 0)
            {
                bars = 0;
                return false;
            }
            int first = ((head - count) % entries.Length + entries.Length) % entries.Length;
            for (int i = 0; i < count; i++)
            {
                Entry e = entries[(first + i) % entries.Length];
                // Spans are in stream order, so if the oldest kept span starts after the frame,
                // that frame's span has been overwritten.
                if (streamFrame < e.StreamFrame)
                {
                    // Nothing kept covers `streamFrame` (it has been overwritten).
                    // Answer with the position at the start of the oldest span.
                    bars = (double)e.SongFrame / e.BarFrames;
                    return true;
                }
                if (streamFrame < e.StreamEnd)
                {
                    long skip = streamFrame - e.StreamFrame;
                    bars = (double)(e.SongFrame + skip) / e.BarFrames;
                    return true;
                }
            }
            // Past the end of what was rendered: answer with the position where it stopped.
            Entry last = entries[((head - 1) % entries.Length + entries.Length) % entries.Length];
            // The end of the newest span. A span at song 96000 of 512 frames, with 96000-frame
            // bars, answers 96512 / 96000 ≈ 1.0053 bars.
            bars = (double)(last.SongFrame + last.Frames) / last.BarFrames;
            return true;
        }
    }

    /// <summary>
    /// StreamEnd is exclusive: a span covers StreamFrame up to, but not including, StreamEnd.
    /// </summary>
    private readonly struct Entry(long streamFrame, long songFrame, int frames,
        int barFrames)
    {
        public long StreamFrame { get; } = streamFrame;
        public long SongFrame { get; } = songFrame;
        public int Frames { get; } = frames;
        public int BarFrames { get; } = barFrames;
        public long StreamEnd => StreamFrame + Frames;
    }
}
