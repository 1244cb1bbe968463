using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Exact-beat sampling helpers for automation lanes. The renderer asks for one value per audio
/// block, keyed by the block's <i>sample‑derived</i> beat position; these helpers interpolate a
/// lane at that beat and fall back to the live parameter value (static knob position) when a lane
/// carries no points at all.
/// </summary>
public static class AutomationLaneSampling
{
    /// <summary>
    /// Value the lane holds immediately at the start of the song, before its first point lands:
    /// the first point's value when the lane has points, else the live parameter value.
    /// </summary>
    public static float ValueAtStart(AutomationLane? lane, float parameterValue)
    {
        if (lane is not null && lane.Points.Count > 0)
            return lane.Points[0].Value;
        return parameterValue;
    }

    /// <summary>
    /// Value the lane holds at the very end of the song: its last point's value when the lane has
    /// points, else the live parameter value.
    /// </summary>
    public static float ValueAtEnd(AutomationLane? lane, float parameterValue)
    {
        if (lane is not null && lane.Points.Count > 0)
            return lane.Points[^1].Value;
        return parameterValue;
    }

    /// <summary>
    /// True when a lane's first point lands after beat&nbsp;0 (or it has no points at all), so the
    /// module is held at its <see cref="ValueAtStart"/> from beat&nbsp;0.
    /// </summary>
    public static bool NeedsStartGhost(AutomationLane? lane)
        => lane is not null && (lane.Points.Count == 0 || lane.Points[0].Beats > 0);

    /// <summary>
    /// True when a lane's last point lands before the song's end (or it has no points at all), so the
    /// final value holds instead of the lane dropping back to the parameter at whatever beat its
    /// points happen to end on.
    /// </summary>
    public static bool NeedsEndGhost(AutomationLane? lane, double songEndBeats)
        => lane is not null && (lane.Points.Count == 0 || lane.Points[^1].Beats < songEndBeats);

    /// <summary>
    /// Value of a lane's points at <paramref name="beat"/> (hold before the first point, zero when
    /// empty, curve interpolation within segments and hold of the last value after the last
    /// point). <paramref name="cursor"/> is the caller‑owned point cursor: blocks are sampled in
    /// monotonically increasing beat order (with rare rewinds), so the walk from the previous
    /// segment is amortized O(1) instead of a fresh linear scan per block.
    /// </summary>
    public static float PointValueAt(List<AutomationPoint> points, double beat, ref int cursor)
    {
        var n = points.Count;
        if (n == 0)
            return 0f;
        // Resets when the cursor is past the list, which happens if the list shrank, or when the
        // previous point is after the beat, meaning sampling moved backwards.
        if (cursor > n || (cursor > 0 && points[cursor - 1].Beats > beat))
            cursor = 0; // rewind (loop restart / new region) — rare, so the rescan stays off the hot path
        // Uses <= so a point lying exactly on the beat counts as passed and becomes the segment
        // start, which gives t = 0.
        while (cursor < n && points[cursor].Beats <= beat)
            cursor++;
        if (cursor == 0)
            return points[0].Value;
        if (cursor == n)
            return points[^1].Value;
        var a = points[cursor - 1];
        var b = points[cursor];
        // Duplicate point beats cannot divide by zero here, because the walk above skips every
        // point at or before the beat, so b.Beats > beat >= a.Beats and t lies in [0, 1). Points
        // at beats 4 and 8 sampled at beat 5 give t = 0.25.
        var t = (float)((beat - a.Beats) / (b.Beats - a.Beats));
        return AutomationCurve.Between(a, b, t);
    }

    /// <summary>
    /// Combines an automation lane's points with its trick regions at a given beat. The trick
    /// regions add their deltas on top of the point value; lanes with a non-direct transform
    /// clamp the combined offset and route it through the lane's transform.
    /// </summary>
    public static float SampleAt(AutomationLane lane, double beat, ref int regionCursor)
    {
        // Only the region cursor persists between calls, so each call walks the points from the
        // first one.
        var cursor = 0; // point lookup starts from a fresh cursor on every call
        var pointOffset = PointValueAt(lane.Points, beat, ref cursor);
        var regionOffset = TrickPhase.SampleRegions(lane.TrickRegions, ref regionCursor, beat);
        if (lane.Transform != LaneTransform.Direct)
        {
            // The transform only ever sees a combined offset clamped to 0..1. Direct lanes return
            // the raw sum, which can leave that range.
            var combined = Math.Clamp(pointOffset + regionOffset, 0f, 1f);
            return ChannelModuleGraph.ApplyLaneTransform(lane.Transform, combined);
        }
        return pointOffset + regionOffset;
    }
}
