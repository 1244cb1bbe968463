/*
 * Builds a fixed patch description for a polyphonic synth voice as a ModuleDefinition, then turns
 * it into a chain device. The definition holds panel controls, audio and modulation modules, and
 * the wires between them. Small factories create each ModuleInstance with a module type id, editor
 * coordinates and default params, and Wire records a port-to-port link with an optional output
 * scale. Build adds its components, then all wires, then hands the definition to the
 * SynthVoiceParts helpers for glide, velocity, LFO shape and warp, and only after that calls
 * StoreModuleFaces.Mark. Audio runs from oscillators and noise through per-source gains, a high
 * pass, a low pass, a picked VCA level, a stereo chorus and an output gain.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

// Freyja: a six-voice virtual analogue synth built on the BeatSynth graph.
//
// One saw and one pulse oscillator, a sub an octave down, and noise on top.
// A stepped high pass runs before the low pass; each step adds a hundred hertz
// above the floor.
public static class FreyjaModule
{
    public const string Name = "Freyja";
    /// <summary>
    /// Used for the definition's MaxVoices and set again on the device that BuildDevice makes from
    /// it.
    /// </summary>
    public const int DefaultVoices = 6;

    /// <summary>
    /// A fixed id, so every definition Build returns carries the same Id, which BuildDevice copies
    /// into SourceDefinitionId.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("f9e70a00-1000-4000-8000-000000000001");

    // Wavetable indices.
    public const float TablePulseWidth = 1f, TableAnalogSaw = 4f, TableSubTriangle = 8f;

    /// <summary>
    /// Fed to the Range Pick select in selector order: choice 0 (16') gives -12, choice 1 (8')
    /// gives 0 and choice 2 (4') gives +12.
    /// </summary>
    public const float RangeSixteenSemis = -12f, RangeEightSemis = 0f, RangeFourSemis = 12f;
    /// <summary>
    /// Wired only into the sub oscillator's pitch port, beside the range offset. With 16' chosen,
    /// that port sees -12 from the range pick and another -12 from this constant.
    /// </summary>
    public const float SubOctaveSemis = -12f;
    public const float PwmSweepSpan = 0.42f;   // ± around a mid 0.5 width

    // High-pass selector: floor plus one step per position.
    public const float HighPassMinHz = 20f, HighPassPerStepHz = 100f;

    /// <summary>
    /// Used both as the scale of the Cutoff dial's wire into the low pass and as the range Norm
    /// uses to set that dial's default.
    /// </summary>
    public const float CutoffMinHz = 20f, CutoffMaxHz = 12000f;
    /// <summary>
    /// Scale range of the Resonance dial's wire into the low-pass resonance port.
    /// </summary>
    public const float ResMin = 0.5f, ResMax = 8f;

    // Modulation depths and ranges, applied as scales on the wires.
    public const float EnvSweepHz = 6000f;
    /// <summary>
    /// Symmetric scale of the LFO-to-cutoff wire. EnvSweepHz, KeyTrackHz and DriftCutoffHz are used
    /// the same way on their own cutoff wires.
    /// </summary>
    public const float LfoFilterHz = 4000f;
    /// <summary>
    /// Key follow reads the voice pitch scaled 0..1, and its depth-scaled output reaches the cutoff
    /// through ±5000 Hz.
    /// </summary>
    public const float KeyTrackHz = 5000f;
    /// <summary>
    /// Shared by the LFO Rate dial's default, set through Norm, and by its wire into the LFO rate
    /// port, so the two use one range.
    /// </summary>
    public const float LfoRateMinHz = 0.05f, LfoRateMaxHz = 12f;
    public const float LfoDelayMaxSeconds = 3f;
    /// <summary>
    /// Vibrato scale: the LFO-to-pitch output lands on every oscillator's pitch port within ±0.6
    /// semitones.
    /// </summary>
    public const float LfoPitchSemis = 0.6f;
    /// <summary>
    /// Upper bound for attack, decay and release. It is used both for the dial defaults via Norm
    /// and for the wires into the envelope.
    /// </summary>
    public const float MaxEnvSeconds = 10f;
    /// <summary>
    /// The ±900 Hz scale of the cutoff drift path.
    /// </summary>
    public const float DriftCutoffHz = 900f;
    /// <summary>
    /// The VCA depth wire runs from 1 - 0.12 to 1 + 0.12, so level drift keeps the depth port
    /// within 0.88..1.12. The same value is also every Filter's default drive param.
    /// </summary>
    public const float DriftLevel = 0.12f;
    /// <summary>
    /// Top of both drift rate wires (0..1.5 Hz), and also the top of the chorus depth trim scale,
    /// whose floor is 0.5.
    /// </summary>
    public const float DriftRateMaxHz = 1.5f;
    /// <summary>
    /// The scale on each of the eight wires from the four source gains into the high-pass inputs.
    /// </summary>
    public const float MixerIntoFilter = 0.16f;
    /// <summary>
    /// Depth passed to the velocity stage, and also the Key Follow dial's default value.
    /// </summary>
    public const float VelocityDepthDefault = 0.35f;

    // Builds the chain device from the module definition.
    public static ChainDevice BuildDevice()
    {
        // Build runs first so that the device can be stamped with the definition's Id afterwards.
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        // Set on the device explicitly, even though the definition already carries the same
        // MaxVoices.
        device.MaxVoices = DefaultVoices;
        return device;
    }

    /// <summary>
    /// Creates a new definition on every call; nothing is cached, though all results share
    /// DefinitionId.
    /// </summary>
    public static ModuleDefinition Build()
    {
        var definition = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // ---- Controls ----
        var lfoRate = Dial("LFO Rate", Norm(4f, LfoRateMinHz, LfoRateMaxHz), 20, 20, LfoRateMinHz, LfoRateMaxHz, " Hz", 2);
        // Delay: the front panel's 0..3 s mapping.
        var lfoDelay = Dial("LFO Delay", 0.15f, 20, 90, 0f, LfoDelayMaxSeconds, " s", 2);
        // The wiring below refers to these instances only through their Id.
        definition.Components.Add(lfoRate); definition.Components.Add(lfoDelay);

        // Width 16'/8'/4'. Stepped, so the picker owns the pitch reference.
        var range = Selector("Range", 1f, 3, 20, 160, "16'", "8'", "4'");
        // Dials without a display range keep raw 0..1 values. Saw, Pulse, Sub and Noise reach
        // their gain multipliers through 0..1 wire scales.
        var saw = Dial("Saw", 0.85f, 20, 230);
        var pulse = Dial("Pulse", 0f, 20, 300);
        var pw = Dial("PW", 0.5f, 20, 370);
        var pwm = Dial("PWM", 0.2f, 20, 440);
        // Index 0 routes the delayed LFO, 1 a constant 0 and 2 the filter envelope, matching the
        // choice labels.
        var pwmSource = Selector("PWM Source", 0f, 3, 20, 510, "LFO", "Manual", "Env");
        var sub = Dial("Sub", 0.3f, 20, 580);
        var noise = Dial("Noise", 0f, 20, 615);
        var vibrato = Dial("DCO Vibrato", 0f, 20, 650);
        foreach (var control in new[] { range, saw, pulse, pw, pwm, pwmSource, sub, noise, vibrato })
            definition.Components.Add(control);

        // Four steps, default 0. The selector output is scaled from HighPassMinHz to
        // HighPassScaleTopHz on its way into the high-pass cutoff.
        var highPass = Selector("High Pass", 0f, 4, 20, 720, "0", "1", "2", "3");
        definition.Components.Add(highPass);
        // Norm(1400, 20, 12000) = 1380 / 11980 ≈ 0.115, the position that a linear map back over
        // 20..12000 turns into 1400 Hz.
        var cutoff = Dial("Cutoff", Norm(1400f, CutoffMinHz, CutoffMaxHz), 20, 790, CutoffMinHz, CutoffMaxHz, " Hz", 0);
        var resonance = Dial("Resonance", 0.2f, 20, 860);
        // Filter depths: Env (signed), LFO, Key.
        var envAmount = Dial("VCF Env", 0.72f, 20, 930, -1f, 1f, "", 2, true);
        var lfoFilter = Dial("VCF LFO", 0f, 20, 1000);
        var keyAmount = Dial("Key Follow", VelocityDepthDefault, 20, 1070);
        foreach (var control in new[] { cutoff, resonance, envAmount, lfoFilter, keyAmount })
            definition.Components.Add(control);

        // Two steps only, so the panel can set index 0 (filter envelope) or index 1 (voice gate)
        // on the VCA pick.
        var vca = Selector("VCA", 0f, 2, 20, 1140, "Env", "Gate");
        definition.Components.Add(vca);
        // Norm(0.010, 0, 10) = 0.001, a 10 ms attack. Decay 0.6 gives 0.06 and release 0.5 gives
        // 0.05, both over the same 0..10 s range.
        var attack = Dial("Attack", Norm(0.010f, 0f, MaxEnvSeconds), 20, 1210, 0f, MaxEnvSeconds, " s", 2);
        var decay = Dial("Decay", Norm(0.6f, 0f, MaxEnvSeconds), 20, 1280, 0f, MaxEnvSeconds, " s", 2);
        var sustain = Dial("Sustain", 0.7f, 20, 1350);
        var release = Dial("Release", Norm(0.5f, 0f, MaxEnvSeconds), 20, 1420, 0f, MaxEnvSeconds, " s", 2);
        foreach (var control in new[] { attack, decay, sustain, release })
            definition.Components.Add(control);

        // Default 1 is chorus mode I.
        var chorusMode = Selector("Chorus", 1f, 3, 20, 1490, "Off", "I", "II");
        var cDepth = Dial("Chorus Depth", 0.5f, 20, 1560);
        var drift = Dial("Drift", 0.4f, 20, 1630);
        var volume = Dial("Volume", 0.24f, 20, 1700);
        // Main out keeps its own level after the chorus.
        foreach (var control in new[] { chorusMode, cDepth, drift, volume })
            definition.Components.Add(control);

        // ---- Audio graph ----
        var noiseGen = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Noise Osc", EditorX = 400, EditorY = 380 };
        // Noise is generated at full level; its amount in the mix comes only from the Noise dial
        // through Noise Gain.
        noiseGen.Params["type"] = 0f; noiseGen.Params["level"] = 1f;
        definition.Components.Add(noiseGen);

        // Saw and Pulse get warp controls of their own.
        var saws = Osc("Saw Osc", TableAnalogSaw, 400, 20);
        // Osc gives the pulse table a starting position of 0.5 and the saw table 0.8. The pulse
        // position is then driven by the PW and PWM wires.
        var pulses = Osc("Pulse Osc", TablePulseWidth, 400, 140);
        var subOsc = Osc("Sub Osc", TableSubTriangle, 400, 260);
        definition.Components.Add(saws); definition.Components.Add(pulses); definition.Components.Add(subOsc);
        // All three oscillators follow the range pick; the sub adds its fixed octave.
        var range16 = Const("Range:16", RangeSixteenSemis, 200, 20);
        var range8 = Const("Range:8", RangeEightSemis, 200, 70);
        var range4 = Const("Range:4", RangeFourSemis, 200, 120);
        // Each Select3 here and below passes in0, in1 or in2 according to the value on its index
        // port.
        var rangePick = Select3("Range Pick", 320, 70);
        var subOctave = Const("Sub Octave", SubOctaveSemis, 260, 260);
        foreach (var m in new[] { range16, range8, range4, rangePick, subOctave }) definition.Components.Add(m);

        // Rate 4 matches the LFO Rate dial default, which is Norm(4) over 0.05..12 Hz.
        var lfoGen = new ModuleInstance { ModuleTypeId = "mod.lfo", Name = "LFO", EditorX = 260, EditorY = 400 };
        lfoGen.Params["wave"] = 1f; lfoGen.Params["rate"] = 4f;
        definition.Components.Add(lfoGen);

        // Delayed LFO (BeatSynth pattern): the ADSR is interruptible, so its
        // attack doubles as the delay after each new gate.
        var delayEnv = Adsr("LFO Delay Env", 260, 480, 0.15f, 0.001f, 1f, LfoRateMinHz);
        definition.Components.Add(delayEnv);
        // Takes the raw LFO on source and the delay envelope on depth. Its output feeds vibrato,
        // PWM choice 0 and the cutoff LFO path.
        var delayedLfo = Amount("LFO Delayed", 400, 440);
        definition.Components.Add(delayedLfo);
        var vibratoMod = Amount("LFO to Pitch", 400, 500);
        definition.Components.Add(vibratoMod);

        // PWM source picker: LFO / manual / env.
        var manualPwm = Const("PWM Manual", 0f, 400, 560);
        var pwmPick = Select3("PWM Pick", 560, 520);
        var pwmGain = Amount("PWM Gain", 720, 520);
        foreach (var m in new[] { manualPwm, pwmPick, pwmGain })
            definition.Components.Add(m);

        // Each Mul takes an oscillator on a and its level dial on b.
        var sawGain = Mul("Saw Gain", 560, 20);
        var pulseGain = Mul("Pulse Gain", 560, 140);
        var subGain = Mul("Sub Gain", 560, 260);
        var noiseGain = Mul("Noise Gain", 560, 380);
        foreach (var m in new[] { sawGain, pulseGain, subGain, noiseGain })
            definition.Components.Add(m);

        // High Pass runs before the low pass: steps 0–3, a hundred hertz each
        // above the floor.
        var hpf = Filter("High Pass Filter", 880, 20, 1f);
        var lowPass = Filter("Low Pass Filter", 1040, 20, 0f);
        lowPass.Params["poles"] = 1f;
        definition.Components.Add(hpf); definition.Components.Add(lowPass);

        // These params equal the values the Attack, Decay, Sustain and Release dial defaults map
        // to (0.01 s, 0.6 s, 0.7, 0.5 s). The dials drive them through wires.
        var filterEnv = Adsr("Env", 880, 300, 0.010f, 0.6f, 0.7f, 0.5f);
        definition.Components.Add(filterEnv);
        var filterEnvMod = Amount("Env to Cutoff", 1040, 300);
        var lfoMod = Amount("LFO to Cutoff", 1040, 370);
        var keyMod = Amount("Key to Cutoff", 1040, 440);
        foreach (var m in new[] { filterEnvMod, lfoMod, keyMod }) definition.Components.Add(m);

        // Both drift sources start at rate 0.3, then follow the Drift dial over 0..1.5 Hz.
        var cutoffDrift = Drift("Cutoff Drift", 880, 520);
        var levelDrift = Drift("Level Drift", 880, 590);
        var cutoffDriftDepth = Amount("Cutoff Drift Depth", 1040, 520);
        var levelDriftDepth = Amount("Level Drift Depth", 1040, 590);
        foreach (var m in new[] { cutoffDrift, levelDrift, cutoffDriftDepth, levelDriftDepth })
            definition.Components.Add(m);

        // VCA: Env follows the filter envelope; Gate opens flat while the note
        // is held.
        var vcaGate = Const("Gate Level", 1f, 1040, 660);
        var vcaPick = Select3("VCA Pick", 1200, 620);
        var vcaLevel = Amount("VCA Gate", 1200, 690);
        foreach (var m in new[] { vcaGate, vcaPick, vcaLevel }) definition.Components.Add(m);

        // Each channel takes the low-pass output on a and the picked, drift-scaled VCA level on b.
        var outLeft = Mul("VCA L", 1360, 20);
        var outRight = Mul("VCA R", 1360, 90);
        definition.Components.Add(outLeft); definition.Components.Add(outRight);

        // ---- Stereo chorus ----
        var chorus = new ModuleInstance { ModuleTypeId = "fx.ensemble", Name = "Chorus", EditorX = 1520, EditorY = 20 };
        definition.Components.Add(chorus);
        var mixOff = Const("Chorus Mix:Off", 0f, 1360, 300);
        var mixOn = Const("Chorus Mix:On", 1f, 1360, 350);
        // Mode 0 (Off) picks mix 0, rate 0.5 and depth 0.55. Mode 1 (I) picks mix 1 with the same
        // rate and depth. Mode 2 (II) picks mix 1, rate 0.83 and depth 0.95.
        var chorusMix = Select3("Chorus Mix Pick", 1520, 320);
        var rateI = Const("Chorus Rate:I", 0.5f, 1360, 400);
        var rateII = Const("Chorus Rate:II", 0.83f, 1360, 450);
        var chorusRate = Select3("Chorus Rate Pick", 1520, 420);
        var depthI = Const("Chorus Depth:I", 0.55f, 1360, 500);
        var depthII = Const("Chorus Depth:II", 0.95f, 1360, 550);
        var chorusDepth = Select3("Chorus Depth Pick", 1520, 520);
        // The Chorus Depth dial reaches this through a 0.5..1.5 scale on its depth port.
        var depthTrim = Amount("Chorus Depth Trim", 1680, 520);
        foreach (var m in new[] { mixOff, mixOn, chorusMix, rateI, rateII, chorusRate, depthI, depthII, chorusDepth, depthTrim })
            definition.Components.Add(m);
        // The Volume dial is applied after the chorus on both sides, scaled 0..1.
        var volL = Mul("Output Gain L", 1840, 20);
        var volR = Mul("Output Gain R", 1840, 90);
        definition.Components.Add(volL); definition.Components.Add(volR);

        // ---- Wiring ----

        // Range picks the octave all three oscillators follow.
        definition.Wires.Add(Wire(range.Id, "out", rangePick.Id, "index"));
        definition.Wires.Add(Wire(range16.Id, "out", rangePick.Id, "in0"));
        definition.Wires.Add(Wire(range8.Id, "out", rangePick.Id, "in1"));
        definition.Wires.Add(Wire(range4.Id, "out", rangePick.Id, "in2"));
        foreach (var osc in new[] { saws, pulses, subOsc })
        {
            // Each oscillator's pitch port gets the voice pitch and the range offset here, and the
            // vibrato path further down.
            definition.Wires.Add(Wire(null, "pitch", osc.Id, "pitch"));
            definition.Wires.Add(Wire(rangePick.Id, "out", osc.Id, "pitch"));
        }
        // Only the sub receives this extra octave wire.
        definition.Wires.Add(Wire(subOctave.Id, "out", subOsc.Id, "pitch"));

        // LFO rate + Delayed LFO.
        definition.Wires.Add(Wire(lfoRate.Id, "out", lfoGen.Id, "rate", LfoRateMinHz, LfoRateMaxHz));
        // Voice gate and trigger reach the delay envelope, so the delay restarts with each new
        // note.
        definition.Wires.Add(Wire(null, "gate", delayEnv.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", delayEnv.Id, "trigger"));
        definition.Wires.Add(Wire(lfoDelay.Id, "out", delayEnv.Id, "attack", 0f, LfoDelayMaxSeconds));
        definition.Wires.Add(Wire(lfoGen.Id, "out", delayedLfo.Id, "source"));
        definition.Wires.Add(Wire(delayEnv.Id, "out", delayedLfo.Id, "depth"));
        // Every oscillator can read the same LFO pitch path.
        foreach (var osc in new[] { saws, pulses, subOsc })
        {
            // The same signed ±0.6 scale on all three oscillators keeps them moving together under
            // vibrato.
            definition.Wires.Add(Wire(vibratoMod.Id, "out", osc.Id, "pitch",
                -LfoPitchSemis, LfoPitchSemis));
        }
        // The vibrato knob sets the depth of the pitch path only. Delayed LFO also drives PWM in0
        // and the cutoff LFO, which the knob does not reach.
        definition.Wires.Add(Wire(delayedLfo.Id, "out", vibratoMod.Id, "source"));
        definition.Wires.Add(Wire(vibrato.Id, "out", vibratoMod.Id, "depth"));

        // Pulse width: the manual knob, then the picked PWM source.
        definition.Wires.Add(Wire(pw.Id, "out", pulses.Id, "position", 0f, 1f));
        definition.Wires.Add(Wire(pwmSource.Id, "out", pwmPick.Id, "index"));
        definition.Wires.Add(Wire(delayedLfo.Id, "out", pwmPick.Id, "in0"));
        definition.Wires.Add(Wire(manualPwm.Id, "out", pwmPick.Id, "in1"));
        definition.Wires.Add(Wire(filterEnv.Id, "out", pwmPick.Id, "in2"));
        definition.Wires.Add(Wire(pwmPick.Id, "out", pwmGain.Id, "source"));
        definition.Wires.Add(Wire(pwm.Id, "out", pwmGain.Id, "depth"));
        definition.Wires.Add(Wire(pwmGain.Id, "out", pulses.Id, "position", -PwmSweepSpan, PwmSweepSpan));

        definition.Wires.Add(Wire(saws.Id, "out", sawGain.Id, "a"));
        definition.Wires.Add(Wire(saw.Id, "out", sawGain.Id, "b", 0, 1));
        definition.Wires.Add(Wire(pulses.Id, "out", pulseGain.Id, "a"));
        definition.Wires.Add(Wire(pulse.Id, "out", pulseGain.Id, "b", 0, 1));
        definition.Wires.Add(Wire(subOsc.Id, "out", subGain.Id, "a"));
        definition.Wires.Add(Wire(sub.Id, "out", subGain.Id, "b", 0, 1));
        definition.Wires.Add(Wire(noiseGen.Id, "out", noiseGain.Id, "a"));
        definition.Wires.Add(Wire(noise.Id, "out", noiseGain.Id, "b", 0, 1));
        // Filter intake: every source, padded, into both sides of the high pass.
        foreach (var port in new[] { "inL", "inR" })
        {
            // Each of the four gain outputs is wired to both inL and inR, so the mono source mix
            // enters both channels the same way.
            foreach (var gain in new[] { sawGain, pulseGain, subGain, noiseGain })
                definition.Wires.Add(Wire(gain.Id, "out", hpf.Id, port, -MixerIntoFilter, MixerIntoFilter));
        }
        // The top end, HighPassScaleTopHz, is a static field declared at the end of the class.
        definition.Wires.Add(Wire(highPass.Id, "out", hpf.Id, "cutoff", HighPassMinHz, HighPassScaleTopHz));
        definition.Wires.Add(Wire(hpf.Id, "outL", lowPass.Id, "inL"));
        definition.Wires.Add(Wire(hpf.Id, "outR", lowPass.Id, "inR"));
        // Four more wires land on this cutoff port below: envelope, LFO, key follow and drift.
        definition.Wires.Add(Wire(cutoff.Id, "out", lowPass.Id, "cutoff", CutoffMinHz, CutoffMaxHz));
        definition.Wires.Add(Wire(resonance.Id, "out", lowPass.Id, "resonance", ResMin, ResMax));

        definition.Wires.Add(Wire(null, "gate", filterEnv.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", filterEnv.Id, "trigger"));
        definition.Wires.Add(Wire(attack.Id, "out", filterEnv.Id, "attack", 0f, MaxEnvSeconds));
        definition.Wires.Add(Wire(decay.Id, "out", filterEnv.Id, "decay", 0f, MaxEnvSeconds));
        definition.Wires.Add(Wire(sustain.Id, "out", filterEnv.Id, "sustain", 0f, 1f));
        definition.Wires.Add(Wire(release.Id, "out", filterEnv.Id, "release", 0f, MaxEnvSeconds));

        // Cutoff modulation: envelope, LFO, key follow, drift.
        definition.Wires.Add(Wire(filterEnv.Id, "out", filterEnvMod.Id, "source"));
        // A -1..1 scale to match the signed VCF Env dial.
        definition.Wires.Add(Wire(envAmount.Id, "out", filterEnvMod.Id, "depth", -1f, 1f));
        definition.Wires.Add(Wire(filterEnvMod.Id, "out", lowPass.Id, "cutoff", -EnvSweepHz, EnvSweepHz));
        definition.Wires.Add(Wire(delayedLfo.Id, "out", lfoMod.Id, "source"));
        definition.Wires.Add(Wire(lfoFilter.Id, "out", lfoMod.Id, "depth"));
        definition.Wires.Add(Wire(lfoMod.Id, "out", lowPass.Id, "cutoff", -LfoFilterHz, LfoFilterHz));
        // The voice pitch, scaled 0..1, is the key follow source.
        definition.Wires.Add(Wire(null, "pitch", keyMod.Id, "source", 0f, 1f));
        definition.Wires.Add(Wire(keyAmount.Id, "out", keyMod.Id, "depth"));
        definition.Wires.Add(Wire(keyMod.Id, "out", lowPass.Id, "cutoff", -KeyTrackHz, KeyTrackHz));

        // One Drift dial drives both drift rates and both drift depths.
        definition.Wires.Add(Wire(drift.Id, "out", cutoffDrift.Id, "rate", 0f, DriftRateMaxHz));
        definition.Wires.Add(Wire(drift.Id, "out", levelDrift.Id, "rate", 0f, DriftRateMaxHz));
        definition.Wires.Add(Wire(cutoffDrift.Id, "out", cutoffDriftDepth.Id, "source"));
        definition.Wires.Add(Wire(drift.Id, "out", cutoffDriftDepth.Id, "depth"));
        definition.Wires.Add(Wire(cutoffDriftDepth.Id, "out", lowPass.Id, "cutoff", -DriftCutoffHz, DriftCutoffHz));
        definition.Wires.Add(Wire(levelDrift.Id, "out", levelDriftDepth.Id, "source"));
        definition.Wires.Add(Wire(drift.Id, "out", levelDriftDepth.Id, "depth"));

        // Select3(0=Env, 1=Gate, 2=Gate Level) picks what level the VCA passes.
        definition.Wires.Add(Wire(vca.Id, "out", vcaPick.Id, "index"));
        definition.Wires.Add(Wire(filterEnv.Id, "out", vcaPick.Id, "in0"));
        definition.Wires.Add(Wire(null, "gate", vcaPick.Id, "in1"));
        definition.Wires.Add(Wire(vcaGate.Id, "out", vcaPick.Id, "in2"));
        definition.Wires.Add(Wire(vcaPick.Id, "out", vcaLevel.Id, "source"));
        // With DriftLevel 0.12, the depth port sees a value between 0.88 and 1.12.
        definition.Wires.Add(Wire(levelDriftDepth.Id, "out", vcaLevel.Id, "depth", 1f - DriftLevel, 1f + DriftLevel));
        definition.Wires.Add(Wire(lowPass.Id, "outL", outLeft.Id, "a"));
        definition.Wires.Add(Wire(vcaLevel.Id, "out", outLeft.Id, "b"));
        definition.Wires.Add(Wire(lowPass.Id, "outR", outRight.Id, "a"));
        definition.Wires.Add(Wire(vcaLevel.Id, "out", outRight.Id, "b"));

        // Chorus: the mode picks mix, rate and depth; the depth knob trims it.
        definition.Wires.Add(Wire(outLeft.Id, "out", chorus.Id, "inL"));
        definition.Wires.Add(Wire(outRight.Id, "out", chorus.Id, "inR"));
        definition.Wires.Add(Wire(chorusMode.Id, "out", chorusMix.Id, "index"));
        definition.Wires.Add(Wire(mixOff.Id, "out", chorusMix.Id, "in0"));
        definition.Wires.Add(Wire(mixOn.Id, "out", chorusMix.Id, "in1"));
        // Modes 1 and 2 both read mixOn, so only mode 0 turns the chorus mix off.
        definition.Wires.Add(Wire(mixOn.Id, "out", chorusMix.Id, "in2"));
        definition.Wires.Add(Wire(chorusMix.Id, "out", chorus.Id, "mix"));
        definition.Wires.Add(Wire(chorusMode.Id, "out", chorusRate.Id, "index"));
        definition.Wires.Add(Wire(rateI.Id, "out", chorusRate.Id, "in0"));
        definition.Wires.Add(Wire(rateI.Id, "out", chorusRate.Id, "in1"));
        definition.Wires.Add(Wire(rateII.Id, "out", chorusRate.Id, "in2"));
        definition.Wires.Add(Wire(chorusRate.Id, "out", chorus.Id, "rate"));
        definition.Wires.Add(Wire(chorusMode.Id, "out", chorusDepth.Id, "index"));
        definition.Wires.Add(Wire(depthI.Id, "out", chorusDepth.Id, "in0"));
        definition.Wires.Add(Wire(depthI.Id, "out", chorusDepth.Id, "in1"));
        definition.Wires.Add(Wire(depthII.Id, "out", chorusDepth.Id, "in2"));
        definition.Wires.Add(Wire(chorusDepth.Id, "out", depthTrim.Id, "source"));
        // A scale of 0.5 to DriftRateMaxHz (1.5) on the trim depth.
        definition.Wires.Add(Wire(cDepth.Id, "out", depthTrim.Id, "depth", 0.5f, DriftRateMaxHz));
        definition.Wires.Add(Wire(depthTrim.Id, "out", chorus.Id, "depth"));
        definition.Wires.Add(Wire(chorus.Id, "outL", volL.Id, "a"));
        definition.Wires.Add(Wire(volume.Id, "out", volL.Id, "b", 0, 1));
        definition.Wires.Add(Wire(chorus.Id, "outR", volR.Id, "a"));
        definition.Wires.Add(Wire(volume.Id, "out", volR.Id, "b", 0, 1));

        // A null target: the final gain pair leaves the definition as outL and outR.
        definition.Wires.Add(Wire(volL.Id, "out", null, "outL"));
        definition.Wires.Add(Wire(volR.Id, "out", null, "outR"));

        // ---- Performance: glide, velocity, LFO shape, warp ----
        SynthVoiceParts.AppendGlideStage(definition, 20, 1770, 2000, 20);
        SynthVoiceParts.AppendVelocityStage(definition, VelocityDepthDefault, 20, 1840, 2000, 300);
        SynthVoiceParts.AppendLfoShapeControls(definition, lfoGen, 20, 1910, 70);
        SynthVoiceParts.AppendWarpControls(definition, new[] { saws, pulses }, 20, 2120, 70);

        // Runs last, once every component and wire, including the appended stages, is in place.
        StoreModuleFaces.Mark(definition);
        return definition;
    }

    /// <summary>
    /// Returns value's linear position within min..max, clamped to 0..1. For example Norm(4, 0.05,
    /// 12) = 3.95 / 11.95 ≈ 0.33; values below min give 0 and values above max give 1.
    /// </summary>
    public static float Norm(float value, float min, float max)
    {
        var span = max - min;
        return System.Math.Clamp((value - min) / span, 0f, 1f);
    }

    /// <summary>
    /// Params["value"] holds the raw position. Display fields are set only when displayMax &gt;
    /// displayMin, so calls that keep the default 0, 0 get no display range, unit, decimals or
    /// sign.
    /// </summary>
    static ModuleInstance Dial(string name, float value, float x, float y,
        float displayMin = 0f, float displayMax = 0f, string unit = "", int decimals = 0, bool signed = false)
    {
        var dial = new ModuleInstance { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y };
        dial.Params["value"] = value;
        if (displayMax > displayMin)
        {
            dial.DisplayMin = displayMin; dial.DisplayMax = displayMax;
            dial.DisplayUnit = unit; dial.DisplayDecimals = decimals; dial.DisplaySigned = signed;
        }
        return dial;
    }

    /// <summary>
    /// Stores value and count as params. DisplayChoices is cleared and refilled only when at least
    /// one name is given.
    /// </summary>
    static ModuleInstance Selector(string name, float value, int steps, float x, float y, params string[] names)
    {
        var selector = new ModuleInstance { ModuleTypeId = "ctl.selector", Name = name, EditorX = x, EditorY = y };
        selector.Params["value"] = value; selector.Params["count"] = steps;
        if (names is { Length: > 0 })
        {
            selector.DisplayChoices.Clear();
            selector.DisplayChoices.AddRange(names);
        }
        return selector;
    }

    static ModuleInstance Osc(string name, float table, float x, float y)
        => new()
        {
            ModuleTypeId = "gen.wavetable",
            Name = name,
            EditorX = x,
            EditorY = y,
            Params = { ["table"] = table, ["position"] = table == TableAnalogSaw ? 0.8f : 0.5f }
        };

    static ModuleInstance Filter(string name, float x, float y, float kind)
        => new()
        {
            ModuleTypeId = "fx.multifilter",
            Name = name,
            EditorX = x,
            EditorY = y,
            Params = { ["kind"] = kind, ["poles"] = 0f, ["resonance"] = 0.7071f, ["drive"] = DriftLevel }
        };

    static ModuleInstance Mul(string name, float x, float y)
        => new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    static ModuleInstance Amount(string name, float x, float y)
        => new() { ModuleTypeId = "mod.amount", Name = name, EditorX = x, EditorY = y };

    static ModuleInstance Const(string name, float value, float x, float y)
        => new() { ModuleTypeId = "math.const", Name = name, EditorX = x, EditorY = y,
            Params = { ["value"] = value } };

    static ModuleInstance Select3(string name, float x, float y)
        => new() { ModuleTypeId = "math.select3", Name = name, EditorX = x, EditorY = y };

    static ModuleInstance Drift(string name, float x, float y)
        => new() { ModuleTypeId = "mod.drift", Name = name, EditorX = x, EditorY = y, Params = { ["rate"] = 0.3f } };

    /// <summary>
    /// Stores the four times as the envelope's params; wires into the attack, decay, sustain or
    /// release ports can drive them from dials.
    /// </summary>
    static ModuleInstance Adsr(string name, float x, float y,
        float attack, float decay, float sustain, float release)
        => new()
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

    /// <summary>
    /// A null module id is used here for the voice's own pitch, gate and trigger inputs and for the
    /// final outputs. Both scale fields stay null when no range is passed.
    /// </summary>
    static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null)
        => new()
        {
            FromModuleId = from,
            FromPortId = fromPort,
            ToModuleId = to,
            ToPortId = toPort,
            ScaleMin = scaleMin,
            ScaleMax = scaleMax
        };

    /// <summary>
    /// A static readonly field computed when the type initializes, from HighPassMinHz plus
    /// GraphPrimitives.SelectorStep of the per-step constant. Build reads it for the high-pass
    /// cutoff wire.
    /// </summary>
    public static readonly float HighPassScaleTopHz = HighPassMinHz + GraphPrimitives.SelectorStep(HighPassPerStepHz);
}
