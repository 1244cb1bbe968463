using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The shared drumkit assembler — any number of drums at one note each, with a
/// Tune and Level knob per drum. One sample, one graph: note-number selectors
/// pick the per-drum slot/tune/level onto a single Voice node.
/// TrapKitModule and VintageKitModule are thin presets over this.
/// </summary>
internal static class DrumKitBuilder
{
    /// <param name="drums">(name, note, slotIndex) — in note order, one note each from baseNote.</param>
    /// <param name="tuneSpeedMin">The Tune knob's lower speed bound: speed =
    /// min + Tune(0..1) * (max - min). Shipped kits use 0.5/2.0.</param>
    public static ModuleDefinition Build(
        Guid definitionId, string name, (string Name, int Note, int Template)[] drums,
        Func<(string Name, int Note, int Template), int> resolveSlot, float baseNote,
        float tuneSpeedMin, float tuneSpeedMax)
    {
        // The Note field of each drum is never read here. Array position and baseNote alone place
        // a drum, so drums must stay in ascending note order.
        var def = new ModuleDefinition
        {
            Id = definitionId,
            Name = name,
            PatternEditor = PatternEditorKind.Beat,
            MaxVoices = 8,
        };

        // Kept by index so the Tune and Level selectors below can wire drum i's dials.
        var tunes = new ModuleInstance[drums.Length];
        var levels = new ModuleInstance[drums.Length];
        for (var i = 0; i < drums.Length; i++)
        {
            // Editor rows sit 70 apart. The default tune of 0.5 maps to a speed of 0.5 + 0.5 × (2
            // − 0.5) = 1.25 under the shipped 0.5/2 range.
            tunes[i] = Dial(drums[i].Name + " Tune", 0.5f, 20, 20 + i * 70);
            levels[i] = Dial(drums[i].Name + " Level", 0.85f, 140, 20 + i * 70);
            def.Components.Add(tunes[i]);
            def.Components.Add(levels[i]);
        }

        var voice = new ModuleInstance { ModuleTypeId = "gen.wavebank", Name = "Voice", EditorX = 320, EditorY = 20 };
        voice.Params["fit"] = 0f;
        def.Components.Add(voice);

        var gainL = Mul("Gain L", 480, 20);
        var gainR = Mul("Gain R", 480, 90);
        def.Components.Add(gainL);
        def.Components.Add(gainR);

        // Play controls (gate/trigger) -> the Voice's triggers.
        def.Wires.Add(Wire(null, "gate", voice.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", voice.Id, "trigger"));

        // All selector arrays have 9 entries. More than nine drums throws
        // IndexOutOfRangeException, and fewer leave trailing entries null.
        var slots = new DrumSelect9.Slot?[9];
        for (var i = 0; i < drums.Length; i++)
        {
            var slot = new ModuleInstance { ModuleTypeId = "math.const", Name = drums[i].Name + " Slot", EditorX = 320, EditorY = 140 + i * 40 };
            var slotValue = resolveSlot(drums[i]);
            slot.Params["value"] = slotValue;
            def.Components.Add(slot);
            // Min and max are both the slot value, so the selector passes this constant through
            // unchanged.
            slots[i] = new DrumSelect9.Slot(slot.Id, "out", slotValue, slotValue);
        }

        var sel = DrumSelect9.Build(def, slots, baseNote, "Sample", 500, 140);
        def.Wires.Add(Wire(sel.Id, sel.Port, voice.Id, "sample"));

        var tSlots = new DrumSelect9.Slot?[9];
        for (var i = 0; i < drums.Length; i++)
            tSlots[i] = new DrumSelect9.Slot(tunes[i].Id, "out", tuneSpeedMin, tuneSpeedMax);
        var tSel = DrumSelect9.Build(def, tSlots, baseNote, "Tune", 700, 140);
        def.Wires.Add(Wire(tSel.Id, tSel.Port, voice.Id, "speed"));

        var levelSlots = new DrumSelect9.Slot?[9];
        for (var i = 0; i < drums.Length; i++)
            levelSlots[i] = new DrumSelect9.Slot(levels[i].Id, "out", 0f, 1.2f);
        // One level selector feeds both gain stages.
        var lvSel = DrumSelect9.Build(def, levelSlots, baseNote, "Level", 900, 140);

        // Stereo out: Voice outL/outR times each drum's level.
        def.Wires.Add(Wire(voice.Id, "outL", gainL.Id, "a"));
        // Left and right take the same level, so a drum's stereo balance from the Voice is kept.
        def.Wires.Add(Wire(lvSel.Id, lvSel.Port, gainL.Id, "b"));
        def.Wires.Add(Wire(voice.Id, "outR", gainR.Id, "a"));
        def.Wires.Add(Wire(lvSel.Id, lvSel.Port, gainR.Id, "b"));
        def.Wires.Add(Wire(gainL.Id, "out", null, "outL"));
        def.Wires.Add(Wire(gainR.Id, "out", null, "outR"));
        return def;
    }

    private static ModuleInstance Dial(string name, float value, float x, float y) => new()
    {
        ModuleTypeId = "ctl.dial",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["value"] = value },
    };

    private static ModuleInstance Mul(string name, float x, float y) =>
        new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    /// <summary>
    /// A null module id stands for the device's own ports, as with gate/trigger in and outL/outR
    /// out.
    /// </summary>
    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) => new()
    {
        FromModuleId = from,
        FromPortId = fromPort,
        ToModuleId = to,
        ToPortId = toPort,
        ScaleMin = scaleMin,
        ScaleMax = scaleMax,
    };
}
