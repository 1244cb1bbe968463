/*
 * Builds a fixed synth patch as a ModuleDefinition graph and can turn it into a ChainDevice. Build
 * first adds the control instances (dials and selectors), then the processing instances (two
 * wavetable oscillators, a ring modulator, a multi-mode filter, two ADSR envelopes, an LFO and a
 * set of multipliers), then the wires between them. It then passes the finished graph to the
 * SynthVoiceParts append helpers and StoreModuleFaces.Mark. The private helpers at the end only
 * construct instances and wires with the type ids and params the graph uses, and BuildDevice wraps
 * Build and stamps the result with the id and voice count.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Factory synth preset built as a runtime <see cref="ModuleDefinition"/>.
/// </summary>
public static class LaufeysonModule
{
    /// <summary>
    /// Every call to Build produces a definition with this same Id, and BuildDevice copies it into
    /// SourceDefinitionId.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("1a0fe250-1000-4000-8000-000000000001");

    public const string Name = "Laufeyson";
    /// <summary>
    /// Used as MaxVoices for both the definition and the device, and as the base for
    /// UnisonVoicesMax.
    /// </summary>
    public const int DefaultVoices = 8;
    /// <summary>Scale of the wave selectors' wires into the table position.</summary>
    public static readonly float WaveScale = GraphPrimitives.SelectorStep(1f / 3f);

    /// <summary>
    /// Written into the oscillators' table and warp params as plain floats: both oscillators get
    /// table 0, and only Osc1 gets WarpSync, whose amount the Sync dial then drives.
    /// </summary>
    public const float TableBasic = 0f;
    public const float WarpSync = 2f;

    /// <summary>
    /// These range pairs become ScaleMin and ScaleMax on the wires that carry each control to its
    /// target port; for example, Osc 2 Semi reaches Osc2 pitch with -24 to 24.
    /// </summary>
    public const float Osc2SemisMin = -24f, Osc2SemisMax = 24f;
    public const float Osc2FineSemis = 0.5f;
    public const float OscFmMax = 2.5f;
    public const float RingGainMax = 2.2f;
    /// <summary>
    /// With DefaultVoices at 8, the unison range is 1 to 7.
    /// </summary>
    public const float UnisonVoicesMin = 1f, UnisonVoicesMax = DefaultVoices - 1f;
    public const float UnisonDetuneMin = 0f, UnisonDetuneMax = 50f;
    /// <summary>
    /// The Cutoff dial's wire uses 20 to 12000, while the envelope, key-track and LFO sweeps below
    /// are symmetric ranges on further wires into the same cutoff port.
    /// </summary>
    public const float FilterCutoffMinHz = 20f, FilterCutoffMaxHz = 12000f;
    public const float FilterResMin = 0.5f, FilterResMax = 10f;
    public const float FilterEnvSweepHz = 9000f, KeyTrackSweepHz = 6000f;
    public const float LfoPitchSemis = 1f, LfoWaveDepth = 0.4f;
    public const float LfoFilterHz = 6000f, LfoAmpDepth = 0.5f;
    public const float MaxEnvSeconds = 8f;
    /// <summary>
    /// Passed to SynthVoiceParts.AppendVelocityStage as its depth.
    /// </summary>
    public const float VelocityDepthDefault = 0.65f;

    /// <summary>
    /// Each call runs Build anew and converts that fresh definition through ModuleRegistry.
    /// </summary>
    public static ChainDevice BuildDevice()
    {
        var def = Build();
        var device = ModuleRegistry.DeviceFromDefinition(def);
        // SourceDefinitionId gets def.Id, which is always DefinitionId, and MaxVoices is set after
        // conversion, so the device ends with 8 whatever DeviceFromDefinition assigned.
        device.SourceDefinitionId = def.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    /// <summary>
    /// The steps must run in this order: every Wire reads the Id of an instance created above it,
    /// and AppendNoiseLayer and AppendLfoShapeControls are handed the filter and LFO instances
    /// after the base wiring is complete.
    /// </summary>
    public static ModuleDefinition Build()
    {
        var def = new ModuleDefinition
        {
            Id = DefinitionId,
            Name = Name,
            MaxVoices = DefaultVoices,
        };

        // Every control sits at x 20, with y rising by 40 per control from 20 here to 1300 for
        // Output Level. A selector value of 3 with count 4 names the fourth entry, Saw, counting
        // from zero.
        var oscA = Selector("Osc 1 Wave", 3, 4, 20f, 20f, "Sine", "Tri", "Square", "Saw");
        var sync = Dial("Sync", 0f, 20f, 60f);
        var oscB = Selector("Osc 2 Wave", 3, 4, 20f, 100f, "Sine", "Tri", "Square", "Saw");
        var semis = Dial("Osc 2 Semi", 0.5f, 20f, 140f);
        var fine = Dial("Osc 2 Fine", 0.5f, 20f, 180f);
        var fm = Dial("Osc FM", 0f, 20f, 220f);
        // Components enter def.Components in the order of these arrays, group by group.
        foreach (var c in new[] { oscA, sync, oscB, semis, fine, fm })
            def.Components.Add(c);

        var voiceA = Dial("Osc 1 Level", 0.85f, 20f, 260f);
        var voiceB = Dial("Osc 2 Level", 0.5f, 20f, 300f);
        var ring = Dial("Ring Level", 0f, 20f, 340f);
        foreach (var c in new[] { voiceA, voiceB, ring })
            def.Components.Add(c);

        // Counting the names from zero, Filter Kind starts at 0 (LP) and Filter Slope at 1 (24
        // dB).
        var filterKind = Selector("Filter Kind", 0, 4, 20f, 380f, "LP", "HP", "BP", "Notch");
        var filterSlope = Selector("Filter Slope", 1, 2, 20f, 420f, "12 dB", "24 dB");
        var cutoff = Dial("Cutoff", 0.5f, 20f, 460f);
        var resonance = Dial("Resonance", 0.25f, 20f, 500f);
        var drive = Dial("Drive", 0.15f, 20f, 540f);
        var envAmt = Dial("Filter Env Amount", LfoWaveDepth, 20f, 580f);
        var keyTrack = Dial("Key Track", LfoWaveDepth, 20f, 620f);
        foreach (var c in new[] { filterKind, filterSlope, cutoff, resonance, drive, envAmt, keyTrack })
            def.Components.Add(c);

        var fA = Dial("Filter Attack", 0.00025f, 20f, 660f);
        var fD = Dial("Filter Decay", 0.05f, 20f, 700f);
        var fS = Dial("Filter Sustain", 0.3f, 20f, 740f);
        var fR = Dial("Filter Release", 0.03125f, 20f, 780f);
        var aA = Dial("Amp Attack", 0.00025f, 20f, 820f);
        var aD = Dial("Amp Decay", 0.0375f, 20f, 860f);
        var aS = Dial("Amp Sustain", 0.9f, 20f, 900f);
        var aR = Dial("Amp Release", 0.025f, 20f, 940f);
        foreach (var c in new[] { fA, fD, fS, fR, aA, aD, aS, aR })
            def.Components.Add(c);

        var lfoRate = Dial("LFO Rate", 0.25f, 20f, 980f);
        var lfoPitch = Dial("LFO to Pitch", 0f, 20f, 1020f);
        var lfoWave = Dial("LFO to Wave", 0f, 20f, 1060f);
        var lfoFilter = Dial("LFO to Filter", 0f, 20f, 1100f);
        var lfoAmp = Dial("LFO to Amp", 0f, 20f, 1140f);
        foreach (var c in new[] { lfoRate, lfoPitch, lfoWave, lfoFilter, lfoAmp })
            def.Components.Add(c);

        // Unison Voices defaults to 0, and its wires into both oscillators use the 1 to 7 range.
        var uniVoices = Dial("Unison Voices", 0f, 20f, 1180f);
        var uniDetune = Dial("Unison Detune", 0.2f, 20f, 1220f);
        var uniWidth = Dial("Unison Width", 0.6f, 20f, 1260f);
        foreach (var c in new[] { uniVoices, uniDetune, uniWidth })
            def.Components.Add(c);

        var outLevel = Dial("Output Level", 0.125f, 20f, 1300f);
        def.Components.Add(outLevel);

        // --- Structural ---
        var myOsc1 = new ModuleInstance
        {
            ModuleTypeId = "gen.wavetable",
            Name = "Osc1",
            EditorX = 400f,
            EditorY = 20f,
        };
        // Osc1 starts with the sync warp mode and a warpAmount of 0, and the Sync dial wire into
        // warpAmount uses 0 to 1; Osc2 gets no warp params.
        myOsc1.Params["table"] = TableBasic;
        myOsc1.Params["position"] = 1f;
        myOsc1.Params["warp"] = WarpSync;
        myOsc1.Params["warpAmount"] = 0f;

        var myOsc2 = new ModuleInstance
        {
            ModuleTypeId = "gen.wavetable",
            Name = "Osc2",
            EditorX = 400f,
            EditorY = 140f,
        };
        myOsc2.Params["table"] = TableBasic;
        myOsc2.Params["position"] = 1f;

        def.Components.Add(myOsc1);
        def.Components.Add(myOsc2);

        // The ring modulator takes Osc1's stereo output on inL and inR and Osc2's left output as
        // carrierIn.
        var ringMod = new ModuleInstance
        {
            ModuleTypeId = "fx.ringmod",
            Name = "Ring",
            EditorX = 560f,
            EditorY = 260f,
        };
        def.Components.Add(ringMod);

        // One multiplier per source and channel lets each level dial scale left and right through
        // separate a-times-b stages.
        var osc1GainL = Mul("Osc1 Gain L", 720f, 20f);
        var osc1GainR = Mul("Osc1 Gain R", 720f, 60f);
        var osc2GainL = Mul("Osc2 Gain L", 720f, 100f);
        var osc2GainR = Mul("Osc2 Gain R", 720f, 140f);
        var ringGainL = Mul("Ring Gain L", 720f, 180f);
        var ringGainR = Mul("Ring Gain R", 720f, 220f);
        foreach (var c in new[] { osc1GainL, osc1GainR, osc2GainL, osc2GainR, ringGainL, ringGainR })
            def.Components.Add(c);

        // The filter's inL and inR each receive three wires from the gain stages, and
        // AppendNoiseLayer is later given this instance and the same port names.
        var multiFilter = new ModuleInstance
        {
            ModuleTypeId = "fx.multifilter",
            Name = "Filter",
            EditorX = 880f,
            EditorY = 100f,
        };
        def.Components.Add(multiFilter);

        // The Filter Env params are attack 0.002, decay 0.4, sustain 0.3 and release 0.25, and the
        // filter envelope dials also wire into the same-named ports with 0 to 8 second ranges.
        var filterEnv = Adsr("Filter Env", 880f, 280f, 0.002f, LfoWaveDepth, 0.3f, 0.25f);
        var ampEnv = Adsr("Amp Env", 880f, 380f, 0.002f, 0.3f, 0.9f, 0.2f);
        def.Components.Add(filterEnv);
        def.Components.Add(ampEnv);

        var filterEnvGain = Mul("Filter Env Gain", 1040f, 280f);
        var keyTrackGain = Mul("Key Track Gain", 1040f, 340f);
        def.Components.Add(filterEnvGain);
        def.Components.Add(keyTrackGain);

        // The LFO starts as a sine at rate 5, the LFO Rate dial later wires into rate with a 0.05
        // to 20 range, and AppendLfoShapeControls receives this instance.
        var lfo = new ModuleInstance
        {
            ModuleTypeId = "mod.lfo",
            Name = "LFO",
            EditorX = 400f,
            EditorY = 400f,
        };
        lfo.Params["wave"] = 0f; // Sine
        lfo.Params["rate"] = 5f;
        def.Components.Add(lfo);

        // Each LFO destination has its own multiplier, with the LFO output on a and a depth dial
        // on b over 0 to 1.
        var lfoPitchGain = Mul("LFO Pitch Gain", 560f, 400f);
        var lfoWaveGain = Mul("LFO Wave Gain", 560f, 440f);
        var lfoFilterGain = Mul("LFO Filter Gain", 560f, 480f);
        var lfoAmpGain = Mul("LFO Amp Gain", 560f, 520f);
        foreach (var c in new[] { lfoPitchGain, lfoWaveGain, lfoFilterGain, lfoAmpGain })
            def.Components.Add(c);

        // Per channel, the filter output goes to a multiplier whose b carries the amp envelope and
        // the LFO amp route, and then to a second multiplier scaled by Output Level.
        var ampGainL = Mul("Amp Gain L", 1200f, 380f);
        var ampGainR = Mul("Amp Gain R", 1200f, 420f);
        var outGainL = Mul("Output Gain L", 1360f, 380f);
        var outGainR = Mul("Output Gain R", 1360f, 420f);
        foreach (var c in new[] { ampGainL, ampGainR, outGainL, outGainR })
            def.Components.Add(c);

        // --- Wires ---
        def.Wires.Add(Wire(null, "pitch", myOsc1.Id, "pitch"));
        // Osc2 pitch takes four wires: the incoming pitch, Semi at -24 to 24, Fine at -0.5 to 0.5
        // and the LFO pitch route at -1 to 1.
        def.Wires.Add(Wire(null, "pitch", myOsc2.Id, "pitch"));
        def.Wires.Add(Wire(semis.Id, "out", myOsc2.Id, "pitch", Osc2SemisMin, Osc2SemisMax));
        def.Wires.Add(Wire(fine.Id, "out", myOsc2.Id, "pitch", -Osc2FineSemis, Osc2FineSemis));
        // The wave selectors feed position over 0 to WaveScale, and the LFO wave route lands on
        // the same port with -0.4 to 0.4.
        def.Wires.Add(Wire(oscA.Id, "out", myOsc1.Id, "position", 0f, WaveScale));
        def.Wires.Add(Wire(oscB.Id, "out", myOsc2.Id, "position", 0f, WaveScale));
        def.Wires.Add(Wire(sync.Id, "out", myOsc1.Id, "warpAmount", 0f, 1f));
        // Osc2's left output is Osc1's FM source, and the FM dial sets fmAmount over 0 to 2.5.
        def.Wires.Add(Wire(myOsc2.Id, "outL", myOsc1.Id, "fmIn"));
        def.Wires.Add(Wire(fm.Id, "out", myOsc1.Id, "fmAmount", 0f, OscFmMax));

        // Unison: drive both oscillators from the one control so the two stacks
        // stay identical.
        def.Wires.Add(Wire(uniVoices.Id, "out", myOsc1.Id, "voices", UnisonVoicesMin, UnisonVoicesMax));
        def.Wires.Add(Wire(uniVoices.Id, "out", myOsc2.Id, "voices", UnisonVoicesMin, UnisonVoicesMax));
        def.Wires.Add(Wire(uniDetune.Id, "out", myOsc1.Id, "detune", UnisonDetuneMin, UnisonDetuneMax));
        def.Wires.Add(Wire(uniDetune.Id, "out", myOsc2.Id, "detune", UnisonDetuneMin, UnisonDetuneMax));
        def.Wires.Add(Wire(uniWidth.Id, "out", myOsc1.Id, "stereoSpread", 0f, 1f));
        def.Wires.Add(Wire(uniWidth.Id, "out", myOsc2.Id, "stereoSpread", 0f, 1f));

        def.Wires.Add(Wire(myOsc1.Id, "outL", ringMod.Id, "inL"));
        def.Wires.Add(Wire(myOsc1.Id, "outR", ringMod.Id, "inR"));
        def.Wires.Add(Wire(myOsc2.Id, "outL", ringMod.Id, "carrierIn"));

        // Each oscillator channel enters a multiplier whose b is its level dial over 0 to 1, while
        // the ring channels use 0 to 2.2 instead.
        def.Wires.Add(Wire(myOsc1.Id, "outL", osc1GainL.Id, "a"));
        def.Wires.Add(Wire(voiceA.Id, "out", osc1GainL.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(myOsc1.Id, "outR", osc1GainR.Id, "a"));
        def.Wires.Add(Wire(voiceA.Id, "out", osc1GainR.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(myOsc2.Id, "outL", osc2GainL.Id, "a"));
        def.Wires.Add(Wire(voiceB.Id, "out", osc2GainL.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(myOsc2.Id, "outR", osc2GainR.Id, "a"));
        def.Wires.Add(Wire(voiceB.Id, "out", osc2GainR.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(ringMod.Id, "outL", ringGainL.Id, "a"));
        def.Wires.Add(Wire(ring.Id, "out", ringGainL.Id, "b", 0f, RingGainMax));
        def.Wires.Add(Wire(ringMod.Id, "outR", ringGainR.Id, "a"));
        def.Wires.Add(Wire(ring.Id, "out", ringGainR.Id, "b", 0f, RingGainMax));

        def.Wires.Add(Wire(osc1GainL.Id, "out", multiFilter.Id, "inL"));
        def.Wires.Add(Wire(osc2GainL.Id, "out", multiFilter.Id, "inL"));
        def.Wires.Add(Wire(ringGainL.Id, "out", multiFilter.Id, "inL"));
        def.Wires.Add(Wire(osc1GainR.Id, "out", multiFilter.Id, "inR"));
        def.Wires.Add(Wire(osc2GainR.Id, "out", multiFilter.Id, "inR"));
        def.Wires.Add(Wire(ringGainR.Id, "out", multiFilter.Id, "inR"));

        // Kind and poles are wired without a scale range, unlike the continuous filter controls
        // below.
        def.Wires.Add(Wire(filterKind.Id, "out", multiFilter.Id, "kind"));
        def.Wires.Add(Wire(filterSlope.Id, "out", multiFilter.Id, "poles"));
        // The cutoff port gets four wires: this dial at 20 to 12000, the filter envelope at -9000
        // to 9000, key tracking at -6000 to 6000 and the LFO at -6000 to 6000.
        def.Wires.Add(Wire(cutoff.Id, "out", multiFilter.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz));
        def.Wires.Add(Wire(resonance.Id, "out", multiFilter.Id, "resonance", FilterResMin, FilterResMax));
        def.Wires.Add(Wire(drive.Id, "out", multiFilter.Id, "drive", 0f, 1f));

        // Both envelopes take gate and trigger from a wire with a null source module.
        def.Wires.Add(Wire(null, "gate", filterEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", filterEnv.Id, "trigger"));
        def.Wires.Add(Wire(null, "gate", ampEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", ampEnv.Id, "trigger"));
        def.Wires.Add(Wire(fA.Id, "out", filterEnv.Id, "attack", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(fD.Id, "out", filterEnv.Id, "decay", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(fS.Id, "out", filterEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(fR.Id, "out", filterEnv.Id, "release", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(aA.Id, "out", ampEnv.Id, "attack", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(aD.Id, "out", ampEnv.Id, "decay", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(aS.Id, "out", ampEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(aR.Id, "out", ampEnv.Id, "release", 0f, MaxEnvSeconds));

        // The envelope amount reaches b without a range, unlike most depth dials here.
        def.Wires.Add(Wire(filterEnv.Id, "out", filterEnvGain.Id, "a"));
        def.Wires.Add(Wire(envAmt.Id, "out", filterEnvGain.Id, "b"));
        def.Wires.Add(Wire(filterEnvGain.Id, "out", multiFilter.Id, "cutoff", -FilterEnvSweepHz, FilterEnvSweepHz));
        // Key tracking multiplies the incoming pitch, scaled 0 to 1 on its wire, by the Key Track
        // dial.
        def.Wires.Add(Wire(null, "pitch", keyTrackGain.Id, "a", 0f, 1f));
        def.Wires.Add(Wire(keyTrack.Id, "out", keyTrackGain.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(keyTrackGain.Id, "out", multiFilter.Id, "cutoff", -KeyTrackSweepHz, KeyTrackSweepHz));

        def.Wires.Add(Wire(lfoRate.Id, "out", lfo.Id, "rate", 0.05f, FilterCutoffMinHz));
        def.Wires.Add(Wire(lfo.Id, "out", lfoPitchGain.Id, "a"));
        def.Wires.Add(Wire(lfoPitch.Id, "out", lfoPitchGain.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(lfoPitchGain.Id, "out", myOsc1.Id, "pitch", -LfoPitchSemis, LfoPitchSemis));
        def.Wires.Add(Wire(lfoPitchGain.Id, "out", myOsc2.Id, "pitch", -LfoPitchSemis, LfoPitchSemis));
        def.Wires.Add(Wire(lfo.Id, "out", lfoWaveGain.Id, "a"));
        def.Wires.Add(Wire(lfoWave.Id, "out", lfoWaveGain.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(lfoWaveGain.Id, "out", myOsc1.Id, "position", -LfoWaveDepth, LfoWaveDepth));
        def.Wires.Add(Wire(lfoWaveGain.Id, "out", myOsc2.Id, "position", -LfoWaveDepth, LfoWaveDepth));
        def.Wires.Add(Wire(lfo.Id, "out", lfoFilterGain.Id, "a"));
        def.Wires.Add(Wire(lfoFilter.Id, "out", lfoFilterGain.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(lfoFilterGain.Id, "out", multiFilter.Id, "cutoff", -LfoFilterHz, LfoFilterHz));
        def.Wires.Add(Wire(lfo.Id, "out", lfoAmpGain.Id, "a"));
        def.Wires.Add(Wire(lfoAmp.Id, "out", lfoAmpGain.Id, "b", 0f, 1f));

        def.Wires.Add(Wire(multiFilter.Id, "outL", ampGainL.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", ampGainL.Id, "b"));
        // Each amp multiplier's b has two wires: the unscaled amp envelope and the LFO amp route
        // at -0.5 to 0.5.
        def.Wires.Add(Wire(lfoAmpGain.Id, "out", ampGainL.Id, "b", -LfoAmpDepth, LfoAmpDepth));
        def.Wires.Add(Wire(multiFilter.Id, "outR", ampGainR.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", ampGainR.Id, "b"));
        def.Wires.Add(Wire(lfoAmpGain.Id, "out", ampGainR.Id, "b", -LfoAmpDepth, LfoAmpDepth));

        def.Wires.Add(Wire(ampGainL.Id, "out", outGainL.Id, "a"));
        def.Wires.Add(Wire(outLevel.Id, "out", outGainL.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(ampGainR.Id, "out", outGainR.Id, "a"));
        def.Wires.Add(Wire(outLevel.Id, "out", outGainR.Id, "b", 0f, 1f));

        // These null-target wires send the two output multipliers to the ports outL and outR.
        def.Wires.Add(Wire(outGainL.Id, "out", null, "outL"));
        def.Wires.Add(Wire(outGainR.Id, "out", null, "outR"));

        // Feature bundle appended after the base graph.
        SynthVoiceParts.AppendGlideStage(def, 20f, 1340f, 1520f, 20f);
        // The first coordinates of each append call continue the control column at x 20, with y at
        // 1340, 1380, 1420, 1540 and 1620.
        SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, 20f, 1380f, 1520f, 120f);
        SynthVoiceParts.AppendLfoShapeControls(def, lfo, 20f, 1420f, 40f);
        // The noise layer is handed the filter instance with port names inL and inR, which are the
        // same ports the three gain stages feed.
        SynthVoiceParts.AppendNoiseLayer(def, multiFilter, "inL", "inR", 20f, 1540f, 40f, 1520f, 300f);
        SynthVoiceParts.AppendClickLayer(def, 20f, 1620f, 40f, 1520f, 420f);

        // Mark runs last, on the definition including every appended stage.
        StoreModuleFaces.Mark(def);

        return def;
    }

    /// <summary>
    /// Builds a ctl.dial whose only param is value; the ranges it drives live on its wires, not
    /// here.
    /// </summary>
    private static ModuleInstance Dial(string name, float value, float x, float y)
        => new() { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    /// <summary>
    /// The steps argument is stored as the count param, and value is the starting choice.
    /// </summary>
    private static ModuleInstance Selector(string name, float value, int steps, float x, float y, params string[] names)
    {
        var inst = new ModuleInstance
        {
            ModuleTypeId = "ctl.selector",
            Name = name,
            EditorX = x,
            EditorY = y,
        };
        inst.Params["value"] = value;
        inst.Params["count"] = steps;
        // With no names, DisplayChoices stays as the new instance has it; otherwise it is cleared
        // first so that only the given names remain.
        if (names is { Length: > 0 })
        {
            inst.DisplayChoices.Clear();
            inst.DisplayChoices.AddRange(names);
        }
        return inst;
    }

    /// <summary>
    /// A math.mul has no params, and every call here wires both its a and b inputs.
    /// </summary>
    private static ModuleInstance Mul(string name, float x, float y)
        => new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    /// <summary>
    /// Stores the four stage values as params, and the envelope dials wired later target ports with
    /// the same names.
    /// </summary>
    private static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release)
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
                ["release"] = release,
            },
        };

    /// <summary>
    /// A null module id is used with pitch, gate and trigger as sources and with outL and outR as
    /// targets, and omitted scale bounds stay null, as on the audio and gate wires.
    /// </summary>
    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null)
        => new()
        {
            FromModuleId = from,
            FromPortId = fromPort,
            ToModuleId = to,
            ToPortId = toPort,
            ScaleMin = scaleMin,
            ScaleMax = scaleMax,
        };
}
