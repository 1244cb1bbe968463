using System;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Capacitor — a 16-pad drum kit: each pad holds one sample, has its own
/// tune, level and reverb/echo sends, and a 16-way source switch picks the
/// played pad's sources onto the voice. <see cref="Build"/> produces the
/// component graph.
/// </summary>
public static class CapacitorModule
{
    public static readonly Guid DefinitionId = Guid.Parse("d4c00000-1000-4000-8000-000000000001");

    public static readonly Guid LayoutId = Guid.Parse("d4c00000-2000-4000-8000-000000000001");

    public const string Name = "Capacitor";

    /// <summary>
    /// Passed to every select tree as the first pad's note. The Drums table uses the literal 36 and
    /// does not follow a change here.
    /// </summary>
    public const float BaseNote = 36f;

    public const int DrumCount = 16;

    /// <summary>
    /// Highest sample slot. Sample dials are read through 0..SlotMax, so slot = dial × 31.
    /// DefaultSlotDial gives pad 6 the value 5/31 ≈ 0.161, which reads as slot 5.
    /// </summary>
    public const float SlotMax = 31f;

    // The speed range the tune dials map onto: ⅓ is the file's own rate,
    // 0.5 is one octave down, 2 one up.
    public const float TuneSpeedMin = 0.5f;

    public const float TuneSpeedMax = 2f;

    // The default position of each pad's sample dial, as a slot fraction.
    public static float DefaultSlotDial(int drum) => drum / SlotMax;

    public static ChainDevice BuildDevice()
    {
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        // Drum tails ring on together, so the kit carries its own voice
        // allowance.
        device.MaxVoices = 8;
        return device;
    }

