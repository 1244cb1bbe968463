/*
 * Builds the undoable edits for a ripple without applying them to the song. Clips that start at or
 * after a tick on a range of rows move by a delta, and markers move too when every row is covered.
 * An insertion also splits clips that run across the insertion tick. Add drives RippleMath for
 * both lists, while AddSplit, PlaceAt and TrimEnd are the parts of one split. FineOrCoarse stores
 * -1 when a tick value and its reference are both multiples of 192, and otherwise keeps the exact
 * tick.
 */
namespace Selbevex.Core;

public static class RippleEdits
{
    public static void Add(System.Collections.Generic.List<IEdit> edits, Song song,
        int firstRow, int lastRow, int fromTick, int deltaTicks)
    {
        System.ArgumentNullException.ThrowIfNull(edits);
        System.ArgumentNullException.ThrowIfNull(song);
        // Moves arrive in the order RippleMath sorts them, and each clip stays on its channel. The
        // new bar is the first bar of the clip's whole-bar footprint at its new start, and the old
        // StartTick is passed as the previous value.
        foreach (var shift in RippleMath.Shifts(song, firstRow, lastRow, fromTick, deltaTicks))
        {
            var channel = song.Channels[shift.Row];
            int length = ClipPlacementMath.EffectiveLengthTicks(shift.Clip);
            int barEnd = shift.NewStartTick + length;
            int bar = TimeSelectionMath.WholeBarFootprint(shift.NewStartTick, barEnd).startBar;
            edits.Add(new MoveClipEdit(shift.Clip.Id, channel.Id, shift.Clip.Bar,
                channel.Id, bar, shift.Clip.StartTick,
                FineOrCoarse(shift.NewStartTick, shift.NewStartTick)));
        }

        // Markers ride with the notes, and only when the ripple covers every row.
        if (deltaTicks != 0 && song.Markers is { Count: > 0 }
            && firstRow <= 0 && lastRow >= song.Channels.Count - 1)
        {
            edits.Add(new SetMarkersEdit(SongMarkers.Snapshot(song),
                SongMarkers.Rippled(song, fromTick, deltaTicks), "move markers", null));
        }

        // Only a positive delta splits clips; pulling back never cuts any.
        if (deltaTicks <= 0)
        {
            return;
        }

        // The tail of a cut clip resumes after the inserted space. Example: fromTick 960, delta
        // 384 and a clip spanning 768 to 1344 leave a head from 768 to 960 and a tail from 1344 to
        // 1728.
        int gap = fromTick + deltaTicks;
        foreach (var cut in RippleMath.Straddlers(song, firstRow, lastRow, fromTick))
        {
            AddSplit(edits, song.Channels[cut.Row], cut.Clip, cut.StartTick, cut.EndTick, fromTick, gap);
        }
    }

    /// <summary>
    /// The tail is a clone with a new id, placed at tailStartTick for the part after atTick. Its
    /// content offset and slice are shifted as if its left edge had moved from start to atTick, so
    /// it resumes where the head stops; a negative slice is kept as it is. Edits are appended in
    /// order: head trim, sample fade change, then tail add. Returns the tail.
    /// </summary>
    public static LoopClip AddSplit(System.Collections.Generic.List<IEdit> edits, Channel channel,
        LoopClip clip, int start, int end, int atTick, int tailStartTick)
    {
        System.ArgumentNullException.ThrowIfNull(edits);
        System.ArgumentNullException.ThrowIfNull(channel);
        System.ArgumentNullException.ThrowIfNull(clip);
        var tail = LoopClipCopy.CloneWithNewId(clip);
        PlaceAt(tail, tailStartTick, tailStartTick + (end - atTick));
        tail.ContentOffsetTicks = ClipPlacementMath.ShiftContentForLeftResize(clip.ContentOffsetTicks,
            start, atTick, ClipPlacementMath.TempoRatio(clip));
        tail.Slice = clip.Slice < 0 ? clip.Slice : ClipPlacementMath.ShiftSliceForLeftResize(clip.Slice, start, atTick);

        edits.Add(TrimEnd(channel, clip, start, atTick));
        // At the cut the head loses its fade-out and the tail loses its fade-in; the head keeps
        // its fade-in.
        if (clip.Sample is { } sample)
        {
            var head = sample.Clone();
            head.FadeOutTicks = 0;
            edits.Add(new SetSampleClipEdit(channel.Id, clip.Id, head, null, "split clip"));
            tail.Sample!.FadeInTicks = 0;
        }

        edits.Add(new AddClipEdit(channel.Id, tail));
        return tail;
    }

    /// <summary>
    /// Sets the bar and bar count from the whole-bar footprint, and sets the fine start and length
    /// through FineOrCoarse, both against startTick. The length is at least 1 tick.
    /// </summary>
    public static void PlaceAt(LoopClip clip, int startTick, int endTick)
    {
        System.ArgumentNullException.ThrowIfNull(clip);
        var (bar, bars) = TimeSelectionMath.WholeBarFootprint(startTick, endTick);
        clip.Bar = bar;
        clip.LengthBars = bars;
        clip.StartTick = FineOrCoarse(startTick, startTick);
        clip.LengthTicks = FineOrCoarse(System.Math.Max(1, endTick - startTick), startTick);
    }

    /// <summary>
    /// Resizes from the clip's current lengths to end at newEndTick, with a length of at least 1
    /// tick.
    /// </summary>
    public static IEdit TrimEnd(Channel channel, LoopClip clip, int clipStart, int newEndTick)
    {
        System.ArgumentNullException.ThrowIfNull(channel);
        System.ArgumentNullException.ThrowIfNull(clip);
        int tickLength = System.Math.Max(1, newEndTick - clipStart);
        int bars = TimeSelectionMath.WholeBarFootprint(clipStart, newEndTick).barCount;
        return new ResizeClipEdit(clip.Id, channel.Id, clip.LengthBars, bars,
            clip.LengthTicks, FineOrCoarse(tickLength, clipStart), null, null);
    }

    /// <summary>
    /// Example: (384, 0) gives -1, (400, 0) gives 400 and (384, 100) gives 384.
    /// </summary>
    public static int FineOrCoarse(int tickValue, int referenceTick)
        => tickValue % 192 == 0 && referenceTick % 192 == 0
            ? -1
            : tickValue;
}
