/*
 * Builds the GenesisFm patch as a module definition of dials, units and wires, and wraps it as a
 * device with eight voices. Dials hold 0..1 positions, and the wires carrying them set ScaleMin
 * and ScaleMax to turn a position into semitones, seconds or FM depth at the receiving port. Notes
 * reach every oscillator's pitch and every envelope's gate and trigger through the definition's
 * own ports, which are wires with a null end. The shared glide, velocity, warp and click stages
 * are appended last, below the dial column.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// GenesisFm: a YM2612-style three-operator FM voice beside an SN76489-style square. Op3
/// modulates Op2 and Op2 modulates Op1, the carrier; each depth is its dial times the modulator
/// envelope. The PSG square has its own coarse tune and envelope and is mixed in by PSG Mix. The
/// sum runs through the level, a chorus and a reverb.
/// </summary>
public static class GenesisFmModule
{
    public const string Name = "GenesisFm";
    public static readonly Guid DefinitionId = Guid.Parse("9e6e5200-1000-4000-8000-000000000001");
    public const int DefaultVoices = 8;
    public const float DepthMax = 8f;
    /// <summary>Coarse dials span these semitones.</summary>
    public const float CoarseMin = -24f, CoarseMax = 36f;
    /// <summary>Envelope time dials span 0..this many seconds.</summary>
    public const float MaxEnvSeconds = 8f;
    public const float VelocityDepthDefault = 0.8f;
    private const float TablePulseWidth = 1f;

    /// <summary>
    /// The device records the definition's id as its source and carries the same voice count the
    /// definition declares.
    /// </summary>
    public static ChainDevice BuildDevice()
    {
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    public static ModuleDefinition Build()
    {
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };
        var y = 20f;
        // Each dial takes the next slot of the editor column, 70 below the last, so declaration
        // order sets the layout and leaves y below the final dial.
        ModuleInstance Dial(string name, float value)
        {
            var dial = new ModuleInstance { ModuleTypeId = GraphPrimitives.DialTypeId, Name = name, EditorX = 20f, EditorY = y, Params = { ["value"] = value } };
            y += 70f;
            def.Components.Add(dial);
            return dial;
        }
        ModuleInstance Unit(string typeId, string name, float x, float uy)
        {
            var unit = new ModuleInstance { ModuleTypeId = typeId, Name = name, EditorX = x, EditorY = uy };
            def.Components.Add(unit);
            return unit;
        }
        void Link(ModuleInstance? from, string fromPort, ModuleInstance? to, string toPort, float? min = null, float? max = null) =>
            def.Wires.Add(new Wire { FromModuleId = from?.Id, FromPortId = fromPort, ToModuleId = to?.Id, ToPortId = toPort, ScaleMin = min, ScaleMax = max });
        // Coarse turns semitones into a dial position over the span the coarse wires scale back
        // out: 12 gives (12 + 24) / 60 = 0.6, 19 gives about 0.717 and 0 gives 0.4.
        float Coarse(float semitones) => (semitones - CoarseMin) / (CoarseMax - CoarseMin);

        var depth2 = Dial("Op2 Depth", 0.25f);
        var depth3 = Dial("Op3 Depth", 0.15f);
        // Op2 an octave up, Op3 a fifth above that.
        var coarse2 = Dial("Op2 Coarse", Coarse(12f));
        var coarse3 = Dial("Op3 Coarse", Coarse(19f));
        var psgMix = Dial("PSG Mix", 0f);
        var psgCoarse = Dial("PSG Coarse", Coarse(0f));
        var level = Dial("Output Level", 0.45f);
        var chorusMix = Dial("Chorus Mix", 0.15f);
        var reverbMix = Dial("Reverb Mix", 0.12f);
        // Envelope times are stored as fractions of MaxEnvSeconds, which the envelope wires scale
        // back, so a 0.6 s decay is the position 0.075; sustain passes through as a 0..1 level.
        ModuleInstance[] Envelope(string prefix, float a, float d, float s, float r) =>
            [Dial(prefix + " Attack", a / MaxEnvSeconds), Dial(prefix + " Decay", d / MaxEnvSeconds),
             Dial(prefix + " Sustain", s), Dial(prefix + " Release", r / MaxEnvSeconds)];
        var carrierDials = Envelope("Carrier", 0.01f, 0.6f, 0.7f, 0.3f);
        var modDials = Envelope("Mod", 0.005f, 0.4f, 0.3f, 0.3f);
        var psgDials = Envelope("PSG", 0.005f, 0.3f, 0.6f, 0.2f);

        var op1 = Unit(WavetableModules.WavetableTypeId, "Op1", 400f, 20f);
        var op2 = Unit(WavetableModules.WavetableTypeId, "Op2", 400f, 130f);
        var op3 = Unit(WavetableModules.WavetableTypeId, "Op3", 400f, 240f);
        var psg = Unit(WavetableModules.WavetableTypeId, "PSG", 400f, 350f);
        // The three FM operators play table 0 and the PSG plays table TablePulseWidth.
        foreach (var op in new[] { op1, op2, op3 }) op.Params["table"] = 0f;
        psg.Params["table"] = TablePulseWidth;
        var carrierEnv = Unit(GraphPrimitives.AdsrTypeId, "Carrier Env", 620f, 20f);
        var modEnv = Unit(GraphPrimitives.AdsrTypeId, "Mod Env", 620f, 130f);
        var psgEnv = Unit(GraphPrimitives.AdsrTypeId, "PSG Env", 620f, 240f);
        var gain2 = Unit(GraphPrimitives.MultiplierTypeId, "Op2 Depth Gain", 620f, 350f);
        var gain3 = Unit(GraphPrimitives.MultiplierTypeId, "Op3 Depth Gain", 620f, 420f);
        var fm = Unit(GraphPrimitives.MultiplierTypeId, "FM Amp", 780f, 20f);
        var square = Unit(GraphPrimitives.MultiplierTypeId, "PSG Amp", 780f, 90f);
        var squareMix = Unit(GraphPrimitives.MultiplierTypeId, "PSG Level", 940f, 90f);
        var outL = Unit(GraphPrimitives.MultiplierTypeId, "Output Gain L", 1100f, 20f);
        var outR = Unit(GraphPrimitives.MultiplierTypeId, "Output Gain R", 1100f, 90f);
        var chorus = Unit("fx.chorus", "Chorus", 1260f, 20f);
        var reverb = Unit("fx.reverb2", "Reverb", 1420f, 20f);
        reverb.Params["size"] = 0.4f;

        // Op1 takes only the note's pitch, so the carrier sounds at the played note; Op2, Op3 and
        // the PSG also take their coarse dial on the same pitch port.
        foreach (var op in new[] { op1, op2, op3, psg }) Link(null, ChainMath.NotesPitchPort, op, "pitch");
        Link(coarse2, "out", op2, "pitch", CoarseMin, CoarseMax);
        Link(coarse3, "out", op3, "pitch", CoarseMin, CoarseMax);
        Link(psgCoarse, "out", psg, "pitch", CoarseMin, CoarseMax);
        foreach (var (env, dials) in new[] { (carrierEnv, carrierDials), (modEnv, modDials), (psgEnv, psgDials) })
        {
            Link(null, ChainMath.NotesGatePort, env, "gate");
            Link(null, ChainMath.NotesTriggerPort, env, "trigger");
            Link(dials[0], "out", env, "attack", 0f, MaxEnvSeconds);
            Link(dials[1], "out", env, "decay", 0f, MaxEnvSeconds);
            Link(dials[2], "out", env, "sustain", 0f, 1f);
            Link(dials[3], "out", env, "release", 0f, MaxEnvSeconds);
        }
        // Op3 -> Op2 -> Op1, each depth scaled by the modulator envelope.
        foreach (var (from, into, dial, gain) in new[] { (op3, op2, depth3, gain3), (op2, op1, depth2, gain2) })
        {
            // Both depth gains take the one Mod Env, so a single envelope shapes the Op3 and Op2
            // modulation depths together.
            Link(from, "out", into, "fmIn");
            Link(dial, "out", gain, "a");
            Link(modEnv, "out", gain, "b");
            Link(gain, "out", into, "fmAmount", -DepthMax, DepthMax);
        }
        Link(op1, "out", fm, "a");
        Link(carrierEnv, "out", fm, "b");
        Link(psg, "out", square, "a");
        Link(psgEnv, "out", square, "b");
        Link(square, "out", squareMix, "a");
        Link(psgMix, "out", squareMix, "b");
        foreach (var output in new[] { outL, outR })
        {
            // The FM path and the PSG path both land on input a of each output gain, giving the
            // sum the class describes, and Output Level scales it on b.
            Link(fm, "out", output, "a");
            Link(squareMix, "out", output, "a");
            Link(level, "out", output, "b");
        }
        // The left and right gains are fed alike, so the two sides stay identical up to the
        // chorus.
        Link(outL, "out", chorus, "inL");
        Link(outR, "out", chorus, "inR");
        Link(chorusMix, "out", chorus, "mix");
        Link(chorus, "outL", reverb, "inL");
        Link(chorus, "outR", reverb, "inR");
        Link(reverbMix, "out", reverb, "mix");
        Link(reverb, "outL", null, "outL");
        Link(reverb, "outR", null, "outR");

        // There are 21 dials, so y ends at 20 + 21 × 70 = 1490 and the appended stages stack from
        // there: glide at 1490, velocity at 1560, warp controls at 1630 and the click layer at
        // 1770.
        SynthVoiceParts.AppendGlideStage(def, 20f, y, 240f, 20f);
        SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, 20f, y + 70f, 1200f, 300f);
        SynthVoiceParts.AppendWarpControls(def, [op1, op2, op3], 20f, y + 140f, 70f);
        SynthVoiceParts.AppendClickLayer(def, 20f, y + 280f, 70f, 1400f, 500f);
        return def;
    }
}
