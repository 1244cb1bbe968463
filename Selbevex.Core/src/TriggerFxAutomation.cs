using System;

namespace Selbevex.Core;

/// <summary>Persisted on-step automation slot reference.</summary>
public struct TriggerFxRef
{
    /// <summary>0 = none, 1 = unified, 2..13 mirror generic builtin effect order.</summary>
    public int EffectId { get; set; }
    public int Param { get; set; }
}

/// <summary>Four-segment beat automation lane with Fader-equivalent trick fields.</summary>
public sealed class SegmentAutomationLane
{
    /// <summary>
    /// Fixed at four entries, one per quarter of the row; entries start null until CreateDefault
    /// fills them.
    /// </summary>
    public AutomationSegment[] Segments { get; set; } = new AutomationSegment[4];

    /// <summary>
    /// Lane 0 starts at 0.75, lane 3 at 0 and every other lane at 1.
    /// </summary>
    public static float DefaultBaseValue(int laneIndex) => laneIndex switch
    {
        0 => 0.75f,
        3 => 0f,
        _ => 1f
    };

    public static SegmentAutomationLane CreateDefault(int laneIndex)
    {
        float value = DefaultBaseValue(laneIndex);
        var lane = new SegmentAutomationLane();
        for (int i = 0; i < lane.Segments.Length; i++)
            lane.Segments[i] = new AutomationSegment { Start = value, End = value };
        return lane;
    }
}

/// <summary>One quarter of the 16-step row.</summary>
public sealed class AutomationSegment
{
    public float Start { get; set; }
    public float End { get; set; }
    public float AmpStart { get; set; } = 1f;
    public float AmpEnd { get; set; } = 1f;
    public TrickModulator Trick { get; set; } = new();
}

/// <summary>0 none, 1 trill, 2 stutter, 3 wobble; Pos range 0..1 = 0..100%.</summary>
public sealed class TrickModulator
{
    public short Type { get; set; }
    public float Pos { get; set; }
    public float Speed { get; set; } = 4f;
    public float Depth { get; set; } = 1f;
}
