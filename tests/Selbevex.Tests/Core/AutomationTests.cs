/*
 * Tests automation recording and lane math. An AutomationPass collects takes from touches and
 * ticks, and BuildEdit turns them into one composite edit, or null when nothing was recorded. The
 * second test covers curve shapes, thinning, region copy and paste with trick regions, value
 * transforms, the clipboard ring and pitch-bend curves.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class AutomationTests
{
    /// <summary>
    /// Builds a point with Curve shape and zero curve unless the caller says otherwise.
    /// </summary>
    private static AutomationPoint P(double beats, float value, AutomationShape shape = AutomationShape.Curve, float curve = 0)
        => new() { Beats = beats, Value = value, Shape = shape, Curve = curve };

    [Fact]
    public void A_recorded_pass_builds_one_edit_that_keeps_untouched_shapes_and_undoes_exactly()
    {
        var song = SongFiles.Rich();
        var lead = song.Channels[1];
        var osc = Guid.NewGuid();
        var cutoff = new AutomationLane { ModuleInstanceId = osc, ParamId = "cutoff", Points = [P(0, 0.1f, AutomationShape.Hold), P(4, 0.5f, AutomationShape.Curve, 0.75f), P(12, 0.9f, AutomationShape.SCurve), P(16, 0.2f)] };
        lead.AutomationLanes.Add(cutoff);

        var pass = new AutomationPass();
        var target = new AutomationTarget(lead.Id, osc, "cutoff");
        var fresh = new AutomationTarget(lead.Id, osc, "resonance");
        pass.Touch(target, AutomationMode.Off, 0.7f, 0.3f, 5, 0, cutoff.Points);
        // A touch in Off mode records nothing.
        Assert.True(pass.IsEmpty);
        pass.Touch(target, AutomationMode.Latch, 0.7f, 0.3f, 6, 0, cutoff.Points);
        pass.Touch(fresh, AutomationMode.Write, 0, 0.4f, 6, 0, null);
        pass.Tick(7, pointerDown: false, 100);
        pass.SetValue(target, 0.6f);
        pass.Tick(8, pointerDown: false, 400);   // the write take has been released for 250 ms: its run ends
        pass.Tick(9, pointerDown: false, 500);
        pass.Finish(10);
        Assert.Equal((true, false, false), (pass.Takes[0].LaneExisted, pass.Takes[1].LaneExisted, pass.Takes[0].IsRecording));
        // A touch take's run ends on release, as a write take's does; only latch holds on.
        var touch = new AutomationPass();
        touch.Touch(fresh, AutomationMode.Touch, 0, 0.5f, 1, 0, null);
        touch.Tick(2, pointerDown: false, 300);
        Assert.False(touch.Takes[0].IsRecording);

        // There is one edit for each take: the existing cutoff lane and the new resonance lane.
        var edit = pass.BuildEdit(song, _ => 0.01f);
        Assert.Equal(("record automation", 2), (edit.Description, edit.Edits.Count));
        SongFiles.AppliesAndReverts(song, edit, _ =>
        {
            var recorded = lead.AutomationLanes.Single(l => l.ParamId == "cutoff").Points;
            // The latch run from 6 to 10 sits between the lane's own values at those beats (0.6 at
            // 6, 0.8 at 10). The points at 4 and 12 keep their shapes, and the point at 4 keeps
            // its 0.75 curve.
            Assert.Equal([(0.0, 0.1f, AutomationShape.Hold), (4, 0.5f, AutomationShape.Curve), (6, 0.6f, AutomationShape.Curve), (6, 0.3f, AutomationShape.Curve),
                    (7, 0.3f, AutomationShape.Curve), (8, 0.6f, AutomationShape.Curve), (10, 0.6f, AutomationShape.Curve), (10, 0.8f, AutomationShape.Curve), (12, 0.9f, AutomationShape.SCurve), (16, 0.2f, AutomationShape.Curve)],
                recorded.Select(p => (p.Beats, MathF.Round(p.Value, 3), p.Shape)));
            Assert.Equal(0.75f, recorded[1].Curve);
            // The write take on a fresh lane starts at 0, jumps to 0.4, and ends where its run
            // stopped at beat 8.
            Assert.Equal([(6.0, 0f), (6, 0.4f), (8, 0.4f)], lead.AutomationLanes.Single(l => l.ParamId == "resonance").Points.Select(p => (p.Beats, p.Value)));
        });
        Assert.Null(new AutomationPass().BuildEdit(song, _ => 0));
    }

    [Fact]
    public void Curves_thinning_regions_clipboard_transforms_and_bends_follow_their_rules()
    {
        // Curve shapes and presets.
        Assert.Equal((0f, 1f, 0.5f), (AutomationCurve.Shape(0.9f, AutomationShape.Hold, 0), AutomationCurve.Shape(1, AutomationShape.Hold, 0), AutomationCurve.Shape(0.5f, AutomationShape.SCurve, 0)));
        Assert.Equal(0.095f, AutomationCurve.MidFraction(P(0, 0, AutomationShape.Curve, 0.75f)), 3);
        // A midpoint of 0.49 is close enough to linear to give no curve.
        Assert.Equal((0.366f, 0f), (AutomationCurve.CurveForMidpoint(0.25f), AutomationCurve.CurveForMidpoint(0.49f)), new FloatTupleComparer());
        Assert.Equal(-0.282f, AutomationCurve.CurveForDrag(0, 0.5f, 0.5f, 0.1f).Value, 3);
        Assert.Null(AutomationCurve.CurveForDrag(1, 1, 0.5f, 0.1f));
        Assert.Equal(AutomationShapePreset.Exponential, AutomationCurve.PresetOf(P(0, 0, AutomationShape.Curve, AutomationCurve.Of(AutomationShapePreset.Exponential).Curve)));
        var points = new List<AutomationPoint> { P(0, 0), P(2, 1), P(4, 0) };
        // Only index 0 changes. Index 2 is the last point, and −1 is out of range, so both are
        // left as they were.
        var shaped = AutomationCurve.WithShape(points, [0, 2, -1], AutomationShape.Hold, 0.5f);
        Assert.Equal([AutomationShape.Hold, AutomationShape.Curve, AutomationShape.Curve], shaped.Select(p => p.Shape));
        Assert.Equal([(2.0, 0f)], AutomationCurve.InnerVertices(shaped[0], shaped[1], 8));
        Assert.Equal((1, -1), (AutomationCurve.SegmentAt(points, 3), AutomationCurve.SegmentAt(points, 4)));

        // Thinning and overlaying a run.
        Assert.Equal([0.0, 1, 2], AutomationPass.Thin([P(0, 0), P(1, 0.8f), P(2, 1)], 0.1f).Select(p => p.Beats));
        Assert.Equal([0.0, 3], AutomationPass.Thin([P(0, 0), P(1, 1), P(2, 2), P(3, 3)], 0).Select(p => p.Beats));
        Assert.Equal((0.5f, 0f), (AutomationPass.ValueAt(points, 1), AutomationPass.ValueAt([], 1)));
        bool empty = true;
        // On an empty lane, the run is prefixed with the given start value 0.3 at its first beat.
        Assert.Equal([(1.0, 0.3f), (1, 0.6f), (2, 0.6f)], AutomationPass.Overlay([], [P(1, 0.6f), P(2, 0.6f)], 0.3f, false, ref empty).Select(p => (p.Beats, p.Value)));

        // Region copy and paste across ranges, with the trick layer.
        var lane = new AutomationLane { Points = [P(0, 2), P(4, 2.5f, AutomationShape.SCurve), P(8, 5), P(12, 10)], TrickRegions = [new TrickRegion { StartBeats = 2, EndBeats = 6 }] };
        var snippet = AutomationRegion.Copy(lane, 8, 4, 0, 10, "Cutoff");
        Assert.Equal(("Cutoff · 1 bar", 4.0), (snippet.Name, snippet.LengthBeats));
        // The copied span is beats 4 to 8. Its values 2.5 and 5 in the 0..10 range normalise to
        // 0.25 and 0.5. The trick region 2..6 crops to 4..6 and is stored from 0 as 0..2.
        Assert.Equal([0.25f, 0.5f], snippet.NormalisedValues);
        Assert.Equal([AutomationShape.SCurve, AutomationShape.Curve], snippet.Points.Select(p => p.Shape));
        Assert.Equal([(0.0, 2.0)], snippet.TrickRegions.Select(t => (t.StartBeats, t.EndBeats)));
        var pasted = AutomationRegion.Paste(new AutomationLane { Points = [P(0, 150), P(20, 150)] }, snippet, 10, 100, 200);
        // Pasting at 10 into the 100..200 range maps 0.25 to 125 and 0.5 to 150, at beats 10 and
        // 14.
        Assert.Equal([(0.0, 150f), (10, 125), (14, 150), (20, 150)], pasted.Select(p => (p.Beats, p.Value)));
        // The pasted trick lands at 4..6, and the existing 2..6 is cut back to 2..4.
        Assert.Equal([(2.0, 4.0), (4, 6)], AutomationRegion.PasteTricks(lane, snippet, 4).Select(t => (t.StartBeats, t.EndBeats)));
        Assert.Equal([0.0, 12], AutomationRegion.Clear(lane, 8, 4).Select(p => p.Beats).Where(b => b != 8));
        // Indices 1 and 3 select the points at 4 and 12, rebased to 0 and 8. Index 9 is out of
        // range, and the repeated 1 adds nothing.
        Assert.Equal([0.0, 8], AutomationRegion.CopySelected(lane, [3, 1, 9, 1], 0, 10, "").Points.Select(p => p.Beats));
        var gain = new AutomationLane { Transform = LaneTransform.LegacyGain, Points = [P(0, 0.5f)] };
        Assert.Equal(AutomationRegion.Copy(gain, 0, 1, 0, 2, "").Points[0].Value, LaneTransformMath.ToParam(LaneTransform.LegacyGain, 0.5f));
        Assert.Equal(0.5f, LaneTransformMath.ToRaw(LaneTransform.LegacyGain, LaneTransformMath.ToParam(LaneTransform.LegacyGain, 0.5f)), 5);
        Assert.Equal((1f, 0f, 0.3f), (LaneTransformMath.ToParam(LaneTransform.LegacyFilterAmount, 0), LaneTransformMath.ToRaw(LaneTransform.LegacyGain, -1), LaneTransformMath.ToParam(LaneTransform.None, 0.3f)));

        // The clipboard ring: newest first, unlocked slots capped, locked ones persisted.
        var ring = new AutomationClipboard();
        for (int i = 0; i < 14; i++) ring.Push(new AutomationSnippet { Name = "s" + i, Locked = i == 0 });
        // Fourteen pushes leave 13 slots, with the newest first. Locked s0 survives at the end.
        Assert.Equal((13, "s13", "s0"), (ring.Slots.Count, ring.Active.Name, ring.Slots[^1].Name));
        Assert.True(ring.SetActive(12));
        // The 12 unlocked slots are removed, leaving locked s0 as the active slot. Only locked
        // slots are persisted.
        Assert.Equal((12, "s0"), (ring.ClearUnlocked(), ring.Active.Name));
        var restored = new AutomationClipboard();
        restored.Load(ring.ToPersist());
        Assert.Equal(["s0"], restored.Slots.Select(s => s.Name));

        // Bends: the eased curve, a clamped segment drag and the playback table.
        var bend = new List<BendVertex> { new() { Beats = 0, Semitones = 0 }, new() { Beats = 1, Semitones = 2, Curvature = 1 }, new() { Beats = 2, Semitones = 0 } };
        Assert.Equal((0f, 1f, 2f, 0f), (BendCurve.Offset(bend, -1), BendCurve.Offset(bend, 0.5), BendCurve.Offset(bend, 1), BendCurve.Offset(bend, 3)));
        // The curvature on the middle vertex bends the second segment above its straight midpoint
        // of 1.
        Assert.True(BendCurve.Offset(bend, 1.5) > 1f);
        var moved = BendCurve.MoveSegment(bend, 0, 5, 1, 2);
        // Moving the first segment raises both of its vertices by one semitone. The second vertex
        // stops at 1.99, just short of the next vertex at 2. The source list is left unchanged.
        Assert.Equal([(0.0, 1f), (1.99, 3f), (2.0, 0f)], moved.Select(v => (Math.Round(v.Beats, 6), v.Semitones)));
        Assert.Equal(2f, bend[1].Semitones);
        Assert.Equal((129, 0f, 0f), (BendCurve.Sample(bend, 2).Length, BendCurve.Sample(bend, 2)[^1], BendCurve.Sample(bend, 2)[0]));
        Assert.Equal((2, 4097), (BendCurve.SegmentAt([.. bend, new() { Beats = 3 }], 2.5), BendCurve.Sample(bend, 200).Length));
        Assert.Equal((60f, 62f), BendCurve.SoundingRange(new Note { Pitch = 60, Bend = bend }));
    }

    private sealed class FloatTupleComparer : IEqualityComparer<(float, float)>
    {
        /// <summary>
        /// The tolerance is 1e-3. The constant hash makes every comparison go through Equals.
        /// </summary>
        public bool Equals((float, float) a, (float, float) b) => Math.Abs(a.Item1 - b.Item1) < 1e-3 && Math.Abs(a.Item2 - b.Item2) < 1e-3;
        public int GetHashCode((float, float) obj) => 0;
    }
}
