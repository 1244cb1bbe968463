/*
 * Builds the piano instrument as a module definition of six dial components and one SoundFont
 * player, joined by wires that bring the note inputs in, scale each dial onto a player parameter
 * and send the player's left and right outputs out. BuildDevice turns that definition into a chain
 * device with DefaultVoices. Each preset starts from such a device, moves some dials and captures
 * the result. Dials are found by their Name strings, so the names used in Build, the presets and
 * the UI layout must match exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// The YDP Grand instrument: note inputs -> the shared SoundFont player -> stereo, with
/// controls for body, velocity feel, tuning, release, colour and width. 12-voice
/// polyphony, 0.1-4 s release range.
public static class GrandPianoModule
{
    public static readonly Guid DefinitionId = Guid.Parse("50f2b000-1000-4000-8000-000000000002");
    public const string Name = "YDP Grand";
    public const float GainMax = 2f;
    public const float TuneRange = 12f;
    public const float ReleaseMin = 0.1f;
    public const float ReleaseMax = 4f;
    public const int DefaultVoices = 12;

    /// A ready-to-add device with the polyphony the instrument was tuned for.
    public static ChainDevice BuildDevice()
    {
        ModuleDefinition definition = Build();
        ChainDevice device = ModuleRegistry.DeviceFromDefinition(definition);
        // These are assigned after the conversion, so the device carries the definition id and
        // DefaultVoices whatever DeviceFromDefinition set.
        device.SourceDefinitionId = definition.Id;
        // The instrument's default voice ceiling.
        device.MaxVoices = DefaultVoices;
        return device;
    }

    public static ModuleDefinition Build()
    {
        var definition = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // Each dial holds a knob position in its "value" param, and its wire below gives the range
        // that position is scaled to. The last two arguments are editor coordinates, one column
        // spaced 70 apart.
        ModuleInstance gainCtl = Dial("Volume", 0.5f, 20, 20);
        ModuleInstance velCtl = Dial("Velocity Sens", 1.0f, 20, 90);
        ModuleInstance tuneCtl = Dial("Tune", 0.5f, 20, 160);
        // The default is the knob position of 1.0 s within ReleaseMin..ReleaseMax: (1.0 - 0.1) /
        // (4 - 0.1) = 0.9 / 3.9 ≈ 0.231. GrandPianoPresets.Release uses the same formula.
        ModuleInstance releaseCtl = Dial("Release", (1.0f - ReleaseMin) / (ReleaseMax - ReleaseMin), 20, 230);
        ModuleInstance toneCtl = Dial("Tone", 1.0f, 20, 300);
        ModuleInstance widthCtl = Dial("Width", 1.0f, 20, 370);
        foreach (ModuleInstance control in new[] { gainCtl, velCtl, tuneCtl, releaseCtl, toneCtl, widthCtl })
            definition.Components.Add(control);

        var piano = new ModuleInstance
        {
            ModuleTypeId = "gen.soundfont",
            Name = "Piano",
            EditorX = 400f,
            EditorY = 120f,
            SoundFontId = BuiltInSoundFonts.YdpGrandPianoId
        };
        // The player's "preset" param is fixed at 0 here, and no dial is wired to it.
        piano.Params["preset"] = 0f;
        definition.Components.Add(piano);

        // Wires with a null module id meet the definition's edge: these four carry the note inputs
        // into the player, and the last two carry its stereo pair out.
        definition.Wires.Add(Wire(null, "pitch", piano.Id, "pitch"));
        definition.Wires.Add(Wire(null, "gate", piano.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", piano.Id, "trigger"));
        definition.Wires.Add(Wire(null, "velocity", piano.Id, "velocity"));
        // Each dial wire names the range its value is scaled to on the player port, so Volume's
        // default 0.5 sits mid-way in 0..GainMax and Tune's 0.5 mid-way in -12..12.
        definition.Wires.Add(Wire(gainCtl.Id, "out", piano.Id, "gain",
            scaleMin: 0f, scaleMax: GainMax));
        definition.Wires.Add(Wire(velCtl.Id, "out", piano.Id, "velsens",
            scaleMin: 0f, scaleMax: 1f));
        definition.Wires.Add(Wire(tuneCtl.Id, "out", piano.Id, "tune",
            scaleMin: -TuneRange, scaleMax: TuneRange));
        definition.Wires.Add(Wire(releaseCtl.Id, "out", piano.Id, "release",
            scaleMin: ReleaseMin, scaleMax: ReleaseMax));
        definition.Wires.Add(Wire(toneCtl.Id, "out", piano.Id, "tone",
            scaleMin: 0f, scaleMax: 1f));
        definition.Wires.Add(Wire(widthCtl.Id, "out", piano.Id, "width",
            scaleMin: 0f, scaleMax: 1f));
        definition.Wires.Add(Wire(piano.Id, "outL", null, "outL"));
        definition.Wires.Add(Wire(piano.Id, "outR", null, "outR"));

        return definition;
    }

    /// <summary>
    /// The collection initializer writes into the Params dictionary the new instance already holds
    /// rather than replacing it.
    /// </summary>
    private static ModuleInstance Dial(string name, float value, float x, float y) => new()
    {
        ModuleTypeId = "ctl.dial",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["value"] = value }
    };

    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) => new()
    {
        FromModuleId = from,
        FromPortId = fromPort,
        ToModuleId = to,
        ToPortId = toPort,
        ScaleMin = scaleMin,
        ScaleMax = scaleMax
    };
}

/// Starter patches, stored unscaled (each value is the knob position).
public static class GrandPianoPresets
{
    /// <summary>
    /// A new list is built on every call, and each entry starts from its own new device, so dial
    /// changes never carry between presets.
    /// </summary>
    public static List<Preset> BuildAll() => new()
    {
        Build(Guid.Parse("50f2b000-3000-4000-8000-000000000001"), "Concert Grand", TuneConcert),
        Build(Guid.Parse("50f2b000-3000-4000-8000-000000000002"), "Felt Intimate", TuneFelt),
        Build(Guid.Parse("50f2b000-3000-4000-8000-000000000003"), "Bright Pop", TuneBrightPop),
        Build(Guid.Parse("50f2b000-3000-4000-8000-000000000004"), "Wide Ballad", TuneWideBallad),
        Build(Guid.Parse("50f2b000-3000-4000-8000-000000000005"), "Even Comping", TuneEvenComping)
    };

    /// <summary>
    /// The tune action edits dials on a fresh device, then the preset captures that device, so any
    /// dial the action leaves alone keeps its default from GrandPianoModule.Build.
    /// </summary>
    private static Preset Build(Guid id, string name, Action<ChainDevice> tune)
    {
        ChainDevice device = GrandPianoModule.BuildDevice();
        tune(device);
        return new Preset
        {
            Id = id,
            Name = name,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device)
        };
    }

    /// <summary>
    /// First throws InvalidOperationException if no component has this name. The value written is a
    /// knob position, not a scaled quantity.
    /// </summary>
    private static void Dial(ChainDevice device, string name, float value) =>
        device.Components.First(c => c.Name == name).Params["value"] = value;

    /// <summary>
    /// Takes a release time in seconds, clamps it to 0.1..4 and converts it to a knob position. For
    /// example, 1.35 s gives (1.35 - 0.1) / 3.9 ≈ 0.321, while 5 s clamps to 4 and gives 1.0.
    /// </summary>
    private static void Release(ChainDevice device, float scale) =>
        Dial(device, "Release", (Math.Clamp(scale, GrandPianoModule.ReleaseMin, GrandPianoModule.ReleaseMax)
                                 - GrandPianoModule.ReleaseMin)
                                / (GrandPianoModule.ReleaseMax - GrandPianoModule.ReleaseMin));

    /// <summary>
    /// Sets nothing, so this preset captures every default position.
    /// </summary>
    private static void TuneConcert(ChainDevice device) { }

    /// <summary>
    /// Each tune action sets the same five distinct dials and leaves Tune at 0.5, so call order
    /// within an action does not change the captured values.
    /// </summary>
    private static void TuneFelt(ChainDevice device)
    {
        Dial(device, "Tone", 0.38f);
        Dial(device, "Velocity Sens", 0.55f);
        Release(device, 1.35f);
        Dial(device, "Width", 0.55f);
        Dial(device, "Volume", 0.55f);
    }

    private static void TuneBrightPop(ChainDevice device)
    {
        Dial(device, "Tone", 1.0f);
        Dial(device, "Velocity Sens", 0.9f);
        Release(device, 0.7f);
        Dial(device, "Width", 0.85f);
        Dial(device, "Volume", 0.6f);
    }

    private static void TuneWideBallad(ChainDevice device)
    {
        // 2.4 s is stored as (2.4 - 0.1) / 3.9 ≈ 0.590.
        Release(device, 2.4f);
        Dial(device, "Tone", 0.66f);
        Dial(device, "Width", 1.0f);
        Dial(device, "Velocity Sens", 0.7f);
        Dial(device, "Volume", 0.52f);
    }

    private static void TuneEvenComping(ChainDevice device)
    {
        Dial(device, "Velocity Sens", 0.3f);
        Release(device, 0.55f);
        Dial(device, "Tone", 0.85f);
        Dial(device, "Width", 0.7f);
        Dial(device, "Volume", 0.5f);
    }
}
