/*
 * Builds a fixed patch graph for an electric-piano voice and wraps it as a chain device. Build
 * first creates every component: user dials, then the operator, envelope, math and effect modules,
 * all placed by editor coordinates. It then wires them, so each wire refers to a module that
 * already exists. Wires with a null module id link to the definition's own note inputs (pitch,
 * gate, trigger, velocity) and its two outputs. Shared voice stages are appended afterwards, and
 * the finished definition is marked last.
 */
using System;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Rhodine is an electric-piano synth: a tine operator and a bell operator
/// phase-modulate a shared sine carrier, which then runs through a tone stack,
/// a tone filter, drive, stereo tremolo, phaser and chorus.
/// </summary>
public static class RhodineModule
{
    /// <summary>
    /// Fixed id, so every build of this module carries the same definition id, which BuildDevice
    /// copies onto the device as its source.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("70171000-1000-4000-8000-000000000001");
    public const string Name = "Rhodine";
    public const int DefaultVoices = 8;

    public const float TineRatioMin = 0f;
    public const float TineRatioMax = 31f;
    public const float BellRatioMin = 24f;
    public const float BellRatioMax = 55f;
    public const float IndexMax = 5.5f;
    public const float BellShare = 0.55f;
    public const float TineDecayMax = 3.0f;
    public const float BellDecayMax = 1.2f;
    public const float MaxEnvSeconds = 8.0f;
    public const float KeyScaleDepth = 0.9f;
    public const float KeyScaleLowNote = 36f;
    public const float KeyScaleHighNote = 108f;
    public const float ToneMinHz = 700f;
    public const float ToneMaxHz = 14000f;

    public const float BassGainDb = 9f;
    public const float BarkGainDb = 10f;
    public const float AirGainDb = 9f;
    public const float BarkHz = 1100f;
    public const float BarkQ = 1.1f;

    public const float TremRateMin = 0.3f;
    public const float TremRateMax = 10f;
    public const float TremSwing = 0.55f;
    public const float PhaserRateMin = 0.05f;
    public const float PhaserRateMax = 4f;
    public const float PhaserFeedbackDefault = 0.55f;
    public const float VelocityDepthDefault = 0.45f;

