/*
 * Walks a small device graph through panel binding, group visibility, editor geometry, layout
 * expansion and graph layout. It then checks a port-count edit and the category, unit and
 * transfer-curve helpers. The first test builds one ChainDevice in which a knob drives an
 * oscillator's cutoff (scaled to 100..300) and also feeds a quantizer, and the quantizer drives
 * the oscillator's detune. Later assertions reuse that graph and depend on state left by earlier
 * ones, such as the knob's moved position and the hidden set after a toggle. The port-count test
 * runs one edit inside SongFiles.AppliesAndReverts.
 */
using System.Numerics;
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class PanelMathTests
{
    [Fact]
    public void Panel_binds_reads_groups_and_lays_out_a_device_graph()
    {
        var osc = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Osc", Params = { ["cutoff"] = 0.2f } };
        var knob = new ModuleInstance { ModuleTypeId = "ctl.knob", Params = { ["value"] = 0.5f } };
        var quant = new ModuleInstance { ModuleTypeId = "math.quantize", Params = { ["steps"] = 5 } };
        var host = new ModuleInstance { ModuleTypeId = "fx.chain", Chain = [new ChainDevice(), new ChainDevice()] };
        // A slot name is the type id plus the index among components of that type, in list order.
        // So osc is gen.wave#0 and "Sub", at the end, is gen.wave#1.
        var device = new ChainDevice { Components = [osc, knob, quant, host, new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Sub" }] };
        device.Wires.Add(new Wire { FromModuleId = knob.Id, ToModuleId = osc.Id, ToPortId = "cutoff", ScaleMin = 100, ScaleMax = 300 });
        device.Wires.Add(new Wire { FromModuleId = knob.Id, ToModuleId = quant.Id, ToPortId = "in" });
        device.Wires.Add(new Wire { FromModuleId = quant.Id, ToModuleId = osc.Id, ToPortId = "detune" });

        // Binding: slots, wired inputs (scaled, quantised), reads.
        Assert.Same(osc, ModuleUiMath.ResolveComponent(device, "gen.wave#0"));
        Assert.Equal("ctl.knob#0", ModuleUiMath.SlotOf(device, knob.Id));
        // The knob's 0.5 is mapped into ScaleMin..ScaleMax: 100 + 0.5 × (300 − 100) = 200.
        Assert.Equal(200f, ModuleUiMath.ResolveInput(device, osc, "cutoff", -1));
        // Detune arrives through the quantizer with 5 steps and is expected to stay 0.5. A port
        // with no wire returns the fallback of -1.
        Assert.Equal(0.5f, ModuleUiMath.ResolveInput(device, osc, "detune", -1));
        Assert.Equal(-1f, ModuleUiMath.ResolveInput(device, osc, "gain", -1));
        // A quantizer wired into its own input reads its own "in" there.
        var loop = new ModuleInstance { ModuleTypeId = "math.quantize", Params = { ["steps"] = 5, ["in"] = 0.6f } };
        var looped = new ChainDevice { Components = [loop] };
        looped.Wires.Add(new Wire { FromModuleId = loop.Id, ToModuleId = loop.Id, ToPortId = "in" });
        // The self-wired quantizer turns its own "in" of 0.6 into 0.5 rather than following the
        // wire back into itself.
        Assert.Equal(0.5f, ModuleUiMath.ResolveInput(looped, loop, "in", -1));
        var knobSpec = new UiElementSpec { Kind = UiElementKind.Knob, ComponentSlot = "gen.wave#0", ParamId = "cutoff", GroupId = "filter" };
        // A knob reads its bound param. The same slot and param on a Panel spec return the
        // fallback 9 instead.
        Assert.Equal(0.2f, ModuleUiMath.ReadValue(device, knobSpec, 9));
        Assert.Equal(9f, ModuleUiMath.ReadValue(device, new UiElementSpec { Kind = UiElementKind.Panel, ComponentSlot = "gen.wave#0", ParamId = "cutoff" }, 9));
        // A spectroscope binds by role through Targets rather than through ComponentSlot.
        var scope = new UiElementSpec { Kind = UiElementKind.Spectroscope, Targets = [new UiTarget { Role = "in", ComponentSlot = "ctl.knob#0" }] };
        Assert.Same(knob, ModuleUiMath.ResolveTarget(device, scope, "in"));
        Assert.True(ModuleUiMath.IsMultiTargetKind(scope.Kind));

        // Groups: exclusive tabs start on the first page and switch as a radio group.
        var pageA = new UiElementSpec { Kind = UiElementKind.GroupToggle, GroupId = "tabs", TargetGroupId = "osc", Exclusive = true };
        var pageB = new UiElementSpec { Kind = UiElementKind.GroupToggle, GroupId = "tabs", TargetGroupId = "filter", Exclusive = true };
        var layout = new ModuleUiLayout { Width = 400, Height = 300, Elements = [pageA, pageB, knobSpec], TargetTypeId = PresetMath.ResolveTargetTypeId(device) };
        // Only the first exclusive page starts shown, so "filter" begins hidden and knobSpec,
        // which is in that group, is invisible.
        var hidden = ModuleUiMath.InitialHiddenGroups(layout);
        Assert.Equal(["filter"], hidden);
        Assert.False(ModuleUiMath.IsVisible(knobSpec, hidden));
        // Activating pageB hides the other exclusive page "osc" and shows "filter". The hidden set
        // is changed in place.
        ModuleUiMath.ApplyGroupToggle(layout, pageB, hidden);
        Assert.Equal(["osc"], hidden);
        Assert.True(ModuleUiMath.IsToggleActive(pageB, hidden));
        // AllGroups collects both GroupId and TargetGroupId values and returns them sorted.
        Assert.Equal(["filter", "osc", "tabs"], ModuleUiMath.AllGroups(layout));
        Assert.True(ModuleUiMath.Matches(layout, device));

        // Geometry: snap, clamp, hit-test order, z-order, fit, colours, new specs.
        ModuleUiMath.MoveTo(knobSpec, layout, 398, -5);
        Assert.Equal((336f, 0f), (knobSpec.X, knobSpec.Y));
        // Width 200 starting at x 336 is cut to the 64 units left before the right edge (400 −
        // 336). Height 3 is raised to 12.
        ModuleUiMath.ResizeTo(knobSpec, layout, 200, 3);
        Assert.Equal((64f, 12f), (knobSpec.Width, knobSpec.Height));
        // PageA is moved under the point (350, 5). KnobSpec is hit first until BringToFront puts
        // pageA on top. Passing "tabs", pageA's group, as hidden makes the hit test skip it again.
        pageA.X = 340;
        Assert.Same(knobSpec, ModuleUiMath.HitTest(layout, 350, 5));
        ModuleUiMath.BringToFront(layout, pageA);
        Assert.Same(pageA, ModuleUiMath.HitTest(layout, 350, 5));
        Assert.Same(knobSpec, ModuleUiMath.HitTest(layout, 350, 5, ["tabs"]));
        // The scale is the smaller of 1200 / 400 = 3 and 600 / 300 = 2.
        Assert.Equal(2f, ModuleUiMath.FitScale(layout, 1200, 600));
        // ParseColor trims its input and reads #RRGGBB with alpha FF. The three-digit form returns
        // the fallback 7. FormatColor drops the 0x80 alpha byte.
        Assert.Equal((0x102030FFu, 7u, "#102030"), (ModuleUiMath.ParseColor(" #102030", 7), ModuleUiMath.ParseColor("#123", 7), ModuleUiMath.FormatColor(0x10203080)));
        // Position 9, 11 comes back as 8, 12, the nearest multiples of 4. A new label has width
        // 160.
        var label = ModuleUiMath.NewSpec(UiElementKind.Label, 9, 11);
        Assert.Equal((8f, 12f, 160f, "Label"), (label.X, label.Y, label.Width, label.Label));

        // Expansion of panels, "$Name" slots and chain cards.
        var panel = new UiElementSpec { Kind = UiElementKind.Panel, X = 100, Y = 50, Children = [new UiElementSpec { X = 10, Y = 5, ComponentSlot = "$sub" }] };
        var expanded = ModuleUiExpand.Expand(new ModuleUiLayout { Elements = [panel] });
        Assert.Equal((110f, 55f), (expanded[1].Spec.X, expanded[1].Spec.Y));
        // "$sub" matches the component named "Sub" regardless of case and becomes its slot. An
        // unknown name is returned unchanged.
        Assert.Equal("gen.wave#1", ModuleUiExpand.Rebase(expanded[1].Spec, device).ComponentSlot);
        Assert.Equal("$nope", ModuleUiExpand.ResolveSlot("$nope", device));
        // An empty third argument picks the first fx.chain, which is occurrence 0.
        var (chain, occurrence) = ModuleUiChain.Resolve(device, "fx.chain", "");
        Assert.Equal((host, 0), (chain, occurrence));
        // Cards of height 60 with a gap of 8 sit at 0 and 68. The content height is 2 × (60 + 8) +
        // 20 = 156.
        Assert.Equal([0f, 68f], ModuleUiChain.Cards(chain, 60, 8).Select(c => c.Y));
        Assert.Equal(156f, ModuleUiChain.ContentHeight(chain, 60, 8, 20));

        // Graph editor: columns follow the wires, nothing overlaps, controls attach to their targets.
        var positions = ModuleLayoutMath.ComputeLayout(device.Components, device.Wires, 1000, 800);
        var columns = ModuleLayoutMath.AssignColumns(device.Components, device.Wires);
        // Columns follow the wire direction: knob feeds quant and quant feeds osc.
        Assert.True(columns[knob.Id] < columns[quant.Id] && columns[quant.Id] < columns[osc.Id]);
        Assert.True(positions[knob.Id].X < positions[osc.Id].X);
        // Every node is measured at the default size, so this checks that no two placed nodes
        // overlap.
        var rects = positions.Values.Select(p => (p, new Vector2(ModuleLayoutMath.DefaultNodeWidth, ModuleLayoutMath.DefaultNodeHeight))).ToList();
        Assert.Empty(ModuleLayoutMath.Overlaps(rects));
        // A 186 × 130 node at y 100 covers 100..230, so the requested spot at y 120 is taken. The
        // free spot returned is y 250, below it.
        Assert.Equal(new Vector2(0, 250), ModuleLayoutMath.FindFreeSpot([(new Vector2(0, 100), new Vector2(186, 130))], new Vector2(0, 120), new Vector2(186, 130)));
        // The knob attaches to osc, which it drives through a scaled wire, and not to quant.
        Assert.Equal(osc.Id, StackMath.AttachControls(device.Components, device.Wires)[knob.Id]);
        Assert.Same(knob, StackMath.ControlDriving(osc.Id, "cutoff", device.Components, device.Wires));
        // Detune is driven by quant rather than by a control, so no driving control is found.
        Assert.Null(StackMath.ControlDriving(osc.Id, "detune", device.Components, device.Wires));
        // The knob drops out of the chain order. Quant comes before osc, and the unwired host and
        // Sub keep their list order.
        Assert.Equal([quant, osc, host, device.Components[4]], StackMath.OrderChain(device.Components, device.Wires));
    }

    [Fact]
    public void A_port_count_change_renames_drops_and_rewires_a_module_as_one_undo_step()
    {
        var song = SongFiles.Rich();
        var lead = song.Channels[1];
        // The expected Params show that PortUnits.CountParam(true) is "ports.in". InPanelPorts
        // deliberately lists gain3 before gain2.
        var mixer = new ModuleInstance { ModuleTypeId = "util.mix", Params = { [PortUnits.CountParam(true)] = 3, ["gain2"] = 0.5f, ["gain3"] = 0.7f }, InPanelPorts = ["gain3", "gain2"] };
        lead.Modules.Add(mixer);
        // Wire sources are random ids, because only the target port matters here.
        lead.Wires.Add(new Wire { FromModuleId = Guid.NewGuid(), ToModuleId = mixer.Id, ToPortId = "in3" });
        lead.Wires.Add(new Wire { FromModuleId = Guid.NewGuid(), ToModuleId = mixer.Id, ToPortId = "in2" });
        lead.AutomationLanes.Add(new AutomationLane { ModuleInstanceId = mixer.Id, ParamId = "gain3", Points = [new AutomationPoint { Value = 0.7f }] });

        // The second input goes; the third moves down into its place.
        var change = new PortUnitChange { CountParam = PortUnits.CountParam(true), ToCount = 2, Removed = ["gain2", "in2"], Renames = new Dictionary<string, string> { ["gain3"] = "gain2", ["in3"] = "in2" } };
        SongFiles.AppliesAndReverts(song, new ChangePortUnitsEdit(lead.Id, null, mixer.Id, change), _ =>
        {
            // Gain2's 0.5 is dropped, gain3's 0.7 moves to gain2, and the count becomes 2.
            Assert.Equal(new Dictionary<string, float> { ["ports.in"] = 2, ["gain2"] = 0.7f }, mixer.Params);
            // Gain2 is removed from the panel list and gain3 is renamed, leaving one entry.
            Assert.Equal(["gain2"], mixer.InPanelPorts);
            Assert.Equal("in2", lead.Wires.Single(w => w.ToModuleId == mixer.Id).ToPortId);
            Assert.Equal("gain2", lead.AutomationLanes.Single(l => l.ModuleInstanceId == mixer.Id).ParamId);
        });
    }

    [Fact]
    public void Categories_units_and_transfer_curves_follow_their_rules()
    {
        // Runs of internal whitespace collapse to one space and both ends are trimmed.
        Assert.Equal("Tape Delay", ModuleCategories.Normalise("  Tape \t Delay "));
        // Of "reverb" and "Reverb", the first spelling is kept, and "Delay" follows the given
        // categories.
        var offered = ModuleCategories.Offer(["reverb", "Reverb", " generators ", "Retired", "Tape Delay"], isEffect: true);
        Assert.Equal(["reverb", "Tape Delay", "Delay"], offered.Take(3));
        Assert.DoesNotContain("Reverb", offered);
        // "del" matches both delay categories regardless of case.
        Assert.Equal(["Tape Delay", "Delay"], ModuleCategories.Matching(offered, "del"));
        Assert.Equal(["Processors", "Legacy"], ModuleCategories.FoldersFor(null, true, true));
        Assert.Equal(["Legacy"], ModuleCategories.FoldersFor("Legacy", false, true));
        // MenuOrder puts ordinary names first and Legacy and Retired last.
        Assert.Equal(["Bass", "Legacy", "Retired"], new[] { "Retired", "Legacy", "Bass" }.Order(ModuleCategories.MenuOrder));

        // In order, the expected results are: 999.6 Hz rounds to 1 kHz, -150 dB shows as -inf,
        // 0.05 shows as 5%, 2500 ms as 2.5 s, 0.25 s as 250 ms, note 60.3 as C4 + 30 cents, 69.7
        // rounds to A#4 − 30 cents, 0.75 as a dotted eighth, 1/3 as a triplet eighth, and 8 as two
        // bars.
        Assert.Equal(["1 kHz", "-inf dB", "+3 dB", "5%", "2.5 s", "250 ms", "4 : 1", "+2 st", "C4+30c", "A#4-30c", "1/8.", "1/8t", "2 bars", "45°"],
            new[] { ValueUnits.Hz(999.6f), ValueUnits.Db(-150), ValueUnits.Db(3, true), ValueUnits.Percent(0.05f), ValueUnits.Format(ValueUnit.Milliseconds, 2500),
                ValueUnits.Time(0.25f), ValueUnits.Ratio(4), ValueUnits.Semitones(2), ValueUnits.NoteName(60.3f), ValueUnits.NoteName(69.7f),
                ValueUnits.Division(0.75f), ValueUnits.Division(1 / 3f), ValueUnits.Division(8), ValueUnits.Format(ValueUnit.Degrees, 45) });
        float Parse(string text, ValueUnit unit, float? current = null) => ValueUnits.TryParse(text, unit, out var v, current) ? v : float.NaN;
        // The current value chooses the scale of a bare number. "300" as seconds with current 0.25
        // reads as 300 ms, which is 0.3. "2" as milliseconds with current 1500 reads as 2 s, which
        // is 2000. "250" with current 500 stays at 250 ms. A4 is 69, C#4 is 61, and -50 cents
        // divided by 100 is -0.5.
        Assert.Equal([5000f, 440f, 0.3f, 2000f, 250f, 69f, 61f, -0.5f], new[] { Parse("5k", ValueUnit.Hertz), Parse("440", ValueUnit.Hertz), Parse("300", ValueUnit.Seconds, 0.25f),
            Parse("2", ValueUnit.Milliseconds, 1500), Parse("250", ValueUnit.Milliseconds, 500), Parse("A4", ValueUnit.Note), Parse("c#4", ValueUnit.Note), Parse("-50c", ValueUnit.Cents) / 100 });
        // A comma list, an out-of-range exponent and an accidental written after the octave are
        // all rejected. Ab1 is 33 − 1 = 32.
        Assert.False(ValueUnits.TryParseNumber("1,2,3", out _));
        Assert.False(ValueUnits.TryParseNumber("1e99", out _));
        Assert.False(ValueUnits.TryParseNoteName("A1b", out _));
        Assert.True(ValueUnits.TryParseNoteName("Ab1", out var ab) && ab == 32);

        var s = TransferSettings.Defaults;
        // Each later case changes one field of the defaults with "with".
        Assert.Equal(-15f, TransferCurveMath.OutputDb(TransferCurveMode.Compressor, s, -6));
        Assert.Equal(-17.25f, TransferCurveMath.OutputDb(TransferCurveMode.Compressor, s with { KneeDb = 6 }, -15), 3);
        Assert.Equal(-12f, TransferCurveMath.OutputDb(TransferCurveMode.Limiter, s with { RangeDb = 6 }, -6));
        // An input 10 dB below the -40 threshold at ratio 2 ends up 20 dB below it, at -60.
        Assert.Equal(-60f, TransferCurveMath.OutputDb(TransferCurveMode.Expander, s with { ThresholdDb = -40, Ratio = 2 }, -50));
        // The gate passes -18 unchanged and cuts -40 by its 10 dB range, to -50.
        Assert.Equal((-18f, -50f), (TransferCurveMath.OutputDb(TransferCurveMode.Gate, s with { RangeDb = 10 }, -18), TransferCurveMath.OutputDb(TransferCurveMode.Gate, s with { RangeDb = 10 }, -40)));
        Assert.Equal(3f, TransferCurveMath.ReductionDb(TransferCurveMode.Compressor, s, -14));
        Assert.Equal(["drive", "shape", "bias", "overflow"], TransferCurveMath.RolesFor(TransferCurveMode.Waveshaper));
    }
}
