using System;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Bueller — ensemble strings and brass. Six section dials (contrabass …
/// trumpet) over 16'/8'/4' oscillator tracks, separate bass, string and brass
/// filters, string and brass envelopes, a shared part vibrato, and a phaser
/// followed by an ensemble effect.</summary>
public static class BuellerModule
{
    public const string Name = "Bueller";

    /// <summary>Max simultaneous voices.</summary>
    public const int DefaultVoices = 12;

    /// <summary>A chain device built from this definition; SourceDefinitionId binds
    /// it to the definition's id.</summary>
    public static ChainDevice BuildDevice()
    {
        var d = Build();
        // The device takes its voice limit from the definition only as far as the registry copies
        // it, so BuildDevice also sets MaxVoices on the device itself.
        var dev = ModuleRegistry.DeviceFromDefinition(d);
        dev.SourceDefinitionId = d.Id;
        dev.MaxVoices = DefaultVoices;                  // ensure ensemble, not mono
        return dev;
    }

    /// <summary>Builds the Bueller module definition: controls, voice graph and wiring.</summary>
    public static ModuleDefinition Build()
    {
        // MaxVoices is set here and again on the device in BuildDevice, so both report
        // DefaultVoices.
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // --- Controls: section levels (norm 0..1). ---
        var contrabass = Dial("Contrabass", 0f,    x: 20, y: 20);
        var cello      = Dial("Cello",      0f,    x: 20, y: 90);
        var viola      = Dial("Viola",      0.8f,  x: 20, y: 160);
        var violin     = Dial("Violin",     0.6f,  x: 20, y: 230);
        var horns      = Dial("Horn",       0f,    x: 20, y: 300);
        var trumpet    = Dial("Trumpet",    0f,    x: 20, y: 370);
        foreach (var m in new[] { contrabass, cello, viola, violin, horns, trumpet }) def.Components.Add(m);

        // Tone dials store a 0..1 position that the cutoff wires below scale back to Hz over the
        // same Min/Max span. Example: Bass Tone at 900 Hz gives 750 / 3850 ≈ 0.195, and the
        // 150..4000 wire maps it back to 900 Hz. Changing a span constant keeps the default
        // frequency, because dial and wire share the constant.
        var toneBass     = Dial("Bass Tone",         Norm(900, BassToneMinHz, BassToneMaxHz),   x: 20, y: 440);
        // 260 Hz over 60..1500 gives 200 / 1440 ≈ 0.139.
        var bodyStrings  = Dial("Strings Body",      Norm(260, StringsBodyMinHz, StringsBodyMaxHz), x: 20, y: 510);
        // 5500 Hz over 600..12000 gives 4900 / 11400 ≈ 0.43.
        var toneStrings  = Dial("Strings Tone",      Norm(5500, StringsToneMinHz, StringsToneMaxHz), x: 20, y: 580);
        // 1400 Hz over 150..8000 gives 1250 / 7850 ≈ 0.159.
        var toneBrass    = Dial("Brass Tone",         Norm(1400, BrassToneMinHz, BrassToneMaxHz),  x: 20, y: 650);
        // Resonance 2 over 0.5..8 gives 1.5 / 7.5 = 0.2.
        var brassRes     = Dial("Brass Resonance",     Norm(2, BrassResMin, BrassResMax),  x: 20, y: 720);
        var brassEnvAmt  = Dial("Brass Env Amount",  0.4f,      x: 20, y: 790);
        foreach (var m in new[] { toneBass, bodyStrings, toneStrings, toneBrass, brassRes, brassEnvAmt }) def.Components.Add(m);

        // Time dials store seconds divided by the wire's maximum, because their wires scale from
        // 0. Example: 0.35 / 4 = 0.0875, which the 0..4 s attack wire turns back into 0.35 s. The
        // same holds for Sustain: 0.6 / 8 = 0.075 gives 0.6 s.
        var crescendo  = Dial("Crescendo",   0.35f / MaxCrescendoSeconds, x: 20, y: 860);
        var sustain    = Dial("Sustain",     0.6f / MaxSustainSeconds, x: 20, y: 930);
        // 0.03 / 6 = 0.005 and 0.5 / 6 ≈ 0.083 give 0.03 s and 0.5 s on the 0..MaxEnvSeconds
        // wires.
        var brassAttack = Dial("Brass Attack",  0.03f / MaxEnvSeconds, x: 20, y: 1000);
        var brassDecay  = Dial("Brass Decay",   0.5f / MaxEnvSeconds, x: 20, y: 1070);
        var brassSustain= Dial("Brass Sustain", 0.6f,    x: 20, y: 1140);
        var brassRelease= Dial("Brass Release", PhaserRateMinHz,    x: 20, y: 1210);
        foreach (var m in new[] { crescendo, sustain, brassAttack, brassDecay, brassSustain, brassRelease })
            def.Components.Add(m);

        // Octave detune and part vibrato.
        var registerDetune = Dial("Register Detune", 0.5f, x: 20, y: 1280);
        // 5.5 Hz over 1..10 gives 0.5. The rate wire uses the same 1..VibratoRateMaxHz span, so
        // this reproduces 5.5 Hz. This matches the LFO's own rate param.
        var vibratoRate    = Dial("Vibrato Rate",  Norm(5.5f, VibratoRateMinHz, VibratoRateMaxHz), x: 20, y: 1350);
        // With depth 0 the vibrato gain outputs zero, so by default no vibrato reaches the
        // oscillators.
        var vibratoDepth   = Dial("Vibrato Depth", 0,      x: 20, y: 1420);
        foreach (var m in new[] { registerDetune, vibratoRate, vibratoDepth }) def.Components.Add(m);

        // 0.3 Hz over 0.05..5 gives 0.25 / 4.95 ≈ 0.0505. The rate wire spans PhaserRateMinHz..5,
        // which equals PhaserRateMaxHz, so it maps back to 0.3 Hz.
        var phaserRate     = Dial("Phaser Rate",     Norm(0.3f, PhaserRateMinHz, PhaserRateMaxHz), x: 20, y: 1490);
        // Phaser depth starts at 0, so the phaser is in the chain but starts with no sweep.
        var phaserDepth    = Dial("Phaser Depth",    0,      x: 20, y: 1560);
        // 0.3 over 0..0.9 gives 1/3. The feedback wire tops out at PhaserFeedbackMax, also 0.9, so
        // it returns 0.3.
        var phaserFeedback = Dial("Phaser Feedback", Norm(0.3f, 0, 0.9f), x: 20, y: 1630);
        var ensembleMix    = Dial("Ensemble",        1,      x: 20, y: 1700);
        // 0.6 Hz over 0.1..3 gives 0.5 / 2.9 ≈ 0.172. The rate wire uses the same 0.1..3 literals,
        // so both must change together.
        var ensembleRate   = Dial("Ensemble Rate",   Norm(0.6f, 0.1f, 3f),  x: 20, y: 1770);
        var ensembleDepth  = Dial("Ensemble Depth",  0.7f,   x: 20, y: 1840);
        var ensembleWidth  = Dial("Ensemble Width",  0.8f,   x: 20, y: 1910);
        foreach (var m in new[] { phaserRate, phaserDepth, phaserFeedback, ensembleMix, ensembleRate, ensembleDepth, ensembleWidth })
            def.Components.Add(m);

        var outputLevel = Dial("Output Level", 0.14f, x: 20, y: 1980);
        def.Components.Add(outputLevel);

        // --- Oscillators: three tracks in 16'/8'/4' octaves. The 16' track plays
        // an octave below the note (its const "Tap 16'" source), the 4' track an
        // octave above (its const "Tap 4'"). ---
        var osc16 = Osc("Osc 16'", x: 400, y: 20);
        var osc8  = Osc("Osc 8'",  x: 400, y: 140);
        var osc4  = Osc("Osc 4'",  x: 400, y: 260);
        def.Components.Add(osc16); def.Components.Add(osc8); def.Components.Add(osc4);
        // Tap values are semitone offsets added on the oscillators' pitch ports together with the
        // note pitch. -12 puts the 16' track an octave down, +12 puts the 4' track an octave up.
        var tap16 = Const("Tap 16'", SixteenFootSemis, x: 260, y: 20);
        var tap4  = Const("Tap 4'",  FourFootSemis, x: 260, y: 260);
        def.Components.Add(tap16); def.Components.Add(tap4);

        // --- Section gains (oscillator track times section dial). ---
        var gainBass    = Mul("Contrabass Gain", x: 560, y: 20);
        var gainCello   = Mul("Cello Gain",      x: 560, y: 90);
        var gainViola   = Mul("Viola Gain",      x: 560, y: 160);
        var gainViolin  = Mul("Violin Gain",     x: 560, y: 230);
        var gainHorns   = Mul("Horn Gain",       x: 560, y: 300);
        var gainTrump   = Mul("Trumpet Gain",    x: 560, y: 370);
        foreach (var m in new[] { gainBass, gainCello, gainViola, gainViolin, gainHorns, gainTrump }) def.Components.Add(m);

        // --- Filters: the bass track has one filter; the string track runs
        // two filters in series (body, then tone); the brass track has its own. ---
        var filterBass    = Filter("Bass Filter",          x: 720, y: 40,  kind: 0);
        var filterBody    = Filter("Strings Body Filter",    x: 720, y: 180, kind: 1);
        var filterStrings = Filter("Strings Tone Filter",    x: 880, y: 180, kind: 0);
        var filterBrass   = Filter("Brass Filter",           x: 720, y: 330, kind: 0);
        foreach (var m in new[] { filterBass, filterBody, filterStrings, filterBrass })
            def.Components.Add(m);

        // --- Envelopes: strings and brass. ---
        var strEnv    = Adsr("String Env", x: 1040, y: 120, attack: 0.35f, decay: 0.01f, sustain: 1.0f, release: 0.6f);
        var brassAr   = Adsr("Brass Env", x: 1040, y: 330, attack: 0.03f, decay: 0.5f,  sustain: 0.6f, release: 0.3f);
        foreach (var m in new[] { strEnv, brassAr }) def.Components.Add(m);

        // The brass env, scaled by the Brass Env Amount, sweeps the brass filter's cutoff.
        var brassEnvGain = Mul("Brass Env Gain", x: 1040, y: 420);
        def.Components.Add(brassEnvGain);

        var gateStr = Mul("String VCA",  x: 1200, y: 120);
        var gateBrs = Mul("Brass VCA",   x: 1200, y: 330);
        var outGain = Mul("Output Gain", x: 1360, y: 200);
        foreach (var m in new[] { gateStr, gateBrs, outGain }) def.Components.Add(m);

        // --- Part vibrato: an LFO scaled by the Vibrato Depth dial drives all
        // three oscillators' pitch together. ---
        var vibratoLfo  = new ModuleInstance { ModuleTypeId = "mod.lfo", Name = "Vibrato LFO", EditorX = 260, EditorY = 420 };
        vibratoLfo.Params["wave"] = 0f;
        vibratoLfo.Params["rate"] = 5.5f;
        def.Components.Add(vibratoLfo);
        var vibratoGain = Mul("Vibrato Gain", x: 400, y: 420);
        def.Components.Add(vibratoGain);

        // --- Effects chain: phaser effect, then an ensemble effect behind it. ---
        var phaser   = new ModuleInstance { ModuleTypeId = "fx.phaser",   Name = "Phaser",   EditorX = 1520, EditorY = 200 };
        var ensemble = new ModuleInstance { ModuleTypeId = "fx.ensemble", Name = "Ensemble", EditorX = 1680, EditorY = 200 };
        def.Components.Add(phaser); def.Components.Add(ensemble);

        // ---------------- Wiring ----------------
        def.Wires.Add(Wire(null, "pitch", osc16.Id, "pitch"));
        def.Wires.Add(Wire(null, "pitch", osc8.Id,  "pitch"));
        def.Wires.Add(Wire(null, "pitch", osc4.Id,  "pitch"));

        def.Wires.Add(Wire(tap16.Id, "out", osc16.Id, "pitch"));
        def.Wires.Add(Wire(tap4.Id,  "out", osc4.Id,  "pitch"));

        // Register detune onto the top track, on top of the octave.
        def.Wires.Add(Wire(registerDetune.Id, "out", osc4.Id, "pitch", scaleMin: -RegisterDetuneSemis, scaleMax: RegisterDetuneSemis));

        // Vibrato: LFO -> shared gain -> all oscillator 'pitch' ports.
        def.Wires.Add(Wire(vibratoRate.Id, "out", vibratoLfo.Id, "rate", scaleMin: 1f, scaleMax: VibratoRateMaxHz));
        def.Wires.Add(Wire(vibratoLfo.Id, "out", vibratoGain.Id, "a"));
        def.Wires.Add(Wire(vibratoDepth.Id, "out", vibratoGain.Id, "b", scaleMin: 0, scaleMax: 1f));
        // All three tracks take the same vibrato gain output, so the octaves stay locked in phase.
        // Depth 1 gives at most ±VibratoSemis, that is ±0.3 semitone.
        foreach (var osc in new[] { osc16, osc8, osc4 })
            def.Wires.Add(Wire(vibratoGain.Id, "out", osc.Id, "pitch", scaleMin: -VibratoSemis, scaleMax: VibratoSemis));

        // Section gains: track -> gain port "a", section dial -> gain port "b".
        def.Wires.Add(Wire(osc16.Id, "out", gainBass.Id, "a"));
        def.Wires.Add(Wire(contrabass.Id, "out", gainBass.Id, "b", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(osc8.Id, "out", gainCello.Id, "a"));
        def.Wires.Add(Wire(cello.Id,   "out", gainCello.Id, "b", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(osc8.Id, "out", gainViola.Id, "a"));
        def.Wires.Add(Wire(viola.Id,   "out", gainViola.Id, "b", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(osc4.Id, "out", gainViolin.Id, "a"));
        def.Wires.Add(Wire(violin.Id,  "out", gainViolin.Id, "b", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(osc8.Id, "out", gainHorns.Id, "a"));
        def.Wires.Add(Wire(horns.Id,   "out", gainHorns.Id, "b", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(osc4.Id, "out", gainTrump.Id, "a"));
        def.Wires.Add(Wire(trumpet.Id, "out", gainTrump.Id, "b", scaleMin: 0, scaleMax: 1));

        // Every section gain goes to both filter inputs, so each filter gets the same mono signal
        // on left and right.
        foreach (var port in new[] { "inL", "inR" })
        {
            def.Wires.Add(Wire(gainBass.Id,  "out",    filterBass.Id,    port));
            // Cello shares the bass filter with contrabass, so Bass Tone shapes both.
            def.Wires.Add(Wire(gainCello.Id, "out",    filterBass.Id,    port));
            def.Wires.Add(Wire(gainViola.Id,  "out",   filterBody.Id,   port));
            def.Wires.Add(Wire(gainViolin.Id, "out",   filterBody.Id,   port));
            def.Wires.Add(Wire(gainHorns.Id,  "out",   filterBrass.Id,  port));
            def.Wires.Add(Wire(gainTrump.Id,  "out",   filterBrass.Id,  port));
        }

        // String body filter feeds the string tone filter.
        def.Wires.Add(Wire(filterBody.Id, "outL", filterStrings.Id, "inL"));
        def.Wires.Add(Wire(filterBody.Id, "outR", filterStrings.Id, "inR"));

        // Tone dials -> filter cutoff and resonance ports.
        def.Wires.Add(Wire(toneBass.Id, "out",    filterBass.Id, "cutoff", scaleMin: BassToneMinHz, scaleMax: BassToneMaxHz));
        def.Wires.Add(Wire(bodyStrings.Id, "out", filterBody.Id, "cutoff",  scaleMin: StringsBodyMinHz, scaleMax: StringsBodyMaxHz));
        def.Wires.Add(Wire(toneStrings.Id, "out", filterStrings.Id, "cutoff", scaleMin: StringsToneMinHz, scaleMax: StringsToneMaxHz));
        def.Wires.Add(Wire(toneBrass.Id,  "out",   filterBrass.Id, "cutoff", scaleMin: BrassToneMinHz, scaleMax: BrassToneMaxHz));
        def.Wires.Add(Wire(brassRes.Id,   "out",   filterBrass.Id, "resonance", scaleMin: BrassResMin, scaleMax: BrassResMax));

        // Gate/Trigger star: the held key's note gate and trigger drive every envelope.
        foreach (var env in new[] { strEnv, brassAr })
        {
            def.Wires.Add(Wire(null, "gate",    env.Id, "gate"));
            def.Wires.Add(Wire(null, "trigger", env.Id, "trigger"));
        }

        // Crescendo replaces the string envelope's fixed 0.35 s attack with
        // 0..MaxCrescendoSeconds.
        def.Wires.Add(Wire(crescendo.Id, "out", strEnv.Id, "attack",  scaleMin: 0, scaleMax: MaxCrescendoSeconds));

        // Sustain dial drives the string envelope's release (0..MaxSustainSeconds).
        def.Wires.Add(Wire(sustain.Id, "out", strEnv.Id, "release", scaleMin: 0, scaleMax: MaxSustainSeconds));
        def.Wires.Add(Wire(brassAttack.Id, "out", brassAr.Id, "attack",  scaleMin: 0, scaleMax: MaxEnvSeconds));
        def.Wires.Add(Wire(brassDecay.Id, "out",   brassAr.Id, "decay",   scaleMin: 0, scaleMax: MaxEnvSeconds));
        def.Wires.Add(Wire(brassSustain.Id, "out", brassAr.Id, "sustain", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(brassRelease.Id, "out", brassAr.Id, "release", scaleMin: 0, scaleMax: MaxEnvSeconds));

        // Brass env amount: brass env (port "a") times env amount (port "b").
        def.Wires.Add(Wire(brassAr.Id, "out", brassEnvGain.Id, "a"));
        def.Wires.Add(Wire(brassEnvAmt.Id, "out", brassEnvGain.Id, "b"));
        // Brass env sweeps the brass tone filter's cutoff by up to ±BrassEnvSweepHz.
        def.Wires.Add(Wire(brassEnvGain.Id, "out", filterBrass.Id, "cutoff",
            scaleMin: -BrassEnvSweepHz, scaleMax: BrassEnvSweepHz));

        def.Wires.Add(Wire(filterBass.Id, "outL", gateStr.Id, "a"));
        def.Wires.Add(Wire(filterStrings.Id, "outL", gateStr.Id, "a"));
        def.Wires.Add(Wire(strEnv.Id, "out", gateStr.Id, "b"));
        def.Wires.Add(Wire(filterBrass.Id, "outL", gateBrs.Id, "a"));
        def.Wires.Add(Wire(brassAr.Id, "out", gateBrs.Id, "b"));

        // VCAs sum into the output gain, scaled by the Output Level dial.
        def.Wires.Add(Wire(gateStr.Id, "out", outGain.Id, "a"));
        def.Wires.Add(Wire(gateBrs.Id, "out", outGain.Id, "a"));
        def.Wires.Add(Wire(outputLevel.Id, "out", outGain.Id, "b", scaleMin: 0, scaleMax: 1));

        // Chain: output gain -> phaser -> ensemble -> module output ports.
        def.Wires.Add(Wire(outGain.Id, "out", phaser.Id, "inL"));
        def.Wires.Add(Wire(outGain.Id, "out", phaser.Id, "inR"));
        def.Wires.Add(Wire(phaserRate.Id, "out", phaser.Id, "rate", scaleMin: PhaserRateMinHz, scaleMax: 5f));
        def.Wires.Add(Wire(phaserDepth.Id, "out", phaser.Id, "depth", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(phaserFeedback.Id, "out", phaser.Id, "feedback", scaleMin: 0, scaleMax: PhaserFeedbackMax));

        def.Wires.Add(Wire(phaser.Id, "outL", ensemble.Id, "inL"));
        def.Wires.Add(Wire(phaser.Id, "outR", ensemble.Id, "inR"));
        def.Wires.Add(Wire(ensembleRate.Id, "out", ensemble.Id, "rate",  scaleMin: 0.1f, scaleMax: 3f));
        def.Wires.Add(Wire(ensembleDepth.Id, "out", ensemble.Id, "depth", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(ensembleWidth.Id, "out", ensemble.Id, "width", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(ensembleMix.Id, "out",   ensemble.Id, "mix", scaleMin: 0, scaleMax: 1));
        def.Wires.Add(Wire(ensemble.Id, "outL", null, "outL"));
        def.Wires.Add(Wire(ensemble.Id, "outR", null, "outR"));

        // ---- voice stages: glide, velocity, warp, LFO shape, click, noise ----
        SynthVoiceParts.AppendGlideStage(def, x: 20, y: 2050, chainX: 1840, chainY: 20);
        SynthVoiceParts.AppendVelocityStage(def, depth: VelocityDepthDefault, x: 20, y: 2120, chainX: 1840, chainY: 420);
        SynthVoiceParts.AppendWarpControls(def, new[] { osc16, osc8, osc4 }, x: 20, y: 2190, stride: 70);
        SynthVoiceParts.AppendLfoShapeControls(def, vibratoLfo, x: 20, y: 2330, stride: 70);
        SynthVoiceParts.AppendClickLayer(def, x: 20, y: 2540, stride: 70, chainX: 1840, chainY: 620);
        // Noise enters at the string body filter, so it passes through both string filters and the
        // string VCA.
        SynthVoiceParts.AppendNoiseLayer(def, filterBody, "inL", "inR", x: 20, y: 2680, stride: 70, chainX: 1840, chainY: 740);
        // Mark runs last so it sees the complete component list, including the appended stages.
        StoreModuleFaces.Mark(def);
        return def;
    }

    /// <summary>
    /// This fixed id is what BuildDevice writes into SourceDefinitionId. Changing it unbinds
    /// devices created earlier.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("4e04e04e-1000-4000-8000-000000000001");

    /// <summary>Wavetable index used by the oscillators.</summary>
    public const float TableAnalogSaw = 4f;

    /// <summary>Pitch offset of the 16' track, semitones.</summary>
    public const float SixteenFootSemis = -12f;

    /// <summary>Pitch offset of the 4' track, semitones.</summary>
    public const float FourFootSemis = 12f;

    /// <summary>Register detune: the Register Detune dial's ± semitone span on the 4' track.</summary>
    public const float RegisterDetuneSemis = 0.25f;

    /// <summary>Bass tone, string body and string tone filter cutoff spans, Hz.</summary>
    public const float BassToneMinHz = 150f;
    public const float BassToneMaxHz = 4000f;
    public const float StringsBodyMinHz = 60f;
    public const float StringsBodyMaxHz = 1500f;
    public const float StringsToneMinHz = 600f;
    public const float StringsToneMaxHz = 12000f;

    /// <summary>Brass filter cutoff span, Hz.</summary>
    public const float BrassToneMinHz = 150f;
    public const float BrassToneMaxHz = 8000f;

    /// <summary>Brass filter resonance span.</summary>
    public const float BrassResMin = 0.5f;
    public const float BrassResMax = 8f;

    /// <summary>Brass env amount: max cutoff sweep, Hz.</summary>
    public const float BrassEnvSweepHz = 5000f;

    /// <summary>Crescendo (string attack) dial max, seconds.</summary>
    public const float MaxCrescendoSeconds = 4f;

    /// <summary>Sustain (string release) dial max, seconds.</summary>
    public const float MaxSustainSeconds = 8f;

    /// <summary>Brass Attack/Decay/Release dial max, seconds.</summary>
    public const float MaxEnvSeconds = 6f;

    /// <summary>Part-vibrato rate span, Hz, and pitch depth, semitones.</summary>
    public const float VibratoRateMinHz = 1f;
    public const float VibratoRateMaxHz = 10f;
    public const float VibratoSemis = 0.3f;

    /// <summary>Phaser rate span, Hz, and the phaser feedback ceiling.</summary>
    public const float PhaserRateMinHz = 0.05f;
    public const float PhaserRateMaxHz = 5f;
    public const float PhaserFeedbackMax = 0.9f;

    /// <summary>Envelope velocity scaling depth.</summary>
    public const float VelocityDepthDefault = 0.3f;

    /// <summary>Maps a value in [min, max] to 0..1, clamped.</summary>
    public static float Norm(float value, float min, float max) =>
        Math.Clamp((value - min) / (max - min), 0f, 1f);

    /// <summary>
    /// Every dial stores a 0..1 position in "value". Units come only from the ScaleMin/ScaleMax of
    /// the wire it drives.
    /// </summary>
    static ModuleInstance Dial(string name, float value, float x, float y) =>
        new ModuleInstance { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    static ModuleInstance Osc(string name, float x, float y) =>
        new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = name, EditorX = x, EditorY = y, Params = { ["table"] = TableAnalogSaw, ["position"] = 0.5f } };

    /// <summary>
    /// Resonance 0.7071 is 1/√2, a flat-response default. Only the brass filter has its resonance
    /// overridden by a wire.
    /// </summary>
    static ModuleInstance Filter(string name, float x, float y, float kind) =>
        new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = name, EditorX = x, EditorY = y, Params = { ["kind"] = kind, ["poles"] = 0f, ["resonance"] = 0.7071f } };

    static ModuleInstance Mul(string name, float x, float y) =>
        new ModuleInstance { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    static ModuleInstance Const(string name, float value, float x, float y) =>
        new ModuleInstance { ModuleTypeId = "math.const", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release) =>
        new ModuleInstance
        {
            ModuleTypeId = "env.adsr", Name = name, EditorX = x, EditorY = y,
            Params = { ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain, ["release"] = release }
        };

    /// <summary>
    /// When both scale bounds are null, the wire carries the source value unscaled.
    /// </summary>
    static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null) =>
        new Wire { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = scaleMin, ScaleMax = scaleMax };
}
