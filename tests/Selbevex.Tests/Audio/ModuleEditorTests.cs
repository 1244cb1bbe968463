/*
 * Tests the editor helpers that turn screen gestures into parameter writes. Response curves are
 * bound to faces through `UiElementSpec` roles, and their `Move`, `Add` and `Remove` calls return
 * writes that the test applies itself. Custom LFO shapes are checked by round-tripping them
 * through `LfoShape` and by hearing one gate a rendered tone. Module footprints are checked by
 * laying out a built module and placing a new module, then testing that no two boxes overlap.
 */
using System.Numerics;
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

/// <summary>The editor helpers: the response-curve binding, custom LFO shapes and module footprints.</summary>
public class ModuleEditorTests
{
    /// <summary>
    /// Builds a face whose single "value" param holds a normalised position inside its display
    /// range. The gains below start at 0.5, the middle of ±18 dB, so every EQ band starts flat.
    /// </summary>
    private static ModuleInstance Face(string name, float value, float min, float max, string type = "ctl.dial") => new()
    {
        ModuleTypeId = type, Name = name, DisplayMin = min, DisplayMax = max, Params = { ["value"] = value },
    };

    [Fact]
    public void Moving_or_adding_a_band_moves_the_curve_with_it()
    {
        // A three-band EQ's faces: low and high shelves with gain and corner, the mid's gain.
        var faces = new[]
        {
            Face("Low", 0.5f, -18f, 18f), Face("Low Hz", 100f / 980f, 20f, 1000f), Face("Mid", 0.5f, -18f, 18f),
            Face("High", 0.5f, -18f, 18f), Face("High Hz", 5f / 19f, 1000f, 20000f),
        };
        // The slots come from the same component list the device holds, so each target's
        // `ComponentSlot` names the face the curve reads and writes.
        var device = new ChainDevice { Components = [.. faces] };
        var slots = PresetMath.ComponentSlots(device.Components);
        var spec = new UiElementSpec { Response = UiElementSpec.ResponseEq3 };
        // Roles are "band.field". Band 2 has only a gain, so the binding has to cope with bands
        // that lack a corner frequency.
        foreach (var (role, face) in new[] { ("1.gain", 0), ("1.freq", 1), ("2.gain", 2), ("3.gain", 3), ("3.freq", 4) })
            spec.Targets.Add(new UiTarget { Role = role, ComponentSlot = slots[faces[face].Id], ParamId = "value" });
        var curve = EqCurveBinding.Resolve(device, spec)!;
        // The curve never changes params itself. It returns (component, param, value) writes, and
        // this helper applies them through the same resolver the UI uses.
        void Apply(List<(string Comp, string Id, float V)> writes)
        {
            foreach (var (comp, id, value) in writes) ModuleUiMath.ResolveComponent(device, comp)!.Params[id] = value;
        }

        // Before any move, the low shelf at 0.5 gain is flat to within ±0.1 dB.
        Assert.InRange(curve.BandResponseDb(0, 40f), -0.1f, 0.1f);
        // Moves band 0 to +9 dB and leaves the two nulls untouched, so the band keeps its corner.
        Apply(curve.Move(0, null, 9f, null));
        Assert.Equal(9f, curve.PointOf(0).Db, 3);
        // Well below the shelf's 100 Hz corner the whole boost shows; well above, almost none.
        Assert.InRange(curve.BandResponseDb(0, 25f), 8f, 9.1f);
        Assert.InRange(curve.BandResponseDb(0, 2000f), -0.1f, 1f);
        // Moving band 0 must write nothing to the mid band's face.
        Assert.Equal(0.5f, faces[2].Params["value"]);

        // A parametric band switched on where the user clicks peaks there at the clicked gain.
        var on = Face("On", 0f, 0f, 1f, "ctl.toggle");
        // A single parametric band that starts switched off ("On" is 0), with Hz and Q at the
        // bottom of their ranges and gain at 0 dB.
        var peq = new ChainDevice { Components = [on, Face("Type", 0f, 0f, 0f, "ctl.selector"), Face("Hz", 0f, 20f, 20000f), Face("Gain", 0.5f, -24f, 24f), Face("Q", 0f, 0.1f, 10f)] };
        var peqSlots = PresetMath.ComponentSlots(peq.Components);
        var peqSpec = new UiElementSpec { Response = UiElementSpec.ResponsePeq };
        foreach (var (field, index) in new[] { ("on", 0), ("type", 1), ("freq", 2), ("gain", 3), ("q", 4) })
            peqSpec.Targets.Add(new UiTarget { Role = "1." + field, ComponentSlot = peqSlots[peq.Components[index].Id], ParamId = "value" });
        var bands = EqCurveBinding.Resolve(peq, peqSpec)!;
        // Add returns the index of the band it switched on, here the first and only one, and hands
        // back the writes through `added`.
        Assert.Equal(0, bands.Add(1000f, 6f, out var added));
        foreach (var (comp, id, value) in added) ModuleUiMath.ResolveComponent(peq, comp)!.Params[id] = value;
        Assert.InRange(bands.BandResponseDb(0, 1000f), 5.8f, 6.2f);
        Assert.InRange(bands.BandResponseDb(0, 50f), -0.2f, 0.2f);
        // Removing the band is one write that sets its "On" toggle back to 0. The other fields
        // keep their values.
        Assert.Equal([(peqSlots[on.Id], "value", 0f)], bands.Remove(0));
    }

