namespace Selbevex.Audio;
using Selbevex.Core;

/// <summary>
/// OpStack: a 4-operator phase-modulation instrument. Op4 modulates Op3, Op3
/// modulates Op2 and Op2 modulates Op1, each modulation depth being a depth dial
/// multiplied by the shared modulator envelope. Op1 is the carrier (its output
/// goes through the amplitude envelope, the output level, chorus and reverb to
/// the audio bus); Op2-4 are modulators.
/// </summary>
public static class OpStackModule
{
    public const string Name = "OpStack";
    /// <summary>
    /// Fixed id. BuildDevice copies it into SourceDefinitionId, so a device can be traced back to
    /// this definition.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("0946fdb1-0001-4000-8000-0000000fda01");

    public const float DepthMax = 8f;     // modulation depth range per op
    /// <summary>
    /// The coarse dials' 0..1 range spans these 60 semitones. For example, 0.4 gives 0 and 0.5
    /// gives +6.
    /// </summary>
    public const float CoarseMin = -24f, CoarseMax = 36f; // op semitone offset
    public const int DefaultVoices = 8;

    // Controller dials are normalized 0-1 and written as "value" params on the
    // dial modules.
    public const float VelocityDepthDefault = 0.8f;

    /// <summary>An OpStack device built from the definition.</summary>
    public static ChainDevice BuildDevice()
    {
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        // The definition's id is recorded on the device, not a new one.
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    public static ModuleDefinition Build()
    {
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // Primary controls: scalar-output controllers rendered as dials in the
        // editor panel.
        var r2 = Dial("Op2 Depth", 0.25f, 20, 20);
        var r3 = Dial("Op3 Depth", 0.1875f, 20, 90);
        var r4 = Dial("Op4 Depth", 0.125f, 20, 160);
        // Through the -24..36 scaling, these defaults give +12 (0.6), +7 (0.51666665) and +19
        // (0.71666664) semitones.
        var coarse2 = Dial("Op2 Coarse", 0.6f, 20, 230);
        var coarse3 = Dial("Op3 Coarse", 0.51666665f, 20, 300);
        var coarse4 = Dial("Op4 Coarse", 0.71666664f, 20, 370);
        var level = Dial("Output Level", 0.45f, 20, 440);
        var chorusMix = Dial("Chorus Mix", 0.25f, 20, 510);
        var reverbMix = Dial("Reverb Mix", 0.12f, 20, 580);
        foreach (var m in new[] { r2, r3, r4, coarse2, coarse3, coarse4, level, chorusMix, reverbMix })
            def.Components.Add(m);

        // Envelope stage dials: one set for the carrier (amplitude), one for the
        // modulators (modulation index scaled by depth).
        var carrierAtk = Dial("Carrier Attack", 0.02f, 20, 650);
        var carrierDec = Dial("Carrier Decay", 0.35f, 20, 720);
        var carrierSus = Dial("Carrier Sustain", 0.65f, 20, 790);
        var carrierRel = Dial("Carrier Release", 0.4f, 20, 860);
        foreach (var e in new[] { carrierAtk, carrierDec, carrierSus, carrierRel }) def.Components.Add(e);
        var modAtk = Dial("Mod Attack", 0.005f, 20, 930);
        var modDec = Dial("Mod Decay", 0.5f, 20, 1000);
        var modSus = Dial("Mod Sustain", 0.2f, 20, 1070);
        var modRel = Dial("Mod Release", 0.3f, 20, 1140);
        foreach (var e in new[] { modAtk, modDec, modSus, modRel }) def.Components.Add(e);

        // Operators: wavetable oscillators with an FM input.
        var op1 = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Op1", EditorX = 400, EditorY = 20 };
        op1.Params["table"] = 0f; op1.Params["position"] = 0f;
        var op2 = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Op2", EditorX = 400, EditorY = 130 };
        op2.Params["table"] = 0f; op2.Params["position"] = 0f;
        var op3 = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Op3", EditorX = 400, EditorY = 240 };
        op3.Params["table"] = 0f; op3.Params["position"] = 0f;
        var op4 = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Op4", EditorX = 400, EditorY = 350 };
        op4.Params["table"] = 0f; op4.Params["position"] = 0f;
        def.Components.Add(op1); def.Components.Add(op2); def.Components.Add(op3); def.Components.Add(op4);

        // Modulation-index chains: depth dial * mod envelope.
        var m2Gain = Mul("Op2 Depth Gain", 620, 350);
        var m3Gain = Mul("Op3 Depth Gain", 620, 420);
        var m4Gain = Mul("Op4 Depth Gain", 620, 490);
        def.Components.Add(m2Gain);
        def.Components.Add(m3Gain);
        def.Components.Add(m4Gain);

        // Envelopes and final amplitude / output stage.
        var ampEnv = Adsr("Carrier Env", 620, 20, 0.02f, 0.35f, 0.65f, 0.4f);
        var modEnv = Adsr("Mod Env", 620, 130, 0.005f, 0.5f, 0.2f, 0.3f);
        def.Components.Add(ampEnv);
        def.Components.Add(modEnv);

        var ampGainL = Mul("Amp Gain L", 780, 20);
        var ampGainR = Mul("Amp Gain R", 780, 90);
        def.Components.Add(ampGainL);
        def.Components.Add(ampGainR);

        var outGainL = Mul("Output Gain L", 940, 20);
        var outGainR = Mul("Output Gain R", 940, 90);
        def.Components.Add(outGainL);
        def.Components.Add(outGainR);

        // Effect tail: chorus then reverb, mix amounts driven by the dial modules.
        var chorus = new ModuleInstance { ModuleTypeId = "fx.chorus", Name = "Chorus", EditorX = 1100, EditorY = 20 };
        var reverb = new ModuleInstance { ModuleTypeId = "fx.reverb2", Name = "Reverb2" , EditorX = 1260, EditorY = 20 };
        reverb.Params["size"] = 0.35f;
        reverb.Params["damping"] = 0.55f;
        def.Components.Add(chorus);
        def.Components.Add(reverb);

        // Pitch distribution: every operator tunes off the same voice pitch.
        def.Wires.Add(Wire(null, "pitch", op1.Id, "pitch"));
        def.Wires.Add(Wire(null, "pitch", op2.Id, "pitch"));
        def.Wires.Add(Wire(null, "pitch", op3.Id, "pitch"));
        def.Wires.Add(Wire(null, "pitch", op4.Id, "pitch"));

        // Operator coarse tuning: coarse dial maps 0..1 to a semitone offset.
        def.Wires.Add(Wire(coarse2.Id, "out", op2.Id, "pitch", CoarseMin, CoarseMax));
        def.Wires.Add(Wire(coarse3.Id, "out", op3.Id, "pitch", CoarseMin, CoarseMax));
        def.Wires.Add(Wire(coarse4.Id, "out", op4.Id, "pitch", CoarseMin, CoarseMax));

        // Envelopes: voice gate to both, plus stage dials.
        def.Wires.Add(Wire(null, "gate", ampEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", ampEnv.Id, "trigger"));
        def.Wires.Add(Wire(null, "gate", modEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", modEnv.Id, "trigger"));
        // Attack, decay and release dials span 0..8, and sustain spans 0..1. OpStackPresets
        // divides times by 8 to match, so changing 8f here needs the same change there.
        def.Wires.Add(Wire(carrierAtk.Id, "out", ampEnv.Id, "attack", 0f, 8f));
        def.Wires.Add(Wire(carrierDec.Id, "out", ampEnv.Id, "decay", 0f, 8f));
        def.Wires.Add(Wire(carrierSus.Id, "out", ampEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(carrierRel.Id, "out", ampEnv.Id, "release", 0f, 8f));
        def.Wires.Add(Wire(modAtk.Id, "out", modEnv.Id, "attack", 0f, 8f));
        def.Wires.Add(Wire(modDec.Id, "out", modEnv.Id, "decay", 0f, 8f));
        def.Wires.Add(Wire(modSus.Id, "out", modEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(modRel.Id, "out", modEnv.Id, "release", 0f, 8f));

        // Op4 -> Op3: depth dial * mod env into Op3's FM amount.
        def.Wires.Add(Wire(op4.Id, "out", op3.Id, "fmIn"));
        def.Wires.Add(Wire(r4.Id, "out", m4Gain.Id, "a"));
        def.Wires.Add(Wire(modEnv.Id, "out", m4Gain.Id, "b"));
        // This scales to -DepthMax..DepthMax. OpStackPresets.Depth divides by DepthMax, so the two
        // must stay in step.
        def.Wires.Add(Wire(m4Gain.Id, "out", op3.Id, "fmAmount", -DepthMax, DepthMax));

        // Op3 -> Op2: depth dial * mod env.
        def.Wires.Add(Wire(op3.Id, "out", op2.Id, "fmIn"));
        def.Wires.Add(Wire(r3.Id, "out", m3Gain.Id, "a"));
        def.Wires.Add(Wire(modEnv.Id, "out", m3Gain.Id, "b"));
        def.Wires.Add(Wire(m3Gain.Id, "out", op2.Id, "fmAmount", -DepthMax, DepthMax));

        // Op2 -> Op1 (carrier). Carrier output goes to audio (through the env).
        def.Wires.Add(Wire(op2.Id, "out", op1.Id, "fmIn"));
        def.Wires.Add(Wire(r2.Id, "out", m2Gain.Id, "a"));
        def.Wires.Add(Wire(modEnv.Id, "out", m2Gain.Id, "b"));
        def.Wires.Add(Wire(m2Gain.Id, "out", op1.Id, "fmAmount", -DepthMax, DepthMax));

        // Amplitude: carrier * ampEnv gives the final mono signal before level.
        def.Wires.Add(Wire(op1.Id, "out", ampGainL.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", ampGainL.Id, "b"));
        def.Wires.Add(Wire(op1.Id, "out", ampGainR.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", ampGainR.Id, "b"));

        // Output level: amplitude * dial.
        def.Wires.Add(Wire(ampGainL.Id, "out", outGainL.Id, "a"));
        // The level dial is scaled 0..1, the same range on both channels, so the level stays equal
        // across L and R.
        def.Wires.Add(Wire(level.Id, "out", outGainL.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(ampGainR.Id, "out", outGainR.Id, "a"));
        def.Wires.Add(Wire(level.Id, "out", outGainR.Id, "b", 0f, 1f));

        // Shared effect tail (mix amounts from the chorus/reverb dial modules).
        def.Wires.Add(Wire(outGainL.Id, "out", chorus.Id, "inL"));
        def.Wires.Add(Wire(outGainR.Id, "out", chorus.Id, "inR"));
        def.Wires.Add(Wire(chorusMix.Id, "out", chorus.Id, "mix", 0f, 1f));
        def.Wires.Add(Wire(chorus.Id, "outL", reverb.Id, "inL"));
        def.Wires.Add(Wire(chorus.Id, "outR", reverb.Id, "inR"));
        def.Wires.Add(Wire(reverbMix.Id, "out", reverb.Id, "mix", 0f, 1f));
        def.Wires.Add(Wire(reverb.Id, "outL", null, "outL"));
        def.Wires.Add(Wire(reverb.Id, "outR", null, "outR"));

        // Adjustable playability stages: glide, velocity depth, warp, click
        // layer.
        SynthVoiceParts.AppendGlideStage(def, 20, 510, 240, 20);
        SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, 20, 580, 1200, 300);
        SynthVoiceParts.AppendWarpControls(def, new[] { op1, op2, op3, op4 }, 20, 650, 70);
        SynthVoiceParts.AppendClickLayer(def, 20, 790, 70, 1400, 500);
        return def;
    }

    static ModuleInstance Dial(string name, float value, float x, float y) =>
        new()
        {
            ModuleTypeId = "ctl.dial",
            Name = name,
            EditorX = x,
            EditorY = y,
            Params = { ["value"] = value }
        };

    static ModuleInstance Mul(string name, float x, float y) =>
        new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release) =>
        new()
        {
            ModuleTypeId = "env.adsr",
            Name = name,
            EditorX = x,
            EditorY = y,
            Params =
            {
                ["attack"] = attack,
                ["decay"] = decay,
                ["sustain"] = sustain,
                ["release"] = release
            }
        };

    static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null) =>
        new()
        {
            FromModuleId = from,
            FromPortId = fromPort,
            ToModuleId = to,
            ToPortId = toPort,
            ScaleMin = scaleMin,
            ScaleMax = scaleMax
        };
}
