/*
 * Builds the module definition for a pitched lead voice as a graph of component instances joined
 * by wires. Controls are created with editor positions and added to the definition's component
 * list, then wires connect them, some with scale bounds. Voice pitch drives two wavetable
 * oscillators, whose stereo outputs pass through level gains into one multifilter, then through
 * amp-envelope and output-level gains to the device outputs. Drift, LFO, filter-envelope and
 * key-track branches feed pitch, table position and cutoff. Shared helper stages then append
 * glide, velocity, warp, LFO shape, click and noise layers, and the faceplate marking runs last.
 */
using System;
using System.Collections.Generic;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Kenobi: pitched lead voice (dual warped oscillators with drift,
/// unison, voice detune and cross-mod into a single multimode filter, with a
/// filter envelope, amp envelope, LFO, per-voice glide, velocity, and bounded
/// click/noise performance layers).
/// Declarative subgraph over shared <c>ctl.dial</c> primitives. Built once at
/// insert via <see cref="BuildDevice"/>.
/// </summary>
public static class KenobiModule
{
    /// <summary>
    /// Used as the definition's display name in Build.
    /// </summary>
    public const string Name = "Kenobi";

    /// <summary>
    /// Fixed, so every call to Build returns a definition with this same Id, and every device from
    /// BuildDevice carries it as its source definition.
    /// </summary>
    public static readonly Guid DefinitionId =
        Guid.Parse("0be0be0b-1000-4000-8000-000000000001");

    /// <summary>Polyphony this device declares.</summary>
    public const int DefaultVoices = 8;

    // Wavetable table indices behind the Osc Wave menu entries.
    public const float TablePulseWidth = 1f;
    /// <summary>
    /// The wave menus list Saw, Pulse, Tri, and the table selects receive these constants in that
    /// order, not in declaration order: Saw gives TableAnalogSaw, Pulse gives TablePulseWidth, Tri
    /// gives TableSubTriangle.
    /// </summary>
    public const float TableAnalogSaw = 4f;
    public const float TableSubTriangle = 8f;

    // Osc 2 tune + cross-mod depth.
    public const float Osc2CoarseMin       = -24f;
    /// <summary>
    /// Scale bounds for the Osc 2 Coarse wire into Osc2 pitch.
    /// </summary>
    public const float Osc2CoarseMax       = 24f;
    public const float Osc2DetuneSemis     = 0.5f;
    /// <summary>
    /// Upper scale bound on the Cross Mod wire into Osc1's fmAmount input; the lower bound is 0.
    /// </summary>
    public const float CrossModMax         = 3f;
    /// <summary>
    /// Symmetric bound on each drift-depth wire into an oscillator's pitch.
    /// </summary>
    public const float VoiceDetuneSemis    = 0.35f;
    /// <summary>
    /// Upper bound on the Drift Rate wires into both drift sources; the lower bound is 0.
    /// </summary>
    public const float DriftRateMaxHz      = 2f;
    /// <summary>
    /// Unison count bounds shared by both oscillators' voices inputs; the Unison Voices dial
    /// defaults to 0, its low end.
    /// </summary>
    public const float UnisonVoicesMin     = 1f;
    public const float UnisonVoicesMax     = 7f;
    public const float UnisonDetuneMin     = 0f;
    public const float UnisonDetuneMax     = 50f;

    // Filter.
    public const float FilterCutoffMinHz   = 20f;
    /// <summary>
    /// Cutoff dial bounds. The same constant is also passed as an argument to every
    /// performance-layer helper at the end of Build.
    /// </summary>
    public const float FilterCutoffMaxHz   = 12000f;
    public const float FilterResMin        = 0.5f;
    public const float FilterResMax        = 10f;
    public const float FilterDriveMin      = 0f;
    public const float FilterDriveMax      = 1f;
    /// <summary>
    /// The filter envelope and key track each reach cutoff through their own symmetric bounds, on
    /// the same cutoff port that the Cutoff dial drives.
    /// </summary>
    public const float FilterEnvSweepHz    = 8000f;
    public const float KeyTrackSweepHz     = 6000f;

    // LFO depths.
    public const float LfoPitchSemis       = 1f;
    /// <summary>
    /// Symmetric bound on the LFO wires into each oscillator's position port, which the PW dials
    /// also drive over 0..1.
    /// </summary>
    public const float LfoPulseWidth       = 0.45f;
    public const float LfoFilterHz         = 5000f;

    // Envelopes.
    public const float MaxEnvSeconds       = 8f;
    /// <summary>
    /// Passed to AppendVelocityStage as its first value.
    /// </summary>
    public const float VelocityDepthDefault = 0.55f;

    /// <summary>A placeable device wired to its own definition.</summary>
    public static ChainDevice BuildDevice()
    {
        // Each call builds a fresh definition, so each device gets its own set of instances.
        var def = Build();
        var device = ModuleRegistry.DeviceFromDefinition(def);
        // Links the device back to the fixed DefinitionId.
        device.SourceDefinitionId = def.Id;
        // The device and its definition both carry DefaultVoices.
        device.MaxVoices = DefaultVoices;
        return device;
    }

    public static ModuleDefinition Build()
    {
        // Components and wires are added to this one object, which Build returns.
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // --- Oscillator controls ---
        var osc1Wave = Selector("Osc 1 Wave", 0f, 3, 20f, 20f, "Saw", "Pulse", "Tri");
        // Dials sit in one editor column at x 20, each 70 below the last. Those coordinates only
        // place them in the editor. Each dial's initial value is its own; the range it reaches
        // comes from the bounds on its wires further down.
        var osc1Pw = Dial("Osc 1 PW", 0.5f, 20f, 90f);
        // Each selector's step count matches its label count: 3 for the wave menus, 4 for filter
        // kind, 2 for slope.
        var osc2Wave = Selector("Osc 2 Wave", 0f, 3, 20f, 160f, "Saw", "Pulse", "Tri");
        var osc2Pw = Dial("Osc 2 PW", 0.5f, 20f, 230f);
        var osc2Coarse = Dial("Osc 2 Coarse", 0.5f, 20f, 300f);
        var osc2Detune = Dial("Osc 2 Detune", 0.57f, 20f, 370f);
        var crossMod   = Dial("Cross Mod", 0f, 20f, 440f);
        var osc1Level  = Dial("Osc 1 Level", 0.8f, 20f, 510f);
        var osc2Level  = Dial("Osc 2 Level", 0.65f, 20f, 580f);
        // Every instance that a wire below references is added to def.Components in one of these
        // groups. Creating an instance does not add it.
        foreach (var c in new[] { osc1Wave, osc1Pw, osc2Wave, osc2Pw, osc2Coarse, osc2Detune, crossMod, osc1Level, osc2Level })
            def.Components.Add(c);

        // Voice Detune sets drift depth; it reaches pitch only through the drift multipliers.
        var voiceDetune = Dial("Voice Detune", 0.3f, 20f, 650f);
        var driftRate   = Dial("Drift Rate", 0.125f, 20f, 720f);
        var unisonCount = Dial("Unison Voices", 0f, 20f, 790f);
        var unisonDet   = Dial("Unison Detune", 0.25f, 20f, 860f);
        var unisonWidth = Dial("Unison Width", 0.6f, 20f, 930f);
        foreach (var c in new[] { voiceDetune, driftRate, unisonCount, unisonDet, unisonWidth })
            def.Components.Add(c);

        // --- Filter + envelope(s) ---
        var filterKind = Selector("Filter Kind", 0f, 4, 20f, 1000f, "LP", "HP", "BP", "Notch");
        // The slope selector has two steps and is wired to the filter's poles input.
        var filterSlope = Selector("Filter Slope", 0f, 2, 20f, 1070f, "12 dB", "24 dB");
        var cutoff     = Dial("Cutoff", 0.45f, 20f, 1140f);
        var resonance  = Dial("Resonance", 0.3f, 20f, 1210f);
        var drive      = Dial("Drive", 0.2f, 20f, 1280f);
        var envAmount  = Dial("Filter Env Amount", 0.35f, 20f, 1350f);
        var keyTrack   = Dial("Key Track", 0.35f, 20f, 1420f);

        foreach (var c in new[] { filterKind, filterSlope, cutoff, resonance, drive, envAmount, keyTrack })
            def.Components.Add(c);

        // These dial values are separate from the parameters passed to Adsr further down; both
        // envelopes also receive these dials through wires.
        var fAttack  = Dial("Filter Attack", 0.00125f, 20f, 1490f);
        var fDecay   = Dial("Filter Decay", 0.075f, 20f, 1560f);
        var fSustain = Dial("Filter Sustain", 0.35f, 20f, 1630f);
        var fRelease = Dial("Filter Release", 0.0625f, 20f, 1700f);
        var aAttack  = Dial("Amp Attack", 0.0025f, 20f, 1770f);
        var aDecay   = Dial("Amp Decay", 0.05f, 20f, 1840f);
        var aSustain = Dial("Amp Sustain", 0.85f, 20f, 1910f);
        var aRelease = Dial("Amp Release", 0.06875f, 20f, 1980f);
        foreach (var c in new[] { fAttack, fDecay, fSustain, fRelease, aAttack, aDecay, aSustain, aRelease })
            def.Components.Add(c);

        // --- LFO ---
        var lfoRate   = Dial("LFO Rate", 0.25f, 20f, 2050f);
        var lfoPitch  = Dial("LFO to Pitch", 0f, 20f, 2120f);
        var lfoPw     = Dial("LFO to PW", 0f, 20f, 2190f);
        var lfoFilter = Dial("LFO to Filter", 0f, 20f, 2260f);
        foreach (var c in new[] { lfoRate, lfoPitch, lfoPw, lfoFilter })
            def.Components.Add(c);

        // --- Output ---
        var level = Dial("Output Level", 0.16f, 20f, 2330f);
        def.Components.Add(level);

        // --- Oscillators ---
        var model1 = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Osc1", EditorX = 400f, EditorY = 20f, Params = { ["table"] = TableAnalogSaw, ["position"] = 0.5f } };
        var model2 = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Osc2", EditorX = 400f, EditorY = 140f, Params = { ["table"] = TableAnalogSaw, ["position"] = 0.5f } };
        def.Components.Add(model1);
        def.Components.Add(model2);

        // --- Osc Wave menus: table constants → index select → oscillator table ---
        var osc1Saw = Const("Osc1 Table:Saw", TableAnalogSaw, 400f, 260f);
        var osc1Pulse = Const("Osc1 Table:Pulse", TablePulseWidth, 400f, 310f);
        var osc1Tri = Const("Osc1 Table:Tri", TableSubTriangle, 400f, 360f);
        // A three-way select whose index input comes from the matching wave menu.
        var osc1TableSelect = Select3("Osc1 Table Select", 560f, 310f);

        var osc2Saw = Const("Osc2 Table:Saw", TableAnalogSaw, 400f, 420f);
        var osc2Pulse = Const("Osc2 Table:Pulse", TablePulseWidth, 400f, 470f);
        var osc2Tri = Const("Osc2 Table:Tri", TableSubTriangle, 400f, 520f);
        var osc2TableSelect = Select3("Osc2 Table Select", 560f, 470f);

        foreach (var c in new[]
        {
            osc1Saw, osc1Pulse, osc1Tri, osc1TableSelect,
            osc2Saw, osc2Pulse, osc2Tri, osc2TableSelect,
        })
            def.Components.Add(c);

        // --- Drift (slow pitch wander, depth from Voice Detune) ---
        var drift1 = Drift("Osc1 Drift", 400f, 580f);
        var drift2 = Drift("Osc2 Drift", 400f, 650f);
        // Drift output goes to input a and the Voice Detune dial to input b, so the dial scales
        // how far each oscillator wanders.
        var drift1Depth = Mul("Osc1 Drift Depth", 560f, 580f);
        var drift2Depth = Mul("Osc2 Drift Depth", 560f, 650f);
        foreach (var c in new[] { drift1, drift2, drift1Depth, drift2Depth })
            def.Components.Add(c);

        // --- Oscillator level gains into the filter ---
        var osc1GainL = Mul("Osc1 Gain L", 720f, 20f);
        var osc1GainR = Mul("Osc1 Gain R", 720f, 90f);
        var osc2GainL = Mul("Osc2 Gain L", 720f, 160f);
        var osc2GainR = Mul("Osc2 Gain R", 720f, 230f);
        foreach (var c in new[] { osc1GainL, osc1GainR, osc2GainL, osc2GainR })
            def.Components.Add(c);

        // One filter takes both oscillators' signals on its stereo inputs.
        var model = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Filter", EditorX = 880f, EditorY = 120f };
        def.Components.Add(model);

        // Filter and amp envelopes.
        var filterEnv = Adsr("Filter Env", 880f, 300f, 0.01f, 0.6f, 0.35f, 0.5f);
        var ampEnv    = Adsr("Amp Env", 880f, 420f, 0.02f, 0.4f, 0.85f, VelocityDepthDefault);
        def.Components.Add(filterEnv);
        def.Components.Add(ampEnv);

        // Filter env depth and key-track gains.
        var envGain = Mul("Filter Env Gain", 1040f, 300f);
        var keyGain = Mul("Key Track Gain", 1040f, 370f);
        def.Components.Add(envGain);
        def.Components.Add(keyGain);

        // --- LFO mod generator + depth trims ---
        var lfo = new ModuleInstance { ModuleTypeId = "mod.lfo", Name = "LFO", EditorX = 400f, EditorY = 720f, Params = { ["wave"] = 0f, ["rate"] = 5f } };
        def.Components.Add(lfo);

        // One LFO output feeds three multipliers, so pitch, position and cutoff each get their own
        // depth dial.
        var lfoPitchGain  = Mul("LFO Pitch Gain", 560f, 720f);
        var lfoPwGain     = Mul("LFO PW Gain", 560f, 790f);
        var lfoFilterGain = Mul("LFO Filter Gain", 560f, 860f);
        foreach (var c in new[] { lfoPitchGain, lfoPwGain, lfoFilterGain })
            def.Components.Add(c);

        // --- Amp + final output ---
        var outGainL = Mul("Amp Gain L", 1200f, 420f);
        var outGainR = Mul("Amp Gain R", 1200f, 490f);
        var mLevelL  = Mul("Output Gain L", 1360f, 420f);
        var mLevelR  = Mul("Output Gain R", 1360f, 490f);
        foreach (var c in new[] { outGainL, outGainR, mLevelL, mLevelR })
            def.Components.Add(c);

        // --- Wiring ---
        // Voice pitch into both oscillators.
        def.Wires.Add(Wire(null, "pitch", model1.Id, "pitch"));
        def.Wires.Add(Wire(null, "pitch", model2.Id, "pitch"));

        // Osc 2 coarse ±24 semis and fine detune ±0.5 semis.
        def.Wires.Add(Wire(osc2Coarse.Id, "out", model2.Id, "pitch", Osc2CoarseMin, Osc2CoarseMax));
        def.Wires.Add(Wire(osc2Detune.Id, "out", model2.Id, "pitch", -Osc2DetuneSemis, Osc2DetuneSemis));

        // Drift → pitch (slow wander, bounded 0.35 semis per oscillator).
        def.Wires.Add(Wire(driftRate.Id, "out", drift1.Id, "rate", 0f, DriftRateMaxHz));
        def.Wires.Add(Wire(driftRate.Id, "out", drift2.Id, "rate", 0f, DriftRateMaxHz));
        def.Wires.Add(Wire(drift1.Id, "out", drift1Depth.Id, "a"));
        def.Wires.Add(Wire(voiceDetune.Id, "out", drift1Depth.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(drift2.Id, "out", drift2Depth.Id, "a"));
        def.Wires.Add(Wire(voiceDetune.Id, "out", drift2Depth.Id, "b", 0f, 1f));
        // Drift depth reaches each oscillator's pitch within plus or minus VoiceDetuneSemis.
        def.Wires.Add(Wire(drift1Depth.Id, "out", model1.Id, "pitch", -VoiceDetuneSemis, VoiceDetuneSemis));
        def.Wires.Add(Wire(drift2Depth.Id, "out", model2.Id, "pitch", -VoiceDetuneSemis, VoiceDetuneSemis));

        // Osc Wave menus pick a table (Saw, Pulse, Tri) for each oscillator.
        def.Wires.Add(Wire(osc1Wave.Id, "out", osc1TableSelect.Id, "index"));
        def.Wires.Add(Wire(osc1Saw.Id, "out", osc1TableSelect.Id, "in0"));
        def.Wires.Add(Wire(osc1Pulse.Id, "out", osc1TableSelect.Id, "in1"));
        def.Wires.Add(Wire(osc1Tri.Id, "out", osc1TableSelect.Id, "in2"));
        // The select output feeds the table input that the instance was created with.
        def.Wires.Add(Wire(osc1TableSelect.Id, "out", model1.Id, "table"));

        def.Wires.Add(Wire(osc2Wave.Id, "out", osc2TableSelect.Id, "index"));
        def.Wires.Add(Wire(osc2Saw.Id, "out", osc2TableSelect.Id, "in0"));
        def.Wires.Add(Wire(osc2Pulse.Id, "out", osc2TableSelect.Id, "in1"));
        def.Wires.Add(Wire(osc2Tri.Id, "out", osc2TableSelect.Id, "in2"));
        def.Wires.Add(Wire(osc2TableSelect.Id, "out", model2.Id, "table"));

        // PW dials sweep each oscillator's table position.
        def.Wires.Add(Wire(osc1Pw.Id, "out", model1.Id, "position", 0f, 1f));
        def.Wires.Add(Wire(osc2Pw.Id, "out", model2.Id, "position", 0f, 1f));

        // Unison: 1..7 voices, 0..50 detune, stereo width.
        def.Wires.Add(Wire(unisonCount.Id, "out", model1.Id, "voices", UnisonVoicesMin, UnisonVoicesMax));
        def.Wires.Add(Wire(unisonCount.Id, "out", model2.Id, "voices", UnisonVoicesMin, UnisonVoicesMax));
        def.Wires.Add(Wire(unisonDet.Id, "out", model1.Id, "detune", UnisonDetuneMin, UnisonDetuneMax));
        def.Wires.Add(Wire(unisonDet.Id, "out", model2.Id, "detune", UnisonDetuneMin, UnisonDetuneMax));
        def.Wires.Add(Wire(unisonWidth.Id, "out", model1.Id, "stereoSpread", 0f, 1f));
        def.Wires.Add(Wire(unisonWidth.Id, "out", model2.Id, "stereoSpread", 0f, 1f));

        // Cross-mod: Osc 2 left output into the Osc 1 FM input.
        def.Wires.Add(Wire(model2.Id, "outL", model1.Id, "fmIn"));
        def.Wires.Add(Wire(crossMod.Id, "out", model1.Id, "fmAmount", 0f, CrossModMax));

        // Oscs → per-oscillator level gain → filter.
        def.Wires.Add(Wire(model1.Id, "outL", osc1GainL.Id, "a"));
        def.Wires.Add(Wire(osc1Level.Id, "out", osc1GainL.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(model1.Id, "outR", osc1GainR.Id, "a"));
        def.Wires.Add(Wire(osc1Level.Id, "out", osc1GainR.Id, "b", 0f, 1f));

        def.Wires.Add(Wire(model2.Id, "outL", osc2GainL.Id, "a"));
        def.Wires.Add(Wire(osc2Level.Id, "out", osc2GainL.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(model2.Id, "outR", osc2GainR.Id, "a"));
        def.Wires.Add(Wire(osc2Level.Id, "out", osc2GainR.Id, "b", 0f, 1f));

        // Each filter input receives two wires, one from each oscillator's gain.
        def.Wires.Add(Wire(osc1GainL.Id, "out", model.Id, "inL"));
        def.Wires.Add(Wire(osc2GainL.Id, "out", model.Id, "inL"));
        def.Wires.Add(Wire(osc1GainR.Id, "out", model.Id, "inR"));
        def.Wires.Add(Wire(osc2GainR.Id, "out", model.Id, "inR"));

        // Filter params straight from the dials.
        def.Wires.Add(Wire(filterKind.Id, "out", model.Id, "kind"));
        def.Wires.Add(Wire(filterSlope.Id, "out", model.Id, "poles"));
        def.Wires.Add(Wire(cutoff.Id, "out", model.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz));
        def.Wires.Add(Wire(resonance.Id, "out", model.Id, "resonance", FilterResMin, FilterResMax));
        def.Wires.Add(Wire(drive.Id, "out", model.Id, "drive", FilterDriveMin, FilterDriveMax));

        // Both envelopes follow the voice gate and trigger.
        def.Wires.Add(Wire(null, "gate", filterEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", filterEnv.Id, "trigger"));
        def.Wires.Add(Wire(null, "gate", ampEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", ampEnv.Id, "trigger"));

        // Attack, decay and release wires use 0..MaxEnvSeconds; sustain uses 0..1.
        def.Wires.Add(Wire(fAttack.Id, "out", filterEnv.Id, "attack", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(fDecay.Id, "out", filterEnv.Id, "decay", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(fSustain.Id, "out", filterEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(fRelease.Id, "out", filterEnv.Id, "release", 0f, MaxEnvSeconds));

        def.Wires.Add(Wire(aAttack.Id, "out", ampEnv.Id, "attack", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(aDecay.Id, "out", ampEnv.Id, "decay", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(aSustain.Id, "out", ampEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(aRelease.Id, "out", ampEnv.Id, "release", 0f, MaxEnvSeconds));

        // Filter env scaled by the amount dial, ±8 kHz of cutoff shift.
        def.Wires.Add(Wire(filterEnv.Id, "out", envGain.Id, "a"));
        def.Wires.Add(Wire(envAmount.Id, "out", envGain.Id, "b"));
        def.Wires.Add(Wire(envGain.Id, "out", model.Id, "cutoff", -FilterEnvSweepHz, FilterEnvSweepHz));

        // Key track: played pitch scaled by the dial, ±6 kHz of cutoff shift.
        def.Wires.Add(Wire(null, "pitch", keyGain.Id, "a", 0f, 1f));
        def.Wires.Add(Wire(keyTrack.Id, "out", keyGain.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(keyGain.Id, "out", model.Id, "cutoff", -KeyTrackSweepHz, KeyTrackSweepHz));

        // LFO rate 0.05..20 Hz.
        def.Wires.Add(Wire(lfoRate.Id, "out", lfo.Id, "rate", 0.05f, 20f));

        // LFO → three independent scaled depths (pitch ±1 semi, PW ±0.45, filter ±5 kHz).
        def.Wires.Add(Wire(lfo.Id, "out", lfoPitchGain.Id, "a"));
        def.Wires.Add(Wire(lfoPitch.Id, "out", lfoPitchGain.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(lfoPitchGain.Id, "out", model1.Id, "pitch", -LfoPitchSemis, LfoPitchSemis));
        def.Wires.Add(Wire(lfoPitchGain.Id, "out", model2.Id, "pitch", -LfoPitchSemis, LfoPitchSemis));

        def.Wires.Add(Wire(lfo.Id, "out", lfoPwGain.Id, "a"));
        def.Wires.Add(Wire(lfoPw.Id, "out", lfoPwGain.Id, "b", 0f, 1f));
        // LFO PW modulation shares each oscillator's position port with its PW dial.
        def.Wires.Add(Wire(lfoPwGain.Id, "out", model1.Id, "position", -LfoPulseWidth, LfoPulseWidth));
        def.Wires.Add(Wire(lfoPwGain.Id, "out", model2.Id, "position", -LfoPulseWidth, LfoPulseWidth));

        def.Wires.Add(Wire(lfo.Id, "out", lfoFilterGain.Id, "a"));
        def.Wires.Add(Wire(lfoFilter.Id, "out", lfoFilterGain.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(lfoFilterGain.Id, "out", model.Id, "cutoff", -LfoFilterHz, LfoFilterHz));

        // Amp: filter out → amp env gain → output level → module output.
        def.Wires.Add(Wire(model.Id, "outL", outGainL.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", outGainL.Id, "b"));
        def.Wires.Add(Wire(model.Id, "outR", outGainR.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", outGainR.Id, "b"));
        def.Wires.Add(Wire(outGainL.Id, "out", mLevelL.Id, "a"));
        def.Wires.Add(Wire(level.Id, "out", mLevelL.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(outGainR.Id, "out", mLevelR.Id, "a"));
        def.Wires.Add(Wire(level.Id, "out", mLevelR.Id, "b", 0f, 1f));
        // Null target ids send the final stereo signal to the device's outL and outR.
        def.Wires.Add(Wire(mLevelL.Id, "out", null, "outL"));
        def.Wires.Add(Wire(mLevelR.Id, "out", null, "outR"));

        // --- Performance layers: glide, velocity, warp, LFO shape, click, noise ---

        SynthVoiceParts.AppendGlideStage(def, FilterCutoffMinHz, 2400f, 1520f, FilterCutoffMinHz);
        SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, FilterCutoffMinHz, 2470f, 1520f, 420f);
        SynthVoiceParts.AppendWarpControls(def, [model1, model2], FilterCutoffMinHz, 2540f, 70f);
        SynthVoiceParts.AppendLfoShapeControls(def, lfo, FilterCutoffMinHz, 2680f, 70f);
        SynthVoiceParts.AppendClickLayer(def, FilterCutoffMinHz, 2890f, 70f, 1520f, 620f);
        // The noise layer gets the filter and the names of its two input ports.
        SynthVoiceParts.AppendNoiseLayer(def, model, "inL", "inR", FilterCutoffMinHz, 3030f, 70f, 1520f, 740f);

        // --- Store faceplate ---
        StoreModuleFaces.Mark(def);

        // Returned only after StoreModuleFaces.Mark has run on the complete definition, including
        // the appended layers.
        return def;
    }

    /// <summary>
    /// Dial instances hold only a value parameter; no range is stored on the dial itself.
    /// </summary>
    private static ModuleInstance Dial(string name, float value, float x, float y) =>
        new() { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    /// <summary>
    /// A stepped picker with <paramref name="steps"/> positions; each step is
    /// labelled via <see cref="ModuleInstance.DisplayChoices"/>.
    /// </summary>
    private static ModuleInstance Selector(string name, float value, int steps, float x, float y, params string[] names)
    {
        // Selector instances hold their initial value and a count parameter equal to steps.
        var m = new ModuleInstance { ModuleTypeId = "ctl.selector", Name = name, EditorX = x, EditorY = y };
        m.Params["value"] = value;
        m.Params["count"] = steps;
        // A null or empty label list leaves DisplayChoices as constructed. Otherwise Clear runs
        // first, so only these labels remain, one per step.
        if (names != null && names.Length > 0)
        {
            m.DisplayChoices.Clear();
            m.DisplayChoices.AddRange(names);
        }
        return m;
    }

    /// <summary>
    /// Multipliers carry no parameters; wires supply their a and b inputs.
    /// </summary>
    private static ModuleInstance Mul(string name, float x, float y) =>
        new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    /// <summary>
    /// A constant source whose value parameter is read from its out port by the wires above.
    /// </summary>
    private static ModuleInstance Const(string name, float value, float x, float y) =>
        new() { ModuleTypeId = "math.const", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    /// <summary>Index-driven 3-way select.</summary>
    private static ModuleInstance Select3(string name, float x, float y) =>
        new() { ModuleTypeId = "math.select3", Name = name, EditorX = x, EditorY = y };

    /// <summary>Slow drift source.</summary>
    private static ModuleInstance Drift(string name, float x, float y) =>
        new() { ModuleTypeId = "mod.drift", Name = name, EditorX = x, EditorY = y, Params = { ["rate"] = 0.25f } };

    /// <summary>
    /// Creates an envelope with all four stage parameters preset.
    /// </summary>
    private static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release) =>
        new() { ModuleTypeId = "env.adsr", Name = name, EditorX = x, EditorY = y, Params = { ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain, ["release"] = release } };

    /// <summary>
    /// Both scale bounds default to null, and many wires above leave them unset. A null module id
    /// on either end marks a device boundary port.
    /// </summary>
    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) =>
        new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = scaleMin, ScaleMax = scaleMax };
}