    /// <summary>
    /// Each call builds a new definition and converts it through the registry. It then stamps the
    /// source id and the default voice count of 8 onto the device.
    /// </summary>
    public static ChainDevice BuildDevice()
    {
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    /// <summary>Tine and bell operators phase-modulate a sine carrier, followed by the effect chain.</summary>
    public static ModuleDefinition Build()
    {
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // Tine operator controls.
        var ratio = Dial("Tine Ratio", Norm(14f, TineRatioMin, TineRatioMax),
            20f, 20f, TineRatioMin, TineRatioMax, " st", 1);
        // No display range is passed, so both display bounds stay 0 and Dial leaves this dial's
        // display settings unset.
        var tine = Dial("Tine", 0.55f, 20f, 90f);
        var tineDecay = Dial("Tine Decay", Norm(0.5f, 0f, TineDecayMax),
            20f, 160f, 0f, TineDecayMax, " s", 2);
        var tineVelocity = Dial("Tine Velocity", 0.7f, 20f, 230f);
        var keyScale = Dial("Key Scale", 0.5f, 20f, 300f);

        foreach (var d in new[] { ratio, tine, tineDecay, tineVelocity, keyScale })
            def.Components.Add(d);

        // Bell operator controls.
        var bell = Dial("Bell", 0.12f, 20f, 370f);
        // The default is Norm(36, 24, 55) = 12 / 31 ≈ 0.387, which the 24–55 scale on the bell
        // pitch wire maps back to 36 semitones.
        var bellRatio = Dial("Bell Ratio", Norm(KeyScaleLowNote, BellRatioMin, BellRatioMax),
            20f, 440f, BellRatioMin, BellRatioMax, " st", 1);
        var bellDecay = Dial("Bell Decay", Norm(0.14f, 0f, BellDecayMax),
            20f, 510f, 0f, BellDecayMax, " s", 2);

        foreach (var d in new[] { bell, bellRatio, bellDecay })
            def.Components.Add(d);

        // Amp envelope: 0 through 8 s per stage.
        var attack = Dial("Attack", Norm(0.004f, 0f, MaxEnvSeconds),
            20f, 580f, 0f, MaxEnvSeconds, " s", 3);
        var decay = Dial("Decay", Norm(2.2f, 0f, MaxEnvSeconds),
            20f, 650f, 0f, MaxEnvSeconds, " s", 2);
        var sustain = Dial("Sustain", 0.35f, 20f, 720f);
        var release = Dial("Release", Norm(0.5f, 0f, MaxEnvSeconds),
            20f, 790f, 0f, MaxEnvSeconds, " s", 2);

        foreach (var d in new[] { attack, decay, sustain, release })
            def.Components.Add(d);

        // Output dials stay neutral at noon (0 dB).
        var bass = Dial("Bass", 0.5f, 20f, 860f, -BassGainDb, BassGainDb, " dB", 1, true);
        var bark = Dial("Bark", 0.5f, 20f, 930f, -BarkGainDb, BarkGainDb, " dB", 1, true);
        var air = Dial("Air", 0.5f, 20f, 1000f, -AirGainDb, AirGainDb, " dB", 1, true);
        // Norm(9000, 700, 14000) = 8300 / 13300 ≈ 0.624.
        var tone = Dial("Tone", Norm(9000f, ToneMinHz, ToneMaxHz),
            20f, 1070f, ToneMinHz, ToneMaxHz, " Hz");

        foreach (var d in new[] { bass, bark, air, tone })
            def.Components.Add(d);

        // Tremolo controls.
        var tremRate = Dial("Tremolo Rate", Norm(4.5f, TremRateMin, TremRateMax),
            20f, 1140f, TremRateMin, TremRateMax, " Hz", 2);
        // Starts at 0, so the tremolo swing is off until the dial is raised.
        var tremolo = Dial("Tremolo", 0f, 20f, 1210f);
        var tremStereo = Dial("Tremolo Stereo", 1f, 20f, 1280f);

        foreach (var d in new[] { tremRate, tremolo, tremStereo })
            def.Components.Add(d);

        var phaserRate = Dial("Phaser Rate", Norm(0.35f, PhaserRateMin, PhaserRateMax),
            20f, 1350f, PhaserRateMin, PhaserRateMax, " Hz", 2);
        var phaser = Dial("Phaser", 0f, 20f, 1420f);
        var chorus = Dial("Chorus", 0.2f, 20f, 1490f);
        var drive = Dial("Drive", 0.1f, 20f, 1560f);
        var volume = Dial("Volume", 0.12f, 20f, 1630f);

        foreach (var d in new[] { phaserRate, phaser, chorus, drive, volume })
            def.Components.Add(d);

        // ── DSP operators ───────────────────────────────────────────────
        var tineOp = Op("Tine", 400f, 20f);
        var bellOp = Op("Bell", 400f, 140f);
        var carrier = Op("Carrier", 880f, 20f);
        def.Components.Add(tineOp);
        def.Components.Add(bellOp);
        def.Components.Add(carrier);

        // Initial stage values match the dial defaults (tine decay 0.5 s, amp 0.004 / 2.2 / 0.35 /
        // 0.5). The tine release reuses the 0.3 constant as a plain number. Decay and release of
        // the tine and bell envelopes are later driven by their decay dials.
        var tineEnv = Adsr("Tine Env", 400f, 260f, 0.002f, 0.5f, 0f, TremRateMin);
        var bellEnv = Adsr("Bell Env", 400f, 380f, 0.001f, 0.14f, 0f, 0.1f);
        var ampEnv = Adsr("Amp Env", 400f, 500f, 0.004f, 2.2f, 0.35f, 0.5f);
        foreach (var d in new[] { tineEnv, bellEnv, ampEnv }) def.Components.Add(d);

        var tineEnvAmt = Amount("Tine Env Amount", 560f, 260f);
        var tineVelAmt = Amount("Tine Vel Amount", 560f, 320f);
        var keyAmt = Amount("Key Scale Amount", 560f, 380f);
        var keyGain = Amount("Key Gain", 640f, 380f);
        var tineIndex = Amount("Tine Index", 720f, 280f);
        // Fixed modulation amount of 5.5 fed to the carrier's fmAmount port. The per-operator
        // depth is shaped upstream instead.
        var index = Const("Index", IndexMax, 400f, 620f);
        var fbConst = Const("Phaser Feedback", PhaserFeedbackDefault, 400f, 680f);
        // Constant 1 wired into the key gain depth alongside the scaled key amount.
        var keyUnity = Const("Key Unity", 1f, 640f, 440f);
        foreach (var d in new[] { tineEnvAmt, tineVelAmt, keyAmt, keyGain, tineIndex, index, fbConst, keyUnity }) def.Components.Add(d);

        var bellEnvAmt = Amount("Bell Env Amount", 560f, 440f);
        var tineVca = Mul("Tine VCA", 720f, 20f);
        var bellVca = Mul("Bell VCA", 720f, 140f);
        foreach (var d in new[] { bellEnvAmt, tineVca, bellVca }) def.Components.Add(d);

        var ampL = Mul("Amp L", 1040f, 20f);
        var ampR = Mul("Amp R", 1040f, 90f);
        def.Components.Add(ampL);
        def.Components.Add(ampR);

        // Three-band tone stack after the amp VCAs.
        var eq = new ModuleInstance
        {
            ModuleTypeId = "fx.eq3", Name = "Tone Stack",
            EditorX = 1200f, EditorY = 20f,
        };
        // Centres the tone stack's mid band on 1100 Hz with Q 1.1. The Bark dial then sets only
        // its gain.
        eq.Params["midFreq"] = BarkHz;
        eq.Params["midQ"] = BarkQ;
        def.Components.Add(eq);

        // Shared Tone LPF and stereo saturator.
        var filter = Filter("Tone Filter", 1360f, 20f);
        def.Components.Add(filter);

        var sat = new ModuleInstance
        {
            ModuleTypeId = "fx.saturator", Name = "Amp Drive",
            EditorX = 1520f, EditorY = 20f,
        };
        // The mix parameter starts at 1, but the Drive dial is also wired to the mix port below.
        sat.Params["character"] = 0f;
        sat.Params["mix"] = 1f;
        def.Components.Add(sat);

        // Tremolo LFO; its swing is scaled around unity gain (±55%).
        var tremLfo = new ModuleInstance
        {
            ModuleTypeId = "mod.lfo", Name = "Tremolo LFO",
            EditorX = 1200f, EditorY = 260f,
        };
        // The initial rate of 4.5 Hz equals the Tremolo Rate dial's default after scaling.
        tremLfo.Params["wave"] = 0f;
        tremLfo.Params["rate"] = 4.5f;
        def.Components.Add(tremLfo);

        var tremPhaseR = Amount("Tremolo Phase R", 1360f, 320f);
        var tremL = Amount("Tremolo Swing L", 1520f, 260f);
        var tremR = Amount("Tremolo Swing R", 1520f, 320f);
        var gainL = Mul("Tremolo Gain L", 1680f, 260f);
        var gainR = Mul("Tremolo Gain R", 1680f, 320f);
        foreach (var d in new[] { tremPhaseR, tremL, tremR, gainL, gainR }) def.Components.Add(d);

        var phaserFx = new ModuleInstance
        {
            ModuleTypeId = "fx.phaser", Name = "Phaser",
            EditorX = 1840f, EditorY = 20f,
        };
        var chorusFx = new ModuleInstance
        {
            ModuleTypeId = "fx.chorus", Name = "Chorus",
            EditorX = 2000f, EditorY = 20f,
        };
        def.Components.Add(phaserFx);
        def.Components.Add(chorusFx);

        var outL = Mul("Output Gain L", 2160f, 20f);
        var outR = Mul("Output Gain R", 2160f, 90f);
        def.Components.Add(outL);
        def.Components.Add(outR);

        // ── Wiring ──────────────────────────────────────────────────────

        void Connect(ModuleInstance source, string fromPort, ModuleInstance target,
            string toPort, float? scaleMin = null, float? scaleMax = null) =>
            def.Wires.Add(Wire(source.Id, fromPort, target.Id, toPort, scaleMin, scaleMax));

        // Operator pitch: carrier follows the note, tine and bell add their ratio offsets.
        def.Wires.Add(Wire(null, "pitch", carrier.Id, "pitch"));
        def.Wires.Add(Wire(null, "pitch", tineOp.Id, "pitch"));
        Connect(ratio, "out", tineOp, "pitch", TineRatioMin, TineRatioMax);
        def.Wires.Add(Wire(null, "pitch", bellOp.Id, "pitch"));
        Connect(bellRatio, "out", bellOp, "pitch", BellRatioMin, BellRatioMax);

        // Every envelope gets both gate and trigger from the note.
        foreach (var envelope in new[] { tineEnv, bellEnv, ampEnv })
        {
            def.Wires.Add(Wire(null, "gate", envelope.Id, "gate"));
            def.Wires.Add(Wire(null, "trigger", envelope.Id, "trigger"));
        }

        // One dial sets both decay and release, so the tine fades at the same rate whether the key
        // is held or let go.
        Connect(tineDecay, "out", tineEnv, "decay", 0f, TineDecayMax);
        Connect(tineDecay, "out", tineEnv, "release", 0f, TineDecayMax);
        Connect(bellDecay, "out", bellEnv, "decay", 0f, BellDecayMax);
        Connect(bellDecay, "out", bellEnv, "release", 0f, BellDecayMax);
        Connect(attack, "out", ampEnv, "attack", 0f, MaxEnvSeconds);
        Connect(decay, "out", ampEnv, "decay", 0f, MaxEnvSeconds);
        Connect(sustain, "out", ampEnv, "sustain", 0f, 1f);
        Connect(release, "out", ampEnv, "release", 0f, MaxEnvSeconds);

        // Tine modulation index: envelope, key scaling and velocity.
        Connect(tineEnv, "out", tineEnvAmt, "source");
        Connect(tine, "out", tineEnvAmt, "depth");
        // Note pitch enters the key-scale amount through a fixed scale range, and the Key Scale
        // dial sets how much of it passes.
        def.Wires.Add(Wire(null, "pitch", keyAmt.Id, "source", -0.5f, 1.2638888f));
        Connect(keyScale, "out", keyAmt, "depth");
        def.Wires.Add(Wire(null, "velocity", tineVelAmt.Id, "source"));
        Connect(tineVelocity, "out", tineVelAmt, "depth");
        // The reversed 1-to-0 range inverts the velocity dial into the tine index source, next to
        // the velocity amount wired on the following line.
        Connect(tineVelocity, "out", tineIndex, "source", 1f, 0f);
        Connect(tineVelAmt, "out", tineIndex, "source");
        Connect(keyUnity, "out", keyGain, "depth");
        // The key amount is scaled from 0.9 down to -0.9 onto the same depth port as the unity
        // constant. That depth then multiplies the tine envelope amount, and the result becomes
        // the tine index depth.
        Connect(keyAmt, "out", keyGain, "depth", KeyScaleDepth, -KeyScaleDepth);
        Connect(tineEnvAmt, "out", keyGain, "source");
        Connect(keyGain, "out", tineIndex, "depth");
        // The tine VCA multiplies the raw tine operator by the combined index, and its output is
        // what modulates the carrier.
        Connect(tineOp, "out", tineVca, "a");
        Connect(tineIndex, "out", tineVca, "b");

        Connect(bellEnv, "out", bellEnvAmt, "source");
        Connect(bell, "out", bellEnvAmt, "depth");
        Connect(bellOp, "out", bellVca, "a");
        Connect(bellEnvAmt, "out", bellVca, "b");

        // Both modulators drive the carrier's phase input.
        Connect(tineVca, "out", carrier, "fmIn");
        // The bell output is scaled to ±0.55 before it joins the tine on the carrier's fmIn.
        Connect(bellVca, "out", carrier, "fmIn", -BellShare, BellShare);
        Connect(index, "out", carrier, "fmAmount");
        // The same mono carrier signal feeds both amp VCAs, each multiplied by the amp envelope.
        // Left and right stay identical until the tremolo.
        Connect(carrier, "out", ampL, "a");
        Connect(ampEnv, "out", ampL, "b");
        Connect(carrier, "out", ampR, "a");
        Connect(ampEnv, "out", ampR, "b");

        Connect(ampL, "out", eq, "inL");
        Connect(ampR, "out", eq, "inR");
        // Tone-stack gains use the same symmetric dB ranges as the dials' display, so the shown
        // value matches the applied gain.
        Connect(bass, "out", eq, "lowGain", -BassGainDb, BassGainDb);
        Connect(bark, "out", eq, "midGain", -BarkGainDb, BarkGainDb);
        Connect(air, "out", eq, "highGain", -AirGainDb, AirGainDb);

        Connect(eq, "outL", filter, "inL");
        Connect(eq, "outR", filter, "inR");
        Connect(tone, "out", filter, "cutoff", ToneMinHz, ToneMaxHz);

        Connect(filter, "outL", sat, "inL");
        Connect(filter, "outR", sat, "inR");
        // Drive feeds both the drive and mix ports. At drive 0 the saturator's mix is also 0.
        Connect(drive, "out", sat, "drive", 0f, 1f);
        Connect(drive, "out", sat, "mix", 0f, 1f);

        // Tremolo: the right channel's LFO phase is set by the stereo dial.
        Connect(tremRate, "out", tremLfo, "rate", TremRateMin, TremRateMax);
        Connect(tremLfo, "out", tremPhaseR, "source");
        // The stereo dial's range runs from 1 to -1. Its default of 1 lands on -1, so the right
        // LFO swings against the left, while a dial at 0 keeps both in step.
        Connect(tremStereo, "out", tremPhaseR, "depth", 1f, -1f);
        Connect(tremLfo, "out", tremL, "source");
        Connect(tremolo, "out", tremL, "depth");
        Connect(tremPhaseR, "out", tremR, "source");
        Connect(tremolo, "out", tremR, "depth");

        Connect(sat, "outL", gainL, "a");
        // The range 0.45 to 1.55 is 1 ± 0.55 (the lower bound equals 1 − TremSwing numerically).
        // This centres the tremolo gain on unity.
        Connect(tremL, "out", gainL, "b",
            VelocityDepthDefault, 1f + TremSwing);
        Connect(sat, "outR", gainR, "a");
        Connect(tremR, "out", gainR, "b",
            VelocityDepthDefault, 1f + TremSwing);

        Connect(gainL, "out", phaserFx, "inL");
        Connect(gainR, "out", phaserFx, "inR");
        Connect(phaserRate, "out", phaserFx, "rate", PhaserRateMin, PhaserRateMax);
        Connect(phaser, "out", phaserFx, "depth", 0f, 1f);
        // Phaser feedback is a fixed constant of 0.55 with no user dial.
        Connect(fbConst, "out", phaserFx, "feedback");

        Connect(phaserFx, "outL", chorusFx, "inL");
        Connect(phaserFx, "outR", chorusFx, "inR");
        Connect(chorus, "out", chorusFx, "mix", 0f, 1f);

        Connect(chorusFx, "outL", outL, "a");
        // Volume scales both output channels by the same 0–1 value, default 0.12.
        Connect(volume, "out", outL, "b", 0f, 1f);
        Connect(chorusFx, "outR", outR, "a");
        Connect(volume, "out", outR, "b", 0f, 1f);
        // A null target module id routes the final gains to the definition's outL and outR ports.
        def.Wires.Add(Wire(outL.Id, "out", null, "outL"));
        def.Wires.Add(Wire(outR.Id, "out", null, "outR"));

        // Shared stages are appended after the core wiring, at editor positions below the existing
        // components. The LFO shape controls are attached to the tremolo LFO.
        SynthVoiceParts.AppendGlideStage(def, 20f, 1700f, 2320f, 20f);
        SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, 20f, 1770f, 2320f, 300f);
        SynthVoiceParts.AppendLfoShapeControls(def, tremLfo, 20f, 1840f, 70f);
        SynthVoiceParts.AppendClickLayer(def, 20f, 2050f, 70f, 2320f, 600f);
        // Called last, on the fully built definition.
        StoreModuleFaces.Mark(def);
        return def;
    }

