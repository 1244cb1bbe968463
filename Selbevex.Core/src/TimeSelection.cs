/*
 * Represents a rectangular selection over tick time and channel rows and classifies how each clip
 * is cut by it. Ticks run half-open from StartTick to EndTick, and rows run inclusive from
 * FirstRow to LastRow. TimeSelectionMath compares a clip's tick span against a selection. It also
 * converts ticks to whole bars at 192 ticks per bar, for footprints and snapping.
 */
using System;

namespace Selbevex.Core;

public readonly struct TimeSelection : IEquatable<TimeSelection>
{
    /// <summary>
    /// The default value has all fields at zero, so EndTick is not greater than StartTick and it
    /// reports IsEmpty.
    /// </summary>
    public static readonly TimeSelection None = default;

    private TimeSelection(int startTick, int endTick, int firstRow, int lastRow)
    {
        StartTick = startTick;
        EndTick = endTick;
        FirstRow = firstRow;
        LastRow = lastRow;
    }

    public int StartTick { get; }
    public int EndTick { get; }
    public int FirstRow { get; }
    public int LastRow { get; }

    public bool IsEmpty => EndTick <= StartTick || LastRow < FirstRow;
    public int LengthTicks => Math.Max(0, EndTick - StartTick);
    public int RowCount => IsEmpty ? 0 : LastRow - FirstRow + 1;

    /// <summary>
    /// Orders each pair and clamps negatives to zero, so dragging backwards works. An anchor at 300
    /// and a cursor at 100 give ticks 100..300. An equal anchor and cursor tick give an empty
    /// selection.
    /// </summary>
    public static TimeSelection FromDrag(int anchorTick, int cursorTick, int anchorRow, int cursorRow)
    {
        int startTick = Math.Max(0, Math.Min(anchorTick, cursorTick));
        int endTick = Math.Max(0, Math.Max(anchorTick, cursorTick));
        int firstRow = Math.Max(0, Math.Min(anchorRow, cursorRow));
        int lastRow = Math.Max(0, Math.Max(anchorRow, cursorRow));
        return new TimeSelection(startTick, endTick, firstRow, lastRow);
    }

    public static TimeSelection AcrossAllChannels(int anchorTick, int cursorTick, int channelCount)
    {
        if (channelCount <= 0) return None;
        // Covers rows 0 to channelCount-1. A count of zero or less gives the empty selection.
        return FromDrag(anchorTick, cursorTick, anchorRow: 0, cursorRow: channelCount - 1);
    }

    public bool CoversRow(int row) => !IsEmpty && row >= FirstRow && row <= LastRow;
    public bool ContainsTick(int tick) => !IsEmpty && tick >= StartTick && tick < EndTick;

    /// <summary>
    /// Compares raw fields, so two empty selections with different coordinates are unequal.
    /// </summary>
    public bool Equals(TimeSelection other)
        => StartTick == other.StartTick && EndTick == other.EndTick
           && FirstRow == other.FirstRow && LastRow == other.LastRow;

    public override bool Equals(object? obj) => obj is TimeSelection other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(StartTick, EndTick, FirstRow, LastRow);
    public override string ToString() => IsEmpty
        ? "TimeSelection(empty)"
        : $"TimeSelection(ticks {StartTick}..{EndTick}, rows {FirstRow}..{LastRow})";
}

public static class TimeSelectionMath
{
    private const int TicksPerBar = 192;

    /// <summary>
    /// Spans that are empty or only touch count as None. A clip at 0..384 against a selection at
    /// 192..576 sticks out at the head, which gives TrimEnd. A clip at 100..200 inside 0..400 gives
    /// DeleteWhole. A clip that sticks out on both sides gives Split.
    /// </summary>
    public static ClipCut Classify(int clipStartTick, int clipEndTick, int selectionStartTick, int selectionEndTick)
    {
        if (clipEndTick <= clipStartTick || selectionEndTick <= selectionStartTick) return ClipCut.None;
        if (clipEndTick <= selectionStartTick || clipStartTick >= selectionEndTick) return ClipCut.None;

        bool headSticksOut = clipStartTick < selectionStartTick;
        bool tailSticksOut = clipEndTick > selectionEndTick;

        if (headSticksOut && tailSticksOut) return ClipCut.Split;
        if (headSticksOut) return ClipCut.TrimEnd;
        if (tailSticksOut) return ClipCut.TrimStart;
        return ClipCut.DeleteWhole;
    }

    public static ClipCut Classify(LoopClip clip, TimeSelection selection)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (selection.IsEmpty) return ClipCut.None;
        return Classify(
            ClipPlacementMath.EffectiveStartTick(clip),
            ClipPlacementMath.EffectiveEndTick(clip),
            selection.StartTick,
            selection.EndTick);
    }

    /// <summary>
    /// The end bar is rounded up. For ticks 200..400, the start bar is 200/192=1 and the end is
    /// (400+191)/192=3, which gives 2 bars. An empty or reversed span still takes one bar at its
    /// start.
    /// </summary>
    public static (int startBar, int barCount) WholeBarFootprint(int startTick, int endTick)
    {
        if (endTick <= startTick)
            return (Math.Max(0, startTick / TicksPerBar), 1);

        int startBar = Math.Max(0, startTick / TicksPerBar);
        int endExclusiveBar = (endTick + TicksPerBar - 1) / TicksPerBar;
        return (startBar, Math.Max(1, endExclusiveBar - startBar));
    }

    public static int SnapTick(int tick, bool snapToBars)
    {
        if (!snapToBars) return Math.Max(0, tick);
        // Midpoints round away from zero. Tick 287 (1.49 bars) snaps to 192, and tick 288 (1.5
        // bars) snaps to 384. Negative results clamp to zero.
        int barIndex = (int)Math.Round(tick / (double)TicksPerBar, MidpointRounding.AwayFromZero);
        return Math.Max(0, barIndex * TicksPerBar);
    }
}