    [Fact]
    public void A_custom_lfo_shape_round_trips_and_the_lfo_plays_it()
    {
        var lfo = new ModuleInstance { ModuleTypeId = "mod.lfo", Params = { ["rate"] = 2f } };
        // The points are given out of order and without ends at 0 and 1, so `Write` has to sort
        // them and pin the ends.
        LfoShape.Write(lfo, [new(0.75f, 1f), new(0.2f, 0f), new(1f, 0.3f), new(0.4f, 0.6f)]);
        // Sorted by position, the ends pinned to 0 and 1 at the first point's level.
        List<LfoShape.Point> legal = [new(0f, 0f), new(0.4f, 0.6f), new(0.75f, 1f), new(1f, 0f)];
        Assert.Equal(legal, LfoShape.Read(lfo));
        // Writing back what was read gives the same points, so normalising a shape a second time
        // changes nothing.
        LfoShape.Write(lfo, LfoShape.Read(lfo));
        Assert.Equal(legal, LfoShape.Read(lfo));

        // The LFO gates a tone: silent at the cycle's start, loudest three-quarters through a 2 Hz cycle.
        var osc = Engine.Component("gen.wave");
        var vca = Engine.Component("math.mul");
        var drone = new ChainDevice
        {
            Name = "Drone", Kind = ChainDeviceKind.Effect, Components = { osc, lfo, vca },
            Wires = { Engine.Wire(osc, "out", vca, "a"), Engine.Wire(lfo, "out", vca, "b", 0f, 1f), Engine.Wire(vca, "out", null, "outL") },
        };
        var (song, channel) = Engine.Song(drone, Engine.Notes());
        var left = Engine.RenderBar(song, channel, 0).L;
        // Three-quarters of a 0.5 s cycle is 0.375 s. At the 48,000 frames a second that the echo
        // test's 12,000-frame quarter-second implies, that is frame 18,000, the middle of the loud
        // window.
        Assert.True(Engine.Peak(left, 64, 400) < 3_000);
        Assert.True(Engine.Peak(left, 17_600, 18_400) > 30_000);
    }

    [Fact]
    public void Laid_out_and_newly_placed_modules_do_not_overlap()
    {
        // Half-open box test: boxes that only share an edge do not count as overlapping.
        static bool Overlap((Vector2 Pos, Vector2 Size) a, (Vector2 Pos, Vector2 Size) b) =>
            a.Pos.X < b.Pos.X + b.Size.X && b.Pos.X < a.Pos.X + a.Size.X && a.Pos.Y < b.Pos.Y + b.Size.Y && b.Pos.Y < a.Pos.Y + a.Size.Y;

        var definition = FourTapEchoModule.Build();
        ModuleFootprint.LayOut(definition);
        var boxes = ModuleFootprint.Occupied(definition.Components);
        // Checks every pair once. The failure message names the two components by index, so the
        // boxes are expected in component order.
        for (var i = 0; i < boxes.Count; i++)
            for (var j = i + 1; j < boxes.Count; j++)
                Assert.False(Overlap(boxes[i], boxes[j]), $"{definition.Components[i].Name} and {definition.Components[j].Name}");

        // The new module starts exactly on the first component's spot, so `PlaceClear` has to move
        // it.
        var added = new ModuleInstance { ModuleTypeId = "fx.delay", EditorX = definition.Components[0].EditorX, EditorY = definition.Components[0].EditorY };
        ModuleFootprint.PlaceClear(added, definition.Components);
        var box = (new Vector2(added.EditorX, added.EditorY), ModuleFootprint.Of(added));
        Assert.All(boxes, other => Assert.False(Overlap(box, other)));
    }
}