    /// <summary>
    /// Maps a value linearly into 0–1 and clamps it. For example, Norm(14, 0, 31) ≈ 0.4516, and any
    /// value outside the range gives 0 or 1.
    /// </summary>
    public static float Norm(float value, float min, float max) =>
        Math.Clamp((value - min) / (max - min), 0f, 1f);

    /// <summary>
    /// Display range, unit, decimals and sign are set only when displayMax &gt; displayMin. Plain
    /// 0–1 dials keep the defaults.
    /// </summary>
    static ModuleInstance Dial(string name, float value, float x, float y,
        float displayMin = 0f, float displayMax = 0f, string unit = "", int decimals = 0,
        bool signed = false)
    {
        var d = new ModuleInstance { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y };
        d.Params["value"] = value;
        if (displayMax > displayMin)
        {
            d.DisplayMin = displayMin;
            d.DisplayMax = displayMax;
            d.DisplayUnit = unit;
            d.DisplayDecimals = decimals;
            d.DisplaySigned = signed;
        }
        return d;
    }

    static ModuleInstance Op(string name, float x, float y) =>
        new() { ModuleTypeId = "gen.wavetable", Name = name, EditorX = x, EditorY = y,
            Params = { ["table"] = 0f, ["position"] = 0f } };

    /// <summary>
    /// Multifilter with kind, poles and drive at 0, and resonance fixed at 0.7071. Only its cutoff
    /// is wired.
    /// </summary>
    static ModuleInstance Filter(string name, float x, float y) =>
        new() { ModuleTypeId = "fx.multifilter", Name = name, EditorX = x, EditorY = y,
            Params = { ["kind"] = 0f, ["poles"] = 0f, ["resonance"] = 0.7071f,
                ["drive"] = 0f } };

    static ModuleInstance Mul(string name, float x, float y) =>
        new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    static ModuleInstance Amount(string name, float x, float y) =>
        new() { ModuleTypeId = "mod.amount", Name = name, EditorX = x, EditorY = y };

    static ModuleInstance Const(string name, float value, float x, float y) =>
        new() { ModuleTypeId = "math.const", Name = name, EditorX = x, EditorY = y,
            Params = { ["value"] = value } };

    static ModuleInstance Adsr(string name, float x, float y, float attack,
        float decay, float sustain, float release) =>
        new() { ModuleTypeId = "env.adsr", Name = name, EditorX = x, EditorY = y,
            Params = { ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain,
                ["release"] = release } };

    /// <summary>
    /// Module ids are nullable so one helper builds both internal wires and wires to the
    /// definition's own inputs and outputs. Null scale bounds leave the wire unscaled.
    /// </summary>
    static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) =>
        new()
        {
            FromModuleId = from, FromPortId = fromPort,
            ToModuleId = to, ToPortId = toPort,
            ScaleMin = scaleMin, ScaleMax = scaleMax,
        };
}
