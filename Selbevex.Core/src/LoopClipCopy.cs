/*
 * Duplicates a placement under a fresh Guid and rebuilds its quarter fx and automation arrays, so
 * edits to the copy's collections leave the source's alone. CloneWithNewId copies the plain fields
 * itself, then passes the arrays to CopyQuarterFx and CopyAutomation. CopyAutomation passes each
 * lane to CopyLane, and CopyLane passes each segment's trick to CopyTrick. At each level a null in
 * the source becomes a fresh default instead of staying null.
 */
namespace Selbevex.Core;

/// <summary>Copies a <see cref="LoopClip"/> into a duplicate with a new id.</summary>
public static class LoopClipCopy
{
    /// <summary>The duplicate of <paramref name="source"/> with a new <see cref="LoopClip.Id"/>.</summary>
    /// <remarks>
    ///   <para>The quarter fx chains and automation lanes each clone into a fresh array, so the duplicate never aliases the source's lists; a missing source array yields the defaults.</para>
    /// </remarks>
    public static LoopClip CloneWithNewId(LoopClip source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The Sample goes through its own Clone, while the Guid ids are copied as they are, so the
        // duplicate still names the same pattern, pool loop and pack.
        return new LoopClip
        {
            Id = Guid.NewGuid(),
            Bar = source.Bar,
            LengthBars = source.LengthBars,
            StartTick = source.StartTick,
            LengthTicks = source.LengthTicks,
            PatternId = source.PatternId,
            Sample = source.Sample?.Clone(),
            SampleDefinitionId = source.SampleDefinitionId,
            PackId = source.PackId,
            LoopId = source.LoopId,
            BetterLoopId = source.BetterLoopId,
            Slice = source.Slice,
            ContentOffsetTicks = source.ContentOffsetTicks,
            TempoRatio = source.TempoRatio,
            QuarterTriggerFx = CopyQuarterFx(source.QuarterTriggerFx),
            Automation = CopyAutomation(source.Automation),
        };
    }

    private static List<TriggerFxRef>[] CopyQuarterFx(List<TriggerFxRef>[]? source)
    {
        if (source is null) return LoopClip.NewQuarterFx();
        // The copy keeps the source array's length even when it differs from QuartersPerBar; a
        // null chain becomes an empty list and any other becomes a new list holding the same
        // elements.
        var copy = new List<TriggerFxRef>[source.Length];
        for (var i = 0; i < source.Length; i++)
            copy[i] = source[i] is null ? [] : new List<TriggerFxRef>(source[i]);
        return copy;
    }

    private static SegmentAutomationLane[] CopyAutomation(SegmentAutomationLane[]? source)
    {
        if (source is null) return LoopClip.NewDefaultAutomation();
        var copy = new SegmentAutomationLane[source.Length];
        for (var i = 0; i < source.Length; i++)
            copy[i] = CopyLane(source[i], i);
        return copy;
    }

    private static SegmentAutomationLane CopyLane(SegmentAutomationLane? source, int laneIndex)
    {
        // A null lane, or one with no Segments array, is rebuilt by CreateDefault with its own
        // index, so lane 2 gets lane 2's default.
        if (source?.Segments is null) return SegmentAutomationLane.CreateDefault(laneIndex);
        var lane = new SegmentAutomationLane { Segments = new AutomationSegment[source.Segments.Length] };
        for (var i = 0; i < source.Segments.Length; i++)
        {
            var s = source.Segments[i];
            // A null segment becomes a blank AutomationSegment, keeping the array's length and
            // filling every slot.
            lane.Segments[i] = s is null
                ? new AutomationSegment()
                : new AutomationSegment
                {
                    Start = s.Start,
                    End = s.End,
                    AmpStart = s.AmpStart,
                    AmpEnd = s.AmpEnd,
                    Trick = CopyTrick(s.Trick),
                };
        }
        return lane;
    }

    /// <summary>
    /// A missing trick becomes a new TrickModulator rather than null.
    /// </summary>
    private static TrickModulator CopyTrick(TrickModulator? source) =>
        source is null
            ? new TrickModulator()
            : new TrickModulator { Type = source.Type, Pos = source.Pos, Speed = source.Speed, Depth = source.Depth };
}
