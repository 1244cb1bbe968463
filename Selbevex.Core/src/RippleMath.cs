/*
 * Works out, without changing the song, which clips a ripple touches on a range of rows. Shifts
 * lists the clips that start at or after the ripple tick, each with its new start. Straddlers
 * lists the clips that start before a tick and end after it, so they can be split. Both use the
 * effective start and end ticks from ClipPlacementMath and report each clip with its row index.
 * The row range is clamped to the song's channels, so rows outside it are ignored and an inverted
 * range gives an empty list.
 */
namespace Selbevex.Core;

public static class RippleMath
{
    /// <summary>
    /// The rows and clips that move, and where: latest-first when inserting, earliest-first when
    /// pulling back.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Shift> Shifts(
        Song song, int firstRow, int lastRow, int fromTick, int deltaTicks)
    {
        System.ArgumentNullException.ThrowIfNull(song);
        if (deltaTicks == 0)
        {
            return [];
        }

        var shifts = new System.Collections.Generic.List<Shift>();
        // Clamping keeps the channel indexing in range; for example rows -2 to 10 on a 4-channel
        // song scan rows 0 to 3.
        int top = System.Math.Max(0, firstRow);
        int bottom = System.Math.Min(lastRow, song.Channels.Count - 1);
        for (int row = top; row <= bottom; row++)
        {
            foreach (var clip in song.Channels[row].Clips)
            {
                int start = ClipPlacementMath.EffectiveStartTick(clip);
                // A clip starting exactly at fromTick moves. One starting earlier stays put even
                // if it overlaps the tick, and Straddlers handles it.
                if (start >= fromTick)
                {
                    int newStart = start + deltaTicks;
                    // Several clips can be clamped to 0 this way and end up sharing that start.
                    if (newStart < 0) newStart = 0; // pulling onto the song start, not past it
                    shifts.Add(new Shift(row, clip, newStart));
                }
            }
        }

        // Example: delta +192 and new starts 0, 384 and 768 sort as 768, 384, 0; a negative delta
        // sorts ascending. List.Sort is not stable, so clips with equal new starts have no fixed
        // order.
        shifts.Sort((a, b) =>
        {
            if (deltaTicks >= 0)
            {
                return b.NewStartTick.CompareTo(a.NewStartTick);
            }

            return a.NewStartTick.CompareTo(b.NewStartTick);
        });
        return shifts;
    }

    /// <summary>
    /// Clips that the insertion point runs straight through.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<Straddle> Straddlers(
        Song song, int firstRow, int lastRow, int atTick)
    {
        System.ArgumentNullException.ThrowIfNull(song);
        var cuts = new System.Collections.Generic.List<Straddle>();
        int top = System.Math.Max(0, firstRow);
        int bottom = System.Math.Min(lastRow, song.Channels.Count - 1);
        for (int row = top; row <= bottom; row++)
        {
            foreach (var clip in song.Channels[row].Clips)
            {
                int start = ClipPlacementMath.EffectiveStartTick(clip);
                int end = ClipPlacementMath.EffectiveEndTick(clip);
                // Strict bounds mean a clip that starts or ends exactly at atTick is not cut.
                if (start < atTick && end > atTick)
                {
                    cuts.Add(new Straddle(row, clip, start, end));
                }
            }
        }

        return cuts;
    }

    /// <summary>
    /// One clip to move, with its row index and the clamped start it moves to.
    /// </summary>
    public readonly struct Shift
    {
        public Shift(int row, LoopClip clip, int newStartTick)
        {
            Row = row;
            Clip = clip;
            NewStartTick = newStartTick;
        }

        public int Row { get; }
        public LoopClip Clip { get; }
        public int NewStartTick { get; }
    }

    /// <summary>
    /// One clip to cut, with its row and the effective start and end ticks read when the rows were
    /// scanned.
    /// </summary>
    public readonly struct Straddle
    {
        public Straddle(int row, LoopClip clip, int startTick, int endTick)
        {
            Row = row;
            Clip = clip;
            StartTick = startTick;
            EndTick = endTick;
        }

        public int Row { get; }
        public LoopClip Clip { get; }
        public int StartTick { get; }
        public int EndTick { get; }
    }
}
