using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>A placement of a loop inside a part.</summary>
/// <remarks>
///   <para>
///   The placement is a thin reference: <see cref="LoopId"/> names the pool loop. Each
///   instance carries only the per-placement authoring state (position, length, quarter fx,
///   automation).
///   </para>
/// </remarks>
public sealed class LoopClip
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The 1-based bar the placement starts at.</summary>
    public int Bar { get; set; }

    /// <summary>The placement's length in bars.</summary>
    public int LengthBars { get; set; } = 1;

    /// <summary>
    ///   The position the placement starts at, in ticks — each bar
    ///   <see cref="TicksPerBar"/> long.
    /// </summary>
    /// <remarks>
    ///   Negative reads as unset.
    /// </remarks>
    public int StartTick { get; set; } = -1;

    /// <summary>
    ///   The placement's length in ticks, so a placement may run to any length, not
    ///   only whole bars.
    /// </summary>
    /// <remarks>
    ///   Negative reads as unset.
    /// </remarks>
    public int LengthTicks { get; set; } = -1;

    /// <summary>The resize mode of older placements, stored under its old JSON name.</summary>
    [JsonPropertyName("ResizeMode")]
    public int LegacyResizeMode { get; set; } = 1;

    /// <summary>
    ///   Shifts the placement's content this many ticks, with the placement itself
    ///   where it was.
    /// </summary>
    public int ContentOffsetTicks { get; set; }

    /// <summary>
    ///   The playback speed of the placement's sample relative to its original,
    ///   1.0 being the original speed.
    /// </summary>
    public double TempoRatio { get; set; } = 1.0;

    /// <summary>The loop slice backing this placement, or -1 when unset.</summary>
    public int Slice { get; set; } = -1;

    /// <summary>The sample this placement plays.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SampleClipSource? Sample { get; set; }

    /// <summary>The loaded sample definition this placement plays, if any.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SampleDefinitionId { get; set; }

    /// <summary>The sample pack the placed sample comes from, if any.</summary>
    public Guid? PackId { get; set; }

    /// <summary>The pattern this placement took its content from, if any.</summary>
    public Guid? PatternId { get; set; }

    /// <summary>The pool loop this placement plays, if any.</summary>
    public Guid? LoopId { get; set; }

    /// <summary>The user-chosen better loop linked to this placement's loop, if any.</summary>
    public Guid? BetterLoopId { get; set; }

    /// <summary>TriggerFx chain per 1-bar quarter of the placement.</summary>
    public List<TriggerFxRef>[] QuarterTriggerFx { get; set; } = NewQuarterFx();

    /// <summary>Segmented automation lanes for the placement.</summary>
    public SegmentAutomationLane[] Automation { get; set; } = NewDefaultAutomation();

    /// <summary>Quarters in one bar of a placement.</summary>
    public const int QuartersPerBar = 4;

    /// <summary>Automation lanes a placement carries.</summary>
    public const int AutomationLaneCount = 4;

    /// <summary>
    /// Makes one separate empty chain per quarter, so chains are never shared between quarters.
    /// With 192 ticks per bar, each quarter spans 48 ticks.
    /// </summary>
    public static List<TriggerFxRef>[] NewQuarterFx()
    {
        var arr = new List<TriggerFxRef>[QuartersPerBar];
        for (var q = 0; q < QuartersPerBar; q++) arr[q] = new List<TriggerFxRef>();
        return arr;
    }

    /// <summary>
    /// Lane i takes the defaults for index i, so a lane's position in the array decides its
    /// defaults.
    /// </summary>
    public static SegmentAutomationLane[] NewDefaultAutomation()
    {
        var lanes = new SegmentAutomationLane[AutomationLaneCount];
        for (var i = 0; i < AutomationLaneCount; i++)
            lanes[i] = SegmentAutomationLane.CreateDefault(i);
        return lanes;
    }

    /// <summary>
    /// Kept public and parameterless so JSON deserialization and object initializers can build a
    /// clip.
    /// </summary>
    public LoopClip() { }

    /// <summary>
    /// Reports whether the placement carries any authoring beyond defaults. Null chains, lanes,
    /// segment arrays and segments count as empty.
    /// </summary>
    public bool HasAnyTriggerFxOrAutomation()
    {
        // Only the first QuartersPerBar chains are read, whatever the array length.
        for (var q = 0; q < QuartersPerBar; q++)
            if (QuarterTriggerFx[q] != null && QuarterTriggerFx[q].Count > 0) return true;

        for (var lane = 0; lane < Automation.Length; lane++)
        {
            // Each lane is compared against its own default base value, not a shared one.
            var baseValue = SegmentAutomationLane.DefaultBaseValue(lane);
            var segments = Automation[lane]?.Segments;
            if (segments is null) continue;
            foreach (var segment in segments)
            {
                if (segment is null) continue;
                // A 0.001 tolerance means a start or end within 0.001 of the base still reads as
                // default. For example, base plus 0.0005 is unset, while base plus 0.002 counts as
                // set.
                if (Math.Abs(segment.Start - baseValue) > 0.001f || Math.Abs(segment.End - baseValue) > 0.001f)
                    return true;
                // A trick whose type is None counts as unset, even on a segment sitting at the
                // base value.
                if (segment.Trick is not null && segment.Trick.Type != 0)
                    return true;
            }
        }
        return false;
    }

    /// <summary>Ticks in one bar of a placement.</summary>
    public const int TicksPerBar = 192;
}