    public static ModuleDefinition Build()
    {
        var definition = new ModuleDefinition
        {
            Id = DefinitionId,
            Name = Name,
            PatternEditor = PatternEditorKind.DrumKit,
            MaxVoices = 8
        };

        // Pads are 70 apart: pad i sits at y = 20 + 70i, so pad 16 is at 1070. The five dial kinds
        // share x = 20, 140, 260, 380, 500.
        const float cell = 70f;

        var sample = new ModuleInstance[DrumCount];
        var tune = new ModuleInstance[DrumCount];
        var level = new ModuleInstance[DrumCount];
        var reverbSend = new ModuleInstance[DrumCount];
        var echoSend = new ModuleInstance[DrumCount];
        for (var i = 0; i < DrumCount; i++)
        {
            var column = 20f + i * cell;
            sample[i] = Dial($"Drum {i + 1} Sample", DefaultSlotDial(i), 20f, column);
            // The tune source maps 0..1 onto 0.5..2, so 1/3 gives 0.5 + ⅓ × 1.5 = 1.0.
            tune[i] = Dial($"Drum {i + 1} Tune", 1f / 3f, 140f, column);
            // Only the first pad is up: a fresh kit is audibly a drum, and
            // every other channel idles at 0.
            level[i] = Dial($"Drum {i + 1} Level", i == 0 ? 0.85f : 0f, 260f, column);
            reverbSend[i] = Dial($"Drum {i + 1} Reverb", 0f, 380f, column);
            echoSend[i] = Dial($"Drum {i + 1} Echo", 0f, 500f, column);
            definition.Components.Add(sample[i]);
            definition.Components.Add(tune[i]);
            definition.Components.Add(level[i]);
            definition.Components.Add(reverbSend[i]);
            definition.Components.Add(echoSend[i]);
        }

        var reverbSize = Dial("Reverb Size", 0.55f, 640f, 20f);
        var reverbDamping = Dial("Reverb Damping", 0.5f, 640, 90f);
        var echoTime = Dial("Echo Time", 0.25f, 640, 160f);
        var echoFeedback = Dial("Echo Feedback", 0.35f, 640f, 230f);
        var outputLevel = Dial("Output Level", 0.8f, 640f, 300f);
        foreach (var dial in new[] { reverbSize, reverbDamping, echoTime, echoFeedback, outputLevel })
            definition.Components.Add(dial);

        // The voice holds ONE WaveBank: a 16-way switch of loaders would park
        // sixteen decodes in every voice. The active source's sample follows
        // the selected pad's sample dial instead. fit=0: drums play at the
        // file's own width.
        var voice = new ModuleInstance
        {
            ModuleTypeId = "gen.wavebank",
            Name = "Voice",
            EditorX = 900f,
            EditorY = 20f
        };
        voice.Params["fit"] = 0f;
        voice.Params["oneShot"] = 1f;
        definition.Components.Add(voice);

        // A null module id on a wire is the kit's own port, as with the outL/outR wires at the
        // end. These pass each note's gate, trigger and offset straight to the voice.
        definition.Wires.Add(Wire(null, "gate", voice.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", voice.Id, "trigger"));
        definition.Wires.Add(Wire(null, "noteOffset", voice.Id, "offset"));

        // Bounds 0..SlotMax make each sample dial arrive as a slot index 0–31 rather than a 0–1
        // fraction.
        var sampleSwitch = DrumSelectTree.Build(
            definition, Sources(sample, min: 0f, max: SlotMax), BaseNote, "Sample",
            columnX: 1100f, columnY: 20f);
        definition.Wires.Add(Wire(sampleSwitch.unit, sampleSwitch.port, voice.Id, "sample"));

        // Each source carries the span it is read through: the tune dials map
        // onto a 0.5–2 playback speed, while level and the sends read 0–1.
        var speedSwitch = DrumSelectTree.Build(
            definition, Sources(tune, TuneSpeedMin, TuneSpeedMax), BaseNote, "Tune",
            columnX: 1100f, columnY: 700f);
        definition.Wires.Add(Wire(
            speedSwitch.unit, speedSwitch.port, voice.Id, "speed"));

        // Null bounds leave the level and send dials at their own 0–1 reading.
        var levelSwitch = DrumSelectTree.Build(
            definition, Sources(level, null, null), BaseNote, "Level",
            columnX: 1100f, columnY: 1380f);

        var reverbSendSwitch = DrumSelectTree.Build(
            definition, Sources(reverbSend, null, null), BaseNote, "Reverb Send",
            columnX: 1100f, columnY: 2060f);

        var echoSendSwitch = DrumSelectTree.Build(
            definition, Sources(echoSend, null, null), BaseNote, "Echo Send",
            columnX: 1100f, columnY: 2740f);

        var velocity = Dial("Velocity", 1f, 640f, 250f);
        definition.Components.Add(velocity);
        var velocityDepth = Mul("Velocity Depth", 900f, 1380f);
        var velocityLevel = Mul("Velocity Level", 1440f, 1380f);
        definition.Components.Add(velocityDepth);
        definition.Components.Add(velocityLevel);
        definition.Wires.Add(Wire(null, "velocity", velocityDepth.Id, "a"));
        definition.Wires.Add(Wire(velocity.Id, "out", velocityDepth.Id, "b"));
        // Level rides velocity with the same depth control; the last wire reads
        // the velocity dial inverted (1 at its bottom, 0 at its top).
        definition.Wires.Add(Wire(levelSwitch.unit, levelSwitch.port, velocityLevel.Id, "a"));
        // Both wires land on b and add, as the output busses rely on: b = velocity × depth + (1 −
        // depth). Depth 1 follows velocity fully. Depth 0.25 with a note velocity of 0.4 gives 0.1
        // + 0.75 = 0.85. Depth 0 holds the pad level fixed.
        definition.Wires.Add(Wire(velocityDepth.Id, "out", velocityLevel.Id, "b"));
        definition.Wires.Add(Wire(velocity.Id, "out", velocityLevel.Id, "b",
            scaleMin: 1f, scaleMax: 0f));

        // Dry is the voice times the velocity-scaled pad level. Everything downstream, the sends
        // included, reads this product.
        var dryL = Mul("Dry L", 1600f, 20f);
        var dryR = Mul("Dry R", 1600f, 90f);
        definition.Components.Add(dryL);
        definition.Components.Add(dryR);
        definition.Wires.Add(Wire(voice.Id, "outL", dryL.Id, "a"));
        definition.Wires.Add(Wire(velocityLevel.Id, "out", dryL.Id, "b"));
        definition.Wires.Add(Wire(voice.Id, "outR", dryR.Id, "a"));
        definition.Wires.Add(Wire(velocityLevel.Id, "out", dryR.Id, "b"));

        // The send path element for element: each send multiplies the
        // levelled sample before the shared busses sum, so sends have
        // their own levels and per-pad silence is an exact 0.
        var verbSendL = Mul("Verb Send L", 1600f, 180f);
        var verbSendR = Mul("Verb Send R", 1600f, 250f);
        var echoSendL = Mul("Echo Send L", 1600f, 320f);
        var echoSendR = Mul("Echo Send R", 1600f, 390f);
        foreach (var gain in new[] { verbSendL, verbSendR, echoSendL, echoSendR })
            definition.Components.Add(gain);
        // Sends tap the dry product rather than the raw voice. Tapping the voice would let a pad
        // at level 0 still feed the effects.
        definition.Wires.Add(Wire(dryL.Id, "out", verbSendL.Id, "a"));
        definition.Wires.Add(Wire(reverbSendSwitch.unit, reverbSendSwitch.port, verbSendL.Id, "b"));
        definition.Wires.Add(Wire(dryR.Id, "out", verbSendR.Id, "a"));
        definition.Wires.Add(Wire(reverbSendSwitch.unit, reverbSendSwitch.port, verbSendR.Id, "b"));
        definition.Wires.Add(Wire(dryL.Id, "out", echoSendL.Id, "a"));
        definition.Wires.Add(Wire(echoSendSwitch.unit, echoSendSwitch.port, echoSendL.Id, "b"));
        definition.Wires.Add(Wire(dryR.Id, "out", echoSendR.Id, "a"));
        definition.Wires.Add(Wire(echoSendSwitch.unit, echoSendSwitch.port, echoSendR.Id, "b"));

        // One stereo reverb and one stereo delay for the whole kit (not 16 of
        // each): the shared effects fx.reverb2 and fx.delay, with their
        // mix at unity — the sends above are the wet path.
        var reverb = new ModuleInstance
        {
            ModuleTypeId = "fx.reverb2",
            Name = "Reverb",
            EditorX = 1760f,
            EditorY = 180f
        };
        // Fully wet: the dry signal already reaches the output directly, so any dry share here
        // would add a second copy of it.
        reverb.Params["mix"] = 1f;
        var echo = new ModuleInstance
        {
            ModuleTypeId = "fx.delay",
            Name = "Echo",
            EditorX = 1760f,
            EditorY = 320f
        };
        echo.Params["mix"] = 1f;
        definition.Components.Add(reverb);
        definition.Components.Add(echo);

        definition.Wires.Add(Wire(verbSendL.Id, "out", reverb.Id, "inL"));
        definition.Wires.Add(Wire(verbSendR.Id, "out", reverb.Id, "inR"));
        definition.Wires.Add(Wire(reverbSize.Id, "out", reverb.Id, "size"));
        definition.Wires.Add(Wire(reverbDamping.Id, "out", reverb.Id, "damping"));
        definition.Wires.Add(Wire(echoSendL.Id, "out", echo.Id, "inL"));
        definition.Wires.Add(Wire(echoSendR.Id, "out", echo.Id, "inR"));
        // The time dial's 0..1 maps onto 0.02..1.2, so the default 0.25 gives 0.02 + 0.25 × 1.18 =
        // 0.315.
        definition.Wires.Add(Wire(echoTime.Id, "out", echo.Id, "time",
            scaleMin: 0.02f, scaleMax: 1.2f));
        // Feedback tops out at 0.9 and never reaches 1. The default 0.35 gives 0.315.
        definition.Wires.Add(Wire(echoFeedback.Id, "out", echo.Id, "feedback",
            scaleMin: 0f, scaleMax: 0.9f));

        // Dry channels and returns merge into the module output: the kit is
        // the whole mix.
        var outL = Mul("Output L", 1920f, 20f);
        var outR = Mul("Output R", 1920f, 90f);
        definition.Components.Add(outL);
        definition.Components.Add(outR);
        foreach (var (source, port, bus) in new[]
                 {
                     (dryL, "out", outL), (dryR, "out", outR),
                     (reverb, "outL", outL), (reverb, "outR", outR),
                     (echo, "outL", outL), (echo, "outR", outR)
                 })
            definition.Wires.Add(Wire(source.Id, port, bus.Id, "a"));

        // One level scales the dry signal and both returns together, after they have summed on a.
        definition.Wires.Add(Wire(outputLevel.Id, "out", outL.Id, "b"));
        definition.Wires.Add(Wire(outputLevel.Id, "out", outR.Id, "b"));
        definition.Wires.Add(Wire(outL.Id, "out", null, "outL"));
        definition.Wires.Add(Wire(outR.Id, "out", null, "outR"));

        // Runs last so it sees every component and wire added above.
        ModuleFootprint.LayOut(definition);
        return definition;
    }

    /// <summary>
    /// One slot per dial, in pad order, each reading the dial's out port with the same bounds. Slot
    /// i belongs to pad i + 1.
    /// </summary>
    static DrumSelect9.Slot?[] Sources(ModuleInstance[] dials, float? min, float? max)
    {
        var slots = new DrumSelect9.Slot?[dials.Length];
        for (var i = 0; i < dials.Length; i++)
            slots[i] = new DrumSelect9.Slot(dials[i].Id, "out", min, max);
        return slots;
    }

    /// <summary>
    /// Arguments are x then y. The pad loop passes its per-pad offset as y.
    /// </summary>
    static ModuleInstance Dial(string name, float value, float x, float y) => new()
    {
        ModuleTypeId = "ctl.dial",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["value"] = value }
    };

    static ModuleInstance Mul(string name, float x, float y) => new()
    {
        ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y
    };

    static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) => new()
    {
        FromModuleId = from,
        FromPortId = fromPort,
        ToModuleId = to,
        ToPortId = toPort,
        ScaleMin = scaleMin,
        ScaleMax = scaleMax
    };

    /// <summary>
    /// The kit's pad table — id plus the GM drum note each pad fires, base
    /// 36 (C2) upward.
    /// </summary>
    public static (string Id, int Note)[] Drums { get; } =
        Enumerable.Range(0, DrumCount).Select(i => ($"Pad {i + 1}", 36 + i)).ToArray();
}
