/*
 * Collects runs of rendered frames as parallel arrays of song start frame, frame count and frames
 * per bar. A new run is merged into the last one when it continues it exactly with the same bar
 * length. Spans are added in render order, then CommitTo replays each one to a PlayheadTimeline.
 * Clear resets the count for reuse and keeps the arrays. StreamStart reads -1 until something sets
 * it.
 */
namespace Selbevex.Core;

public sealed class RenderSpans
{
    /// <summary>
    /// The three arrays share one index, and only the first Count entries are valid.
    /// </summary>
    long[] songFrame;
    int[] frames;
    int[] barFrames;

    public RenderSpans(int capacity = 64)
    {
        if (capacity < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(capacity), capacity, "spans need somewhere to go");
        }

        songFrame = new long[capacity];
        frames = new int[capacity];
        barFrames = new int[capacity];
    }

    public long StreamStart { get; set; } = -1;

    public int Count { get; private set; }

    public int TotalFrames
    {
        get
        {
            int total = 0;
            for (int index = 0; index < Count; index++)
            {
                total += frames[index];
            }

            return total;
        }
    }

    public void Clear()
    {
        Count = 0;
        StreamStart = -1;
    }

    /// <summary>
    /// Runs with zero or negative length are dropped. Example: the last span starts at 1000 with
    /// 512 frames; Add(1512, 256, same bar frames) grows it to 768 frames instead of adding a span.
    /// </summary>
    public void Add(long songFrameStart, int frameCount, int framesPerBar)
    {
        if (frameCount <= 0)
        {
            return;
        }

        int last = Count - 1;
        if (Count > 0 && barFrames[last] == framesPerBar && songFrame[last] + frames[last] == songFrameStart)
        {
            frames[last] += frameCount;
            return;
        }

        if (Count == songFrame.Length)
        {
            // Capacity is at least 1 from the constructor, so doubling always grows the arrays.
            int grown = Count * 2;
            System.Array.Resize(ref songFrame, grown);
            System.Array.Resize(ref frames, grown);
            System.Array.Resize(ref barFrames, grown);
        }

        songFrame[Count] = songFrameStart;
        frames[Count] = frameCount;
        barFrames[Count] = framesPerBar;
        Count++;
    }

    public long SongFrameAt(int index) => songFrame[index];

    public int FramesAt(int index) => frames[index];

    public int BarFramesAt(int index) => barFrames[index];

    public void CommitTo(PlayheadTimeline timeline)
    {
        System.ArgumentNullException.ThrowIfNull(timeline);
        for (int index = 0; index < Count; index++)
        {
            timeline.Record(songFrame[index], frames[index], barFrames[index]);
        }
    }
}
