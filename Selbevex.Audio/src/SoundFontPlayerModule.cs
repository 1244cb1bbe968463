/*
 * Builds the SoundFont Player as a small graph: a preset selector and the Tone and Tune dials feed
 * one gen.soundfont component, whose left and right outputs each pass through a multiplier by the
 * Level dial to the definition's outputs. Note ports go straight to the font component.
 * BuildDevice turns that definition into a chain device and records its source definition and
 * voice count.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The SoundFont Player: one <c>gen.soundfont</c> voice playing the font the song hands it (its
/// component's <see cref="ModuleInstance.SoundFontId"/>), with Preset (the font's program), Tone,
/// Tune (±24 semitones) and Level.
/// </summary>
public static class SoundFontPlayerModule
{
    public const string Name = "SoundFont Player";
    /// <summary>
    /// SoundFontPlayerUi finds components by the names given below, so renaming one here breaks the
    /// panel.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("50f7f000-1000-4000-8000-000000000001");
    public const int DefaultVoices = 16;
    public const float TuneRange = 24f;

    public static ModuleDefinition Build()
    {
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices, Category = "Rompler" };
        // A count of 128 matches the programs 0..127 the preset port accepts.
        var preset = new ModuleInstance
        {
            ModuleTypeId = GraphPrimitives.SelectorTypeId, Name = "Preset", EditorX = 20f, EditorY = 20f,
            Params = { ["value"] = 0f, ["count"] = 128f },
        };
        var tone = Dial("Tone", 0.5f, 90f);
        // The wire to tune scales the dial to -24..24, so its 0.5 default sits midway in that
        // range.
        var tune = Dial("Tune", 0.5f, 160f);
        var level = Dial("Level", 0.8f, 230f);
        var font = new ModuleInstance { ModuleTypeId = SoundFontModule.TypeId, Name = "SoundFont", EditorX = 400f, EditorY = 20f };
        var gainL = new ModuleInstance { ModuleTypeId = GraphPrimitives.MultiplierTypeId, Name = "Level L", EditorX = 600f, EditorY = 20f };
        var gainR = new ModuleInstance { ModuleTypeId = GraphPrimitives.MultiplierTypeId, Name = "Level R", EditorX = 600f, EditorY = 90f };
        def.Components.AddRange([preset, tone, tune, level, font, gainL, gainR]);
        // Each note port is wired to the font component's port of the same id.
        foreach (var port in new[] { ChainMath.NotesPitchPort, ChainMath.NotesGatePort, ChainMath.NotesTriggerPort, ChainMath.NotesVelocityPort })
            def.Wires.Add(new Wire { FromPortId = port, ToModuleId = font.Id, ToPortId = port });
        def.Wires.Add(new Wire { FromModuleId = preset.Id, FromPortId = "out", ToModuleId = font.Id, ToPortId = "preset" });
        def.Wires.Add(new Wire { FromModuleId = tone.Id, FromPortId = "out", ToModuleId = font.Id, ToPortId = "tone" });
        def.Wires.Add(new Wire { FromModuleId = tune.Id, FromPortId = "out", ToModuleId = font.Id, ToPortId = "tune", ScaleMin = -TuneRange, ScaleMax = TuneRange });
        // For each side the font output is input a and Level is input b, so both sides are scaled
        // by the one dial.
        foreach (var (gain, side) in new[] { (gainL, "L"), (gainR, "R") })
        {
            def.Wires.Add(new Wire { FromModuleId = font.Id, FromPortId = "out" + side, ToModuleId = gain.Id, ToPortId = "a" });
            def.Wires.Add(new Wire { FromModuleId = level.Id, FromPortId = "out", ToModuleId = gain.Id, ToPortId = "b" });
            def.Wires.Add(new Wire { FromModuleId = gain.Id, FromPortId = "out", ToPortId = "out" + side });
        }
        return def;
    }

    public static ChainDevice BuildDevice()
    {
        var def = Build();
        var device = ModuleRegistry.DeviceFromDefinition(def);
        device.SourceDefinitionId = def.Id;
        // The voice count is set on the device again after conversion.
        device.MaxVoices = DefaultVoices;
        return device;
    }

    private static ModuleInstance Dial(string name, float value, float y) =>
        new() { ModuleTypeId = GraphPrimitives.DialTypeId, Name = name, EditorX = 20f, EditorY = 20f + y, Params = { ["value"] = value } };
}
