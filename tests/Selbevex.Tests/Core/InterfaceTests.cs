/*
 * Tests a module's interface identity and a legacy-echo migration. The first test hashes a
 * module's outward surface. Renaming, reordering and changing values leave the hash alone, while
 * the voice count or embedded definitions move it. It then checks that InterfaceDiff names each
 * change as readable reasons in a fixed order. The second test recognises a legacy four-tap echo
 * rack by its components and stamps it with a definition id when a song is loaded. It also rekeys
 * presets and user-edited layouts from the legacy target type to the new one.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class InterfaceTests
{
    /// <summary>
    /// Every test component gets DisplayMax 1, which gives controls the 0..1 range seen in the
    /// canonical text.
    /// </summary>
    private static ModuleInstance C(string type, string name = "") => new() { ModuleTypeId = type, Name = name, DisplayMax = 1 };

    [Fact]
    public void Interface_hash_tracks_what_presets_read_and_the_diff_names_it()
    {
        var inner = new ModuleDefinition { Components = [C("gen.wave")] };
        var port = new CustomPort { Name = "Mod", IsInput = true };
        // The third component's type is "user." plus the inner definition's id in N format. This
        // links it to the embedded definition passed with the module.
        var module = new ModuleDefinition { Components = [C("gen.wave", "osc"), C("ctl.knob", "Cutoff"), C("user." + inner.Id.ToString("N"))], CustomPorts = [port] };
        // The last argument is the voice count, as the diff's "voices changed from 4 to 2" shows.
        var hash = InterfaceHash.Compute(module, [inner], 4);
        Assert.Matches("^[0-9a-f]{64}$", hash);

        // Renames, reorders, and values do not move it; shape changes do.
        var same = SongSerializer.DeepClone(module);
        same.Components.Reverse();
        same.Components[1].Name = "Filter";
        same.Components[0].Params["x"] = 3;
        same.Name = "Other";
        // Reversing components, renaming a component and the module, and setting a parameter value
        // leave the hash the same.
        Assert.Equal(hash, InterfaceHash.Compute(same, [inner], 4));
        Assert.NotEqual(hash, InterfaceHash.Compute(module, [inner], 1));
        // Fewer voices, or no embedded definitions and no voice count, both give a different hash.
        Assert.NotEqual(hash, InterfaceHash.Compute(module));
        var surface = InterfaceHash.Surface(module, [inner], 4);
        // The surface holds one slot per component (3) and one embedded definition.
        Assert.Equal((ChainDeviceKind.Generator, 3, 1), (surface.Kind, surface.Slots.Count, surface.Embedded.Count));
        // A control's slot is keyed by its type and index, ctl.knob#0, not by its name Cutoff.
        Assert.Contains("ctl=ctl.knob#0|value|0..1\n", InterfaceHash.Canonical(surface));

        var changed = SongSerializer.DeepClone(module);
        changed.CustomPorts.Clear();
        changed.CustomPorts.Add(new CustomPort { Name = "Side", IsAudio = true, IsInput = true });
        changed.Components[1].DisplayChoices = ["a", "b"];
        changed.Components.Add(C("ctl.fader", "Drive"));
        changed.Components.Add(C("fx.delay"));
        changed.Wires.Add(new Wire { FromPortId = "inL", ToModuleId = changed.Components[0].Id, ToPortId = "in" });
        // The changed inner definition keeps the same Id, so the embedded slot is matched and
        // reported as changed rather than as removed and added.
        var changedInner = new ModuleDefinition { Id = inner.Id, Components = [C("gen.wave"), C("fx.delay")] };
        var reasons = InterfaceDiff.Describe(surface, InterfaceHash.Surface(changed, [changedInner], 2));
        // Reasons come in a fixed order: kind, ports, controls, components, embedded modules, then
        // voices.
        Assert.Equal([
            "kind changed from generator to effect", "removed port `Mod`", "added port `Side` (in/audio)",
            "control `Cutoff` on `ctl.knob#0` changed range from 0..1 to 2 choices", "added control `Drive` on `ctl.fader#0`",
            "added component `fx.delay#0`", $"embedded module on `user.{inner.Id:N}#0` changed its interface", "voices changed from 4 to 2"], reasons);
        // The overload that takes module definitions and their embedded list finds no reasons for
        // identical input.
        Assert.Empty(InterfaceDiff.Describe(module, module, [inner]));
    }

    [Fact]
    public void Four_tap_echo_legacy_racks_presets_and_layouts_move_to_the_definition_id()
    {
        var rack = new ChainDevice();
        for (int i = 0; i < 10; i++) rack.Components.Add(C("math.mul"));
        for (int i = 0; i < 8; i++) rack.Components.Add(C("util.buffer"));
        foreach (var dial in new[] { "Time", "Feedback", "Tap 1", "Tap 2", "Tap 3", "Tap 4" }) rack.Components.Add(C("ctl.dial", dial));
        rack.Components.Add(C("mod.lfo"));
        // Without the extra LFO, the 10 multipliers, 8 buffers and 6 named dials resolve
        // structurally to the legacy echo type.
        Assert.Equal(FourTapEchoIdentity.LegacyTargetTypeId, PresetMath.StructuralFallbackTypeId(rack.Components.Where(c => c.ModuleTypeId != "mod.lfo").ToList()));
        // The device still counts as legacy with the extra LFO in it.
        Assert.True(FourTapEchoIdentity.IsLegacyDevice(rack));

        var song = SongFiles.Rich();
        song.Channels[1].Chain.Add(new ChainDevice { Components = [new ModuleInstance { ModuleTypeId = "fx.host", Chain = [rack] }] });
        // A serialize and load round trip stamps the rack, even though it sits in a chain inside
        // an fx.host component.
        var loaded = SongSerializer.Deserialize(SongSerializer.Serialize(song));
        var stamped = loaded.Channels[1].Chain[^1].Components[0].Chain[0];
        Assert.Equal(FourTapEchoIdentity.DefinitionId, stamped.SourceDefinitionId);
        Assert.Equal(FourTapEchoIdentity.TargetTypeId, PresetMath.ResolveTargetTypeId(stamped));
        // After loading, nothing is left to stamp, so StampSong reports 0.
        Assert.Equal(0, FourTapEchoIdentity.StampSong(loaded));
        // Index 18 is the first dial, "Time", and removing it breaks recognition.
        rack.Components.RemoveAt(18);
        Assert.False(FourTapEchoIdentity.IsLegacyDevice(rack));

        var legacy = FourTapEchoIdentity.LegacyTargetTypeId;
        var preset = new Preset
        {
            TargetTypeId = legacy + "+mod.lfo",
            Values = { [legacy + "#1/ctl.dial#0"] = new() { ["value"] = 1 }, ["gen.wave#0"] = new() },
            Devices = [new PresetDevice { Name = "4-tap echo", Slot = "a/" + legacy }],
            Modulation = [new PresetModRoute { DestinationSlot = legacy + "#0" }],
        };
        // Rekeying drops the "+mod.lfo" suffix from the target type. It rewrites legacy value
        // keys, device slots and modulation destinations, and gives the device the definition id.
        // The gen.wave key is left as it was.
        Assert.True(FourTapEchoIdentity.RekeyPreset(preset));
        var id = FourTapEchoIdentity.TargetTypeId;
        Assert.Equal((id, "a/" + id, id + "#0", FourTapEchoIdentity.DefinitionId), (preset.TargetTypeId, preset.Devices[0].Slot, preset.Modulation[0].DestinationSlot, preset.Devices[0].SourceDefinitionId));
        Assert.Equal(["gen.wave#0", id + "#1/ctl.dial#0"], preset.Values.Keys.Order());
        // A second pass finds nothing to change.
        Assert.False(FourTapEchoIdentity.RekeyPreset(preset));
        Assert.False(FourTapEchoIdentity.IsLegacyTargetTypeId("math.mul"));

        var plain = new ModuleUiLayout { TargetTypeId = legacy };
        var edited = new ModuleUiLayout { TargetTypeId = legacy + "+env.adsr", UserEdited = true, Elements = [new UiElementSpec { ComponentSlot = legacy + "#0" }] };
        // Only the user-edited layout is rekeyed, its suffix dropped and its element slot renamed.
        // The plain layout keeps the legacy type.
        Assert.True(FourTapEchoIdentity.RekeyLayouts([plain, edited]));
        Assert.Equal((legacy, id, id + "#0"), (plain.TargetTypeId, edited.TargetTypeId, edited.Elements[0].ComponentSlot));
    }
}
