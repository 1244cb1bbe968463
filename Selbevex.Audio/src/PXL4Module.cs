/*
 * Assembles a fixed modular patch for a four-engine chip synth as a ModuleDefinition: controls,
 * sound sources, mixing nodes and the Wire list linking their ports. BuildDevice turns that
 * definition into a ChainDevice. Build first adds the XY pad, macros, enable toggles, dials and
 * filter-mode selector, then the blend and LFO nodes, then the N, M, A and C engines in turn with
 * their oscillators, envelopes, gain nodes and wires. EngineOut gives each engine a level,
 * corner-blend and pan stage ending in a left/right pair. Those eight outputs feed one drive,
 * chorus, delay, reverb, output gain and clipper chain into the definition's outL and outR, and
 * macro routing, glide and velocity stages and StoreModuleFaces.Mark come after every node they
 * use exists.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Four chip-style engines (PSG, FM, crushed tone, ring/filter) blended on an XY pad with shared macros.</summary>
public static class PXL4Module
{
    public const string Name = "PXL4";
    /// <summary>
    /// Eight voices; Build stores this on the definition and BuildDevice sets it again on the
    /// returned device.
    /// </summary>
    public const int DefaultVoices = 8;
    public const float VelocityDepthDefault = 0.55f;
    /// <summary>
    /// Upper end of the 0 to 4 range that Envelope gives the attack, decay and release dial wires;
    /// sustain gets 0 to 1 instead.
    /// </summary>
    public const float EnvMaxSeconds = 4f;
    /// <summary>
    /// Top of the transpose wire range, paired with FmRatioMin (-24) as its bottom; TransposeSteps
    /// 49 equals the count of whole semitones from -24 to +24 inclusive (24 + 24 + 1).
    /// </summary>
    public const float TransposeSemitones = 24f;
    public const int TransposeSteps = 49;
    /// <summary>
    /// Used as ±12 on the detune wires into N Pulse 2, A Tone 2 and C Saw pitch.
    /// </summary>
    public const float DetuneSemitones = 12f;
    /// <summary>
    /// Applied as ±8 on both depth-gain wires into the op2 and op1 fmAmount ports.
    /// </summary>
    public const float FmDepthMax = 8f;
    /// <summary>
    /// FmRatioMin and FmRatioMax bound the M FM Ratio wire into op2 pitch; FmRatioMin also serves
    /// as the low end of every engine's transpose wire.
    /// </summary>
    public const float FmRatioMin = -24f;
    public const float FmRatioMax = 36f;
    /// <summary>
    /// Top of the 0 to 6 range on the Feedback dial wire into op3 fmAmount.
    /// </summary>
    public const float FeedbackMax = 6f;
    /// <summary>
    /// Range of the Cutoff dial wire only; the filter envelope, Tone and Motion wires into the same
    /// cutoff port carry their own ranges.
    /// </summary>
    public const float CutoffMinHz = 80f;
    public const float CutoffMaxHz = 9000f;
    /// <summary>
    /// Range of the Resonance dial wire; Bite adds a separate 0 to 5.5 wire to the same port.
    /// </summary>
    public const float ResonanceMin = .5f;
    public const float ResonanceMax = 10f;
    /// <summary>
    /// Gives the filter-envelope gain wire into cutoff a range of -5000 to +5000.
    /// </summary>
    public const float FilterEnvSweepHz = 5000f;
    /// <summary>
    /// Range of the Delay Time dial wire into the master delay's time port.
    /// </summary>
    public const float DelayMinSeconds = .02f;
    public const float DelayMaxSeconds = .75f;
    /// <summary>
    /// Fixed value, so every Build yields a definition with the same Id, which BuildDevice copies
    /// into SourceDefinitionId.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("9c4b4000-0004-4000-8000-000000000001");
    /// <summary>
    /// Written into the "table" parameter of gen.wavetable nodes: pulse for N Pulse 1, N Pulse 2
    /// and C Pulse, saw for C Saw, triangle for N Triangle, sine for the three M operators.
    /// </summary>
    private const float TablePulse = 1f;
    private const float TableSaw = 4f;
    private const float TableTriangle = 8f;
    private const float TableSine = 0f;

    /// <summary>
    /// Wraps Build's definition in a ChainDevice, then sets SourceDefinitionId and MaxVoices on the
    /// device that ModuleRegistry.DeviceFromDefinition returns.
    /// </summary>
    public static ChainDevice BuildDevice()
    {
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    /// <summary>
    /// Returns a new definition on each call. Wires are built from instances returned by earlier
    /// calls, so a wire can only follow the creation of both of its ends, as with the EngineOut
    /// pairs used by the PSG and master wires.
    /// </summary>
    public static ModuleDefinition Build()
    {
        var definition = new ModuleDefinition
        {
            Id = DefinitionId,
            Name = Name,
            Category = "Synth",
            MaxVoices = DefaultVoices
        };
        // The pad starts centred at (.5, .5); its outX and outY go to the Blend X and Blend Y
        // equal-power nodes below.
        var blend = Xy("Chip Blend", .5f, .5f, 20f, 20f);
        definition.Components.Add(blend);
        // Macros start at 0. Tone and Bite are wired straight to targets near the end of Build,
        // Motion only through its LFO depth node, and Age both directly and through its depth
        // node.
        var tone = Macro("Tone", 20, 100);
        var motion = Macro("Motion", 20, 170);
        var bite = Macro("Bite", 20, 240);
        var age = Macro("Age", 20, 310);
        foreach (var macro in new[] { tone, motion, bite, age })
        {
            definition.Components.Add(macro);
        }
        // All four engine toggles start at 1; EngineOut wires each one into its engine's Level
        // Gain beside the Level dial.
        var enableN = Toggle("N Enable", 1, 20, 400);
        var enableM = Toggle("M Enable", 1, 20, 460);
        var enableA = Toggle("A Enable", 1, 20, 520);
        var enableC = Toggle("C Enable", 1, 20, 580);
        foreach (var enable in new[] { enableN, enableM, enableA, enableC })
        {
            definition.Components.Add(enable);
        }
        // Editor X sets the dial column: 200 for N, 340 for M, 480 for A, 620 for C and 760 for
        // the master dials, with rows 70 apart.
        var levelN = Dial("N Level", .8f, 200, 20);
        var panN = Dial("N Pan", .42f, 200, 90);
        var tuneN = Dial("N Transpose", .5f, 200, 160);
        var attackN = Dial("N Attack", .00025f, 200, 230);
        var decayN = Dial("N Decay", .045f, 200, 300);
        var sustainN = Dial("N Sustain", .6f, 200, 370);
        var releaseN = Dial("N Release", .015f, 200, 440);
        var dutyN = Dial("N Duty", .5f, 200, 510);
        var detuneN = Dial("N Pulse 2 Detune", .5f, 200, 580);
        var dutyLevel = Dial("N Pulse 2 Level", .25f, 200, 650);
        var triLevel = Dial("N Triangle Level", .85f, 200, 720);
        var noiseLevel = Dial("N Noise Level", .05f, 200, 790);
        var noiseDecay = Dial("N Noise Decay", .15f, 200, 860);
        var levelM = Dial("M Level", .72f, 340, 20);
        var panM = Dial("M Pan", .58f, 340, 90);
        var tuneM = Dial("M Transpose", .5f, 340, 160);
        var attackM = Dial("M Attack", .0005f, 340, 230);
        var decayM = Dial("M Decay", .055f, 340, 300);
        var sustainM = Dial("M Sustain", .5f, 340, 370);
        var releaseM = Dial("M Release", .035f, 340, 440);
        var fmDepth = Dial("M FM Depth", .4f, 340, 510);
        var fmRatio = Dial("M FM Ratio", .6f, 340, 580);
        var feedback = Dial("M Feedback", .12f, 340, 650);
        var psgMix = Dial("M PSG Mix", .28f, 340, 720);
        var levelA = Dial("A Level", .62f, 480, 20);
        var panA = Dial("A Pan", .62f, 480, 90);
        var tuneA = Dial("A Transpose", .5f, 480, 160);
        var attackA = Dial("A Attack", .00025f, 480, 230);
        var decayA = Dial("A Decay", .035f, 480, 300);
        var sustainA = Dial("A Sustain", VelocityDepthDefault, 480, 370);
        var releaseA = Dial("A Release", .0125f, 480, 440);
        var detuneA = Dial("A Detune", .7916666f, 480, 510);
        var toneTwo = Dial("A Tone 2 Level", .85f, 480, 580);
        var drive = Dial("A Distortion", .92f, 480, 650);
        var clock = Dial("A Clock", .78f, 480, 720);
        var noise = Dial("A Noise Mix", .35f, 480, 790);
        var levelC = Dial("C Level", DelayMaxSeconds, 620, 20);
        var panC = Dial("C Pan", .5f, 620, 90);
        var tuneC = Dial("C Transpose", .5f, 620, 160);
        var attackC = Dial("C Attack", .0005f, 620, 230);
        var decayC = Dial("C Decay", .0625f, 620, 300);
        var sustainC = Dial("C Sustain", .6f, 620, 370);
        var releaseC = Dial("C Release", .025f, 620, 440);
        var widthC = Dial("C Pulse Width", .42f, 620, 510);
        var detuneC = Dial("C Detune", .52f, 620, 580);
        var sawMix = Dial("C Saw Mix", .5f, 620, 650);
        var ringAmount = Dial("C Ring Amount", .3f, 620, 720);
        var cutoff = Dial("C Cutoff", .28f, 620, 790);
        var resonance = Dial("C Resonance", .72f, 620, 860);
        var filterEnv = Dial("C Filter Env", DelayMaxSeconds, 620, 930);
        var driveMaster = Dial("Drive", .2f, 760, 20);
        var chorus = Dial("Chorus", .14f, 760, 90);
        var delay = Dial("Delay", .1f, 760, 160);
        var delayTime = Dial("Delay Time", .3f, 760, 230);
        var reverb = Dial("Reverb", .12f, 760, 300);
        var output = Dial("Output Level", .62f, 760, 370);
        // One loop adds all 56 dials created above, in this listed order.
        foreach (var dial in new[] { levelN, panN, tuneN, attackN, decayN, sustainN, releaseN,
            dutyN, detuneN, dutyLevel, triLevel, noiseLevel, noiseDecay, levelM, panM, tuneM,
            attackM, decayM, sustainM, releaseM, fmDepth, fmRatio, feedback, psgMix,
            levelA, panA, tuneA, attackA, decayA, sustainA, releaseA, detuneA, toneTwo,
            drive, clock, noise, levelC, panC, tuneC, attackC, decayC, sustainC, releaseC,
            widthC, detuneC, sawMix, ringAmount, cutoff, resonance, filterEnv,
            driveMaster, chorus, delay, delayTime, reverb, output })
        {
            definition.Components.Add(dial);
        }
        // Starts at 0 with count 4; its out drives the kind port of the C filter.
        var filterMode = Selector("C Filter Mode", 0f, 4, 620, 1000);
        definition.Components.Add(filterMode);
        var blendX = EqualPower("Blend X", 900, 20);
        var blendY = EqualPower("Blend Y", 900, 90);
        var cornerN = Mul("Corner N", 1040, 20);
        var cornerM = Mul("Corner M", 1040, 90);
        var cornerA = Mul("Corner A", 1040, 160);
        var cornerC = Mul("Corner C", 1040, 230);
        foreach (var module in new[] { blendX, blendY, cornerN, cornerM, cornerA, cornerC })
        {
            definition.Components.Add(module);
        }
        definition.Wires.Add(Wire(blend.Id, "outX", blendX.Id, "in"));
        definition.Wires.Add(Wire(blend.Id, "outY", blendY.Id, "in"));
        // The four corners each take one Blend X side and one Blend Y side, using each pairing
        // once: N (X outA, Y outA), M (X outB, Y outA), A (X outA, Y outB), C (X outB, Y outB).
        definition.Wires.Add(Wire(blendX.Id, "outA", cornerN.Id, "a"));
        definition.Wires.Add(Wire(blendY.Id, "outA", cornerN.Id, "b"));
        definition.Wires.Add(Wire(blendX.Id, "outB", cornerM.Id, "a"));
        definition.Wires.Add(Wire(blendY.Id, "outA", cornerM.Id, "b"));
        definition.Wires.Add(Wire(blendX.Id, "outA", cornerA.Id, "a"));
        definition.Wires.Add(Wire(blendY.Id, "outB", cornerA.Id, "b"));
        definition.Wires.Add(Wire(blendX.Id, "outB", cornerC.Id, "a"));
        definition.Wires.Add(Wire(blendY.Id, "outB", cornerC.Id, "b"));
        // Both LFOs use wave 1, at rates 3.4 and .17; each feeds port a of a depth node whose port
        // b is the matching macro, and only the depth nodes reach sound targets.
        var lfoM = new ModuleInstance { ModuleTypeId = "mod.lfo", Name = "Motion LFO", EditorX = 900, EditorY = 320 };
        lfoM.Params["wave"] = 1;
        lfoM.Params["rate"] = 3.4f;
        var lfoA = new ModuleInstance { ModuleTypeId = "mod.lfo", Name = "Age LFO", EditorX = 900, EditorY = 400 };
        lfoA.Params["wave"] = 1;
        lfoA.Params["rate"] = .17f;
        var motionDepth = Mul("Motion Depth", 1040, 320);
        var ageDepth = Mul("Age Depth", 1040, 400);
        definition.Components.Add(lfoM);
        definition.Components.Add(lfoA);
        definition.Components.Add(motionDepth);
        definition.Components.Add(ageDepth);
        definition.Wires.Add(Wire(lfoM.Id, "out", motionDepth.Id, "a"));
        definition.Wires.Add(Wire(motion.Id, "out", motionDepth.Id, "b"));
        definition.Wires.Add(Wire(lfoA.Id, "out", ageDepth.Id, "a"));
        definition.Wires.Add(Wire(age.Id, "out", ageDepth.Id, "b"));
        // N engine: two pulse wavetables and a triangle share one quantized transpose, Pulse 2
        // also takes the detune dial, and the duty dial sets the position of both pulses.
        var tunedN = Quantize("N Tune", TransposeSteps, 200, 1000);
        var p1 = Wavetable("N Pulse 1", TablePulse, .5f, 200, 1070);
        var p2 = Wavetable("N Pulse 2", TablePulse, .5f, 200, 1140);
        var tri = Wavetable("N Triangle", TableTriangle, .33333334f, 200, 1210);
        var noiseN = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "N Noise", EditorX = 200, EditorY = 1280 };
        // Noise passes through this ratecrush with amount .55 on both inputs, but only outL
        // continues, into the noise gain whose other side is the noise envelope.
        var noiseCrush = new ModuleInstance { ModuleTypeId = "fx.ratecrush", Name = "N Noise LFSR", EditorX = 340, EditorY = 1280 };
        noiseCrush.Params["amount"] = VelocityDepthDefault;
        var p2Gain = Mul("N Pulse 2 Gain", 340, 1140);
        var triGain = Mul("N Triangle Gain", 340, 1210);
        var noiseEnv = Adsr("N Noise Env", 480, 1280, .001f, .12f, .15f, .05f);
        var noiseGain = Mul("N Noise Gain", 620, 1280);
        var envN = Adsr("N Env", 480, 1070, .001f, .18f, .6f, .06f);
        var ampN = Mul("N Amp", 760, 1070);
        foreach (var module in new[] { tunedN, p1, p2, tri, noiseN, noiseCrush, p2Gain, triGain, noiseEnv, noiseGain, envN, ampN })
        {
            definition.Components.Add(module);
        }
        Transpose(definition, tuneN, tunedN);
        // Each oscillator gets two pitch wires: the definition's incoming pitch (null source
        // module) and the quantized transpose scaled over -24 to 24.
        foreach (var oscillator in new[] { p1, p2, tri })
        {
            definition.Wires.Add(Wire(null, "pitch", oscillator.Id, "pitch"));
            definition.Wires.Add(Wire(tunedN.Id, "out", oscillator.Id, "pitch",
                FmRatioMin, TransposeSemitones));
        }
        // Only Pulse 2 gets the detune wire, so it alone is offset from Pulse 1.
        definition.Wires.Add(Wire(detuneN.Id, "out", p2.Id, "pitch", -DetuneSemitones, DetuneSemitones));
        definition.Wires.Add(Wire(dutyN.Id, "out", p1.Id, "position"));
        definition.Wires.Add(Wire(dutyN.Id, "out", p2.Id, "position"));
        definition.Wires.Add(Wire(noiseLevel.Id, "out", noiseN.Id, "level"));
        definition.Wires.Add(Wire(noiseN.Id, "out", noiseCrush.Id, "inL"));
        definition.Wires.Add(Wire(noiseN.Id, "out", noiseCrush.Id, "inR"));
        // The noise envelope is gated through Gate alone, without Envelope's dial wires, so its
        // Adsr times stay as set; noiseDecay is wired to its sustain port.
        Gate(definition, noiseEnv);
        definition.Wires.Add(Wire(noiseDecay.Id, "out", noiseEnv.Id, "sustain"));
        definition.Wires.Add(Wire(noiseCrush.Id, "outL", noiseGain.Id, "a"));
        definition.Wires.Add(Wire(noiseEnv.Id, "out", noiseGain.Id, "b"));
        definition.Wires.Add(Wire(p2.Id, "out", p2Gain.Id, "a"));
        definition.Wires.Add(Wire(dutyLevel.Id, "out", p2Gain.Id, "b"));
        definition.Wires.Add(Wire(tri.Id, "out", triGain.Id, "a"));
        definition.Wires.Add(Wire(triLevel.Id, "out", triGain.Id, "b"));
        // Envelope already calls Gate, so an envelope passed here must not also be passed to Gate,
        // or it would receive a second gate and trigger pair.
        Envelope(definition, envN, attackN, decayN, sustainN, releaseN);
        // Four sources share N Amp port a, while envN alone drives port b.
        definition.Wires.Add(Wire(p1.Id, "out", ampN.Id, "a"));
        definition.Wires.Add(Wire(p2Gain.Id, "out", ampN.Id, "a"));
        definition.Wires.Add(Wire(triGain.Id, "out", ampN.Id, "a"));
        definition.Wires.Add(Wire(noiseGain.Id, "out", ampN.Id, "a"));
        definition.Wires.Add(Wire(envN.Id, "out", ampN.Id, "b"));
        // M engine: three sine operators chained op3 into op2 into op1, with op1 the only one
        // wired to the carrier amp, plus a PSG wave mixed in through its own gains.
        var tunedM = Quantize("M Tune", TransposeSteps, 340, 1000);
        var op1 = Wavetable("M Op1", TableSine, 0f, 340, 1070);
        var op2 = Wavetable("M Op2", TableSine, 0f, 340, 1140);
        var op3 = Wavetable("M Op3", TableSine, 0f, 340, 1210);
        var psg = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "M PSG", EditorX = 340, EditorY = 1280 };
        psg.Params["wave"] = 2;
        var fbDelay = new ModuleInstance { ModuleTypeId = "util.buffer", Name = "M Feedback", EditorX = 480, EditorY = 1210 };
        fbDelay.Params["time"] = 0;
        fbDelay.Params["feedback"] = 0;
        var envM = Adsr("M Carrier Env", 480, 1070, .002f, .22f, .5f, .14f);
        var modEnv = Adsr("M Mod Env", 480, 1140, .001f, .11f, .2f, .1f);
        var depthGain = Mul("M Depth Gain", 620, 1140);
        var ampM = Mul("M Carrier Amp", 760, 1140);
        var psgAmp = Mul("M PSG Amp", 620, 1280);
        var psgGain = Mul("M PSG Gain", 760, 1280);
        foreach (var module in new[] { tunedM, op1, op2, op3, psg, fbDelay, envM, modEnv, depthGain, ampM, psgAmp, psgGain })
        {
            definition.Components.Add(module);
        }
        Transpose(definition, tuneM, tunedM);
        // The PSG gets the transpose wire here but, unlike the operators, no plain pitch wire; its
        // incoming pitch comes through Octave instead.
        foreach (var oscillator in new[] { op1, op2, op3, psg })
        {
            definition.Wires.Add(Wire(tunedM.Id, "out", oscillator.Id, "pitch",
                FmRatioMin, TransposeSemitones));
        }
        foreach (var operatorOsc in new[] { op1, op2, op3 })
        {
            definition.Wires.Add(Wire(null, "pitch", operatorOsc.Id, "pitch"));
        }
        // Only the PSG gets this offset pitch wire.
        definition.Wires.Add(Octave(psg, -12f));
        // The ratio dial reaches op2 pitch over -24 to 36 and op3 over -12 to 48; both spans are
        // 60 wide, with op3's starting 12 higher.
        definition.Wires.Add(Wire(fmRatio.Id, "out", op2.Id, "pitch", FmRatioMin, FmRatioMax));
        definition.Wires.Add(Wire(fmRatio.Id, "out", op3.Id, "pitch", -12f, 48f));
        // The modulator envelope uses Gate only, so it keeps its own times of .001, .11, .2 and
        // .1.
        Gate(definition, modEnv);
        Envelope(definition, envM, attackM, decayM, sustainM, releaseM);
        // One depth gain, the FM Depth dial with modEnv, feeds the fmAmount of both op2 and op1
        // over ±8.
        definition.Wires.Add(Wire(fmDepth.Id, "out", depthGain.Id, "a"));
        definition.Wires.Add(Wire(modEnv.Id, "out", depthGain.Id, "b"));
        definition.Wires.Add(Wire(op3.Id, "out", op2.Id, "fmIn"));
        definition.Wires.Add(Wire(depthGain.Id, "out", op2.Id, "fmAmount", -FmDepthMax, FmDepthMax));
        definition.Wires.Add(Wire(op2.Id, "out", op1.Id, "fmIn"));
        definition.Wires.Add(Wire(depthGain.Id, "out", op1.Id, "fmAmount", -FmDepthMax, FmDepthMax));
        // Feedback loop: op3's output returns to its own fmIn through the util.buffer set to time
        // 0 and feedback 0; the Feedback dial scales fmAmount 0 to 6, and Bite adds another 0 to 5
        // wire later.
        definition.Wires.Add(Wire(op3.Id, "out", fbDelay.Id, "in"));
        definition.Wires.Add(Wire(fbDelay.Id, "out", op3.Id, "fmIn"));
        definition.Wires.Add(Wire(feedback.Id, "out", op3.Id, "fmAmount", 0f, FeedbackMax));
        definition.Wires.Add(Wire(op1.Id, "out", ampM.Id, "a"));
        definition.Wires.Add(Wire(envM.Id, "out", ampM.Id, "b"));
        // The PSG uses the carrier envelope envM through its own amp and then PSG Mix as gain. The
        // result does not go into ampM; it joins the M output pair after EngineOut.
        definition.Wires.Add(Wire(psg.Id, "out", psgAmp.Id, "a"));
        definition.Wires.Add(Wire(envM.Id, "out", psgAmp.Id, "b"));
        definition.Wires.Add(Wire(psgAmp.Id, "out", psgGain.Id, "a"));
        definition.Wires.Add(Wire(psgMix.Id, "out", psgGain.Id, "b"));
        // A engine: two waves share the transpose, and Tone 2 is also offset by the detune dial
        // quantized to 25 steps, the count of whole semitones in -12 to 12.
        var tunedA = Quantize("A Tune", TransposeSteps, 480, 1000);
        var detuneSteps = Quantize("A Detune Steps", 25, 480, 1070);
        var toneA = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "A Tone 1", EditorX = 480, EditorY = 1140 };
        toneA.Params["wave"] = 2;
        var tone2a = new ModuleInstance
        {
            ModuleTypeId = "gen.wave",
            Name = "A Tone 2",
            EditorX = 480,
            EditorY = 1210
        };
        tone2a.Params["wave"] = 1;
        var noiseA = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "A Noise", EditorX = 480, EditorY = 1280 };
        var tone2Gain = Mul("A Tone 2 Gain", 620, 1210);
        var noiseGainA = Mul("A Noise Gain", 620, 1350);
        var distortion = new ModuleInstance { ModuleTypeId = "fx.bitcrush", Name = "A Distortion", EditorX = 760, EditorY = 1210 };
        var aliasing = new ModuleInstance { ModuleTypeId = "fx.ratecrush", Name = "A Clock", EditorX = 900, EditorY = 1210 };
        var envA = Adsr("A Env", 620, 1420, .001f, .14f, VelocityDepthDefault, .05f);
        var ampA = Mul("A Amp", 1040, 1210);
        foreach (var module in new[] { tunedA, detuneSteps, toneA, tone2a, noiseA, tone2Gain, noiseGainA,
            distortion, aliasing, envA, ampA })
        {
            definition.Components.Add(module);
        }
        Transpose(definition, tuneA, tunedA);
        definition.Wires.Add(Wire(detuneA.Id, "out", detuneSteps.Id, "in"));
        foreach (var sharedOsc in new[] { toneA, tone2a })
        {
            definition.Wires.Add(Wire(null, "pitch", sharedOsc.Id, "pitch"));
            definition.Wires.Add(Wire(tunedA.Id, "out", sharedOsc.Id, "pitch",
                FmRatioMin, TransposeSemitones));
        }
        definition.Wires.Add(Wire(detuneSteps.Id, "out", tone2a.Id, "pitch",
            -DetuneSemitones, DetuneSemitones));
        definition.Wires.Add(Wire(tone2a.Id, "out", tone2Gain.Id, "a"));
        definition.Wires.Add(Wire(toneTwo.Id, "out", tone2Gain.Id, "b"));
        definition.Wires.Add(Wire(noise.Id, "out", noiseA.Id, "level"));
        definition.Wires.Add(Wire(noiseA.Id, "out", noiseGainA.Id, "a"));
        // Each of the three A sources enters both distortion inputs with a -.5 to .5 range;
        // distortion feeds the Clock ratecrush, and only its outL reaches the A amp.
        definition.Wires.Add(Wire(toneA.Id, "out", distortion.Id, "inL", -.5f, .5f));
        definition.Wires.Add(Wire(toneA.Id, "out", distortion.Id, "inR", -.5f, .5f));
        definition.Wires.Add(Wire(tone2Gain.Id, "out", distortion.Id, "inL", -.5f, .5f));
        definition.Wires.Add(Wire(tone2Gain.Id, "out", distortion.Id, "inR", -.5f, .5f));
        definition.Wires.Add(Wire(noiseGainA.Id, "out", distortion.Id, "inL", -.5f, .5f));
        definition.Wires.Add(Wire(noiseGainA.Id, "out", distortion.Id, "inR", -.5f, .5f));
        definition.Wires.Add(Wire(drive.Id, "out", distortion.Id, "amount"));
        definition.Wires.Add(Wire(distortion.Id, "outL", aliasing.Id, "inL"));
        definition.Wires.Add(Wire(distortion.Id, "outR", aliasing.Id, "inR"));
        definition.Wires.Add(Wire(clock.Id, "out", aliasing.Id, "amount"));
        Envelope(definition, envA, attackA, decayA, sustainA, releaseA);
        definition.Wires.Add(Wire(aliasing.Id, "outL", ampA.Id, "a"));
        definition.Wires.Add(Wire(envA.Id, "out", ampA.Id, "b"));
        // C engine: the pulse feeds both ring inputs and the saw the carrier; a dry copy of the
        // pulse, the ring output and the saw each reach both filter inputs through their own gain.
        var tunedC = Quantize("C Tune", TransposeSteps, 620, 1070);
        var pwmC = Wavetable("C Pulse", TablePulse, .42f, 620, 1140);
        var sawC = Wavetable("C Saw", TableSaw, 0f, 620, 1210);
        var ring = new ModuleInstance { ModuleTypeId = "fx.ringmod", Name = "C Ring", EditorX = 760, EditorY = 1350 };
        var dryC = Mul("C Dry Gain", 900, 1350);
        var wetC = Mul("C Wet Gain", 900, 1420);
        var sawGain = Mul("C Saw Gain", 760, 1210);
        var filter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "C Filter", EditorX = 1040, EditorY = 1350 };
        var envC = Adsr("C Env", 760, 1420, .002f, .25f, .6f, .1f);
        var filterEnvGain = Mul("C Filter Env Gain", 900, 1490);
        var ampC = Mul("C Amp", 1180, 1350);
        foreach (var module in new[] { tunedC, pwmC, sawC, ring, dryC, wetC, sawGain, filter, envC, filterEnvGain, ampC })
        {
            definition.Components.Add(module);
        }
        Transpose(definition, tuneC, tunedC);
        foreach (var oscillator in new[] { pwmC, sawC })
        {
            definition.Wires.Add(Wire(null, "pitch", oscillator.Id, "pitch"));
            definition.Wires.Add(Wire(tunedC.Id, "out", oscillator.Id, "pitch",
                FmRatioMin, TransposeSemitones));
        }
        definition.Wires.Add(Wire(detuneC.Id, "out", sawC.Id, "pitch", -DetuneSemitones, DetuneSemitones));
        definition.Wires.Add(Wire(widthC.Id, "out", pwmC.Id, "position"));
        definition.Wires.Add(Wire(pwmC.Id, "out", ring.Id, "inL"));
        definition.Wires.Add(Wire(pwmC.Id, "out", ring.Id, "inR"));
        definition.Wires.Add(Wire(sawC.Id, "out", ring.Id, "carrierIn"));
        definition.Wires.Add(Wire(pwmC.Id, "out", dryC.Id, "a"));
        // Ring Amount reaches the dry gain with ScaleMin 1 and ScaleMax 0, while the wet gain
        // takes the same dial unscaled.
        definition.Wires.Add(Wire(ringAmount.Id, "out", dryC.Id, "b", 1f, 0f));
        definition.Wires.Add(Wire(ring.Id, "outL", wetC.Id, "a"));
        definition.Wires.Add(Wire(ringAmount.Id, "out", wetC.Id, "b"));
        definition.Wires.Add(Wire(sawC.Id, "out", sawGain.Id, "a"));
        definition.Wires.Add(Wire(sawMix.Id, "out", sawGain.Id, "b"));
        definition.Wires.Add(Wire(dryC.Id, "out", filter.Id, "inL"));
        definition.Wires.Add(Wire(wetC.Id, "out", filter.Id, "inL"));
        definition.Wires.Add(Wire(sawGain.Id, "out", filter.Id, "inL"));
        definition.Wires.Add(Wire(dryC.Id, "out", filter.Id, "inR"));
        definition.Wires.Add(Wire(wetC.Id, "out", filter.Id, "inR"));
        definition.Wires.Add(Wire(sawGain.Id, "out", filter.Id, "inR"));
        definition.Wires.Add(Wire(filterMode.Id, "out", filter.Id, "kind"));
        // The dial gives cutoff 80 to 9000 and the envelope gain ±5000; Tone and Motion add two
        // more cutoff wires near the end.
        definition.Wires.Add(Wire(cutoff.Id, "out", filter.Id, "cutoff", CutoffMinHz, CutoffMaxHz));
        definition.Wires.Add(Wire(resonance.Id, "out", filter.Id, "resonance", ResonanceMin, ResonanceMax));
        Envelope(definition, envC, attackC, decayC, sustainC, releaseC);
        // envC drives both the C amp and, through Filter Env Gain with the Filter Env dial, the
        // cutoff sweep.
        definition.Wires.Add(Wire(envC.Id, "out", filterEnvGain.Id, "a"));
        definition.Wires.Add(Wire(filterEnv.Id, "out", filterEnvGain.Id, "b"));
        definition.Wires.Add(Wire(filterEnvGain.Id, "out", filter.Id, "cutoff", -FilterEnvSweepHz, FilterEnvSweepHz));
        definition.Wires.Add(Wire(filter.Id, "outL", ampC.Id, "a"));
        definition.Wires.Add(Wire(envC.Id, "out", ampC.Id, "b"));
        // EngineOut must run before the PSG wires below, because outM and outM2 come from it. The
        // PSG joins ampM on port a of both M outputs and so shares the M gain on port b.
        var (outN, outN2) = EngineOut(definition, "N", ampN, levelN, enableN, cornerN, panN, 1320, 1070);
        var (outM, outM2) = EngineOut(definition, "M", ampM, levelM, enableM, cornerM, panM, 1320, 1210);
        definition.Wires.Add(Wire(psgGain.Id, "out", outM.Id, "a"));
        definition.Wires.Add(Wire(psgGain.Id, "out", outM2.Id, "a"));
        var (outA, outA2) = EngineOut(definition, "A", ampA, levelA, enableA, cornerA, panA, 1320, 1350);
        var (outC, outC2) = EngineOut(definition, "C", ampC, levelC, enableC, cornerC, panC, 1320, 1490);

        // Saturator with character 1 and mix 1; both the Drive dial and the Bite macro feed its
        // drive port.
        var push = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Drive", EditorX = 1500, EditorY = 1070 };
        push.Params["character"] = 1;
        push.Params["mix"] = 1;
        var chorusM = new ModuleInstance { ModuleTypeId = "fx.chorus", Name = "Chorus", EditorX = 1640, EditorY = 1070 };
        // The delay starts with feedback .3, damping .45 and pingpong 1; its mix and time come
        // from the Delay and Delay Time dials.
        var delayM = new ModuleInstance { ModuleTypeId = "fx.delay", Name = "Delay", EditorX = 1780, EditorY = 1070 };
        delayM.Params["feedback"] = .3f;
        delayM.Params["damping"] = .45f;
        delayM.Params["pingpong"] = 1;
        // Reverb size .42 and damping .55 are fixed here; only its mix is dial-driven.
        var reverbM = new ModuleInstance { ModuleTypeId = "fx.reverb2", Name = "Reverb", EditorX = 1920, EditorY = 1070 };
        reverbM.Params["size"] = .42f;
        reverbM.Params["damping"] = VelocityDepthDefault;
        // Separate left and right gains share the Output Level dial on port b.
        var outGainL = Mul("Output Gain L", 2060, 1070);
        var outGainR = Mul("Output Gain R", 2060, 1140);
        // The clipper with amount .06 is the last node; its outL and outR go to the definition
        // outputs through null target module ids.
        var guard = new ModuleInstance { ModuleTypeId = "fx.clipper", Name = "Safety", EditorX = 2200, EditorY = 1070 };
        guard.Params["amount"] = .06f;
        foreach (var module in new[] { push, chorusM, delayM, reverbM, outGainL, outGainR, guard })
        {
            definition.Components.Add(module);
        }
        // All eight engine outputs meet at the saturator: every left output to inL and every right
        // output to inR.
        foreach (var (left, right) in new[] { (outN, outN2), (outM, outM2), (outA, outA2), (outC, outC2) })
        {
            definition.Wires.Add(Wire(left.Id, "out", push.Id, "inL"));
            definition.Wires.Add(Wire(right.Id, "out", push.Id, "inR"));
        }
        definition.Wires.Add(Wire(driveMaster.Id, "out", push.Id, "drive"));
        definition.Wires.Add(Wire(push.Id, "outL", chorusM.Id, "inL"));
        definition.Wires.Add(Wire(push.Id, "outR", chorusM.Id, "inR"));
        definition.Wires.Add(Wire(chorus.Id, "out", chorusM.Id, "mix"));
        definition.Wires.Add(Wire(chorusM.Id, "outL", delayM.Id, "inL"));
        definition.Wires.Add(Wire(chorusM.Id, "outR", delayM.Id, "inR"));
        definition.Wires.Add(Wire(delay.Id, "out", delayM.Id, "mix"));
        definition.Wires.Add(Wire(delayTime.Id, "out", delayM.Id, "time", DelayMinSeconds, DelayMaxSeconds));
        definition.Wires.Add(Wire(delayM.Id, "outL", reverbM.Id, "inL"));
        definition.Wires.Add(Wire(delayM.Id, "outR", reverbM.Id, "inR"));
        definition.Wires.Add(Wire(reverb.Id, "out", reverbM.Id, "mix"));
        definition.Wires.Add(Wire(reverbM.Id, "outL", outGainL.Id, "a"));
        definition.Wires.Add(Wire(output.Id, "out", outGainL.Id, "b"));
        definition.Wires.Add(Wire(reverbM.Id, "outR", outGainR.Id, "a"));
        definition.Wires.Add(Wire(output.Id, "out", outGainR.Id, "b"));
        definition.Wires.Add(Wire(outGainL.Id, "out", guard.Id, "inL"));
        definition.Wires.Add(Wire(outGainR.Id, "out", guard.Id, "inR"));
        definition.Wires.Add(Wire(guard.Id, "outL", null, "outL"));
        definition.Wires.Add(Wire(guard.Id, "outR", null, "outR"));
        // Macro routing. Tone gives Pulse 1 a 0 to .3 position range and Pulse 2 a 0 to -.25
        // range, opposite in sign, and adds 0 to 6000 on cutoff and 0 to 2.5 on op1 fmAmount.
        definition.Wires.Add(Wire(tone.Id, "out", filter.Id, "cutoff", 0, 6000));
        definition.Wires.Add(Wire(tone.Id, "out", p1.Id, "position", 0, .3f));
        definition.Wires.Add(Wire(tone.Id, "out", p2.Id, "position", 0, -.25f));
        definition.Wires.Add(Wire(tone.Id, "out", op1.Id, "fmAmount", 0, 2.5f));
        definition.Wires.Add(Wire(tone.Id, "out", aliasing.Id, "amount", 0, -.25f));
        // Motion reaches targets only through motionDepth. p2's range runs .25 to -.25, the
        // reverse order of p1's -.3 to .3, and op2 pitch gets ±7.
        definition.Wires.Add(Wire(motionDepth.Id, "out", p1.Id, "position", -.3f, .3f));
        definition.Wires.Add(Wire(motionDepth.Id, "out", p2.Id, "position", .25f, -.25f));
        definition.Wires.Add(Wire(motionDepth.Id, "out", pwmC.Id, "position", -.28f, .28f));
        definition.Wires.Add(Wire(motionDepth.Id, "out", op2.Id, "pitch", -7f, 7f));
        definition.Wires.Add(Wire(motionDepth.Id, "out", filter.Id, "cutoff", -1800, 1800));
        // Bite adds to five existing ports: op3 FM feedback, A distortion, C resonance, master
        // drive and N noise level.
        definition.Wires.Add(Wire(bite.Id, "out", op3.Id, "fmAmount", 0, 5));
        definition.Wires.Add(Wire(bite.Id, "out", distortion.Id, "amount", 0, .5f));
        definition.Wires.Add(Wire(bite.Id, "out", filter.Id, "resonance", 0, 5.5f));
        definition.Wires.Add(Wire(bite.Id, "out", push.Id, "drive", 0, VelocityDepthDefault));
        definition.Wires.Add(Wire(bite.Id, "out", noiseN.Id, "level", 0, .3f));
        // Age acts directly on the Clock amount and the C filter drive. Its LFO depth node reaches
        // four pitch ports with alternating range order: p2 -.35 to .35, PSG .6 to -.6, Tone 2 -.5
        // to .5, saw .45 to -.45.
        definition.Wires.Add(Wire(age.Id, "out", aliasing.Id, "amount", 0, .45f));
        definition.Wires.Add(Wire(age.Id, "out", filter.Id, "drive", 0, .4f));
        definition.Wires.Add(Wire(ageDepth.Id, "out", p2.Id, "pitch", -.35f, .35f));
        definition.Wires.Add(Wire(ageDepth.Id, "out", psg.Id, "pitch", .6f, -.6f));
        definition.Wires.Add(Wire(ageDepth.Id, "out", tone2a.Id, "pitch", -.5f, .5f));
        definition.Wires.Add(Wire(ageDepth.Id, "out", sawC.Id, "pitch", .45f, -.45f));
        // Glide and velocity stages are appended after all engines and the master chain, with .55
        // passed as the velocity depth.
        SynthVoiceParts.AppendGlideStage(definition, 760, 440, 2340, 1070);
        SynthVoiceParts.AppendVelocityStage(definition, VelocityDepthDefault, 760, 510, 2340, 1210);
        // Called last, on the definition with every component and wire already added.
        StoreModuleFaces.Mark(definition);
        return definition;
    }

    /// <summary>
    /// Builds one engine's stereo gain stage and returns its left and right output nodes. Level and
    /// enable feed Level Gain, which joins the corner weight in Blend Gain. The pan dial feeds an
    /// equal-power node, and Blend Gain pairs with outA for the left gain and with outB for the
    /// right. Each output node takes the voice on a and its side gain on b; nodes sit at y, y+35
    /// and y+70 in columns x, x+140 and x+280.
    /// </summary>
    private static (ModuleInstance First, ModuleInstance Second) EngineOut(ModuleDefinition definition,
        string letter, ModuleInstance voice, ModuleInstance level, ModuleInstance enable,
        ModuleInstance corner, ModuleInstance pan, float x, float y)
    {
        var levelGain = Mul(letter + " Level Gain", x, y);
        var blendGain = Mul(letter + " Blend Gain", x, y + 35);
        var panLaw = EqualPower(letter + " Pan Law", x, y + 70);
        var gainLeft = Mul(letter + " Gain L", x + 140, y);
        var gainRight = Mul(letter + " Gain R", x + 140, y + 35);
        var outLeft = Mul(letter + " Out L", x + 280, y);
        var outRight = Mul(letter + " Out R", x + 280, y + 35);
        foreach (var module in new[] { levelGain, blendGain, panLaw, gainLeft, gainRight, outLeft, outRight })
        {
            definition.Components.Add(module);
        }
        definition.Wires.Add(Wire(level.Id, "out", levelGain.Id, "a"));
        definition.Wires.Add(Wire(enable.Id, "out", levelGain.Id, "b"));
        definition.Wires.Add(Wire(levelGain.Id, "out", blendGain.Id, "a"));
        definition.Wires.Add(Wire(corner.Id, "out", blendGain.Id, "b"));
        definition.Wires.Add(Wire(pan.Id, "out", panLaw.Id, "in"));
        definition.Wires.Add(Wire(blendGain.Id, "out", gainLeft.Id, "a"));
        definition.Wires.Add(Wire(panLaw.Id, "outA", gainLeft.Id, "b"));
        definition.Wires.Add(Wire(blendGain.Id, "out", gainRight.Id, "a"));
        definition.Wires.Add(Wire(panLaw.Id, "outB", gainRight.Id, "b"));
        definition.Wires.Add(Wire(voice.Id, "out", outLeft.Id, "a"));
        definition.Wires.Add(Wire(gainLeft.Id, "out", outLeft.Id, "b"));
        definition.Wires.Add(Wire(voice.Id, "out", outRight.Id, "a"));
        definition.Wires.Add(Wire(gainRight.Id, "out", outRight.Id, "b"));
        return (outLeft, outRight);
    }

    /// <summary>
    /// Only links the transpose dial to the quantizer input; callers add the quantizer-to-pitch
    /// wires themselves with the -24 to 24 range.
    /// </summary>
    private static void Transpose(ModuleDefinition definition, ModuleInstance dial,
        ModuleInstance quantizer)
    {
        definition.Wires.Add(Wire(dial.Id, "out", quantizer.Id, "in"));
    }

    /// <summary>
    /// Connects the definition's incoming gate and trigger, given as a null source module, to an
    /// envelope's ports of the same names.
    /// </summary>
    private static void Gate(ModuleDefinition definition, ModuleInstance env)
    {
        definition.Wires.Add(Wire(null, "gate", env.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", env.Id, "trigger"));
    }

    /// <summary>
    /// Gates the envelope, then wires the four dials to its stage ports: times over 0 to
    /// EnvMaxSeconds, sustain over 0 to 1.
    /// </summary>
    private static void Envelope(ModuleDefinition definition, ModuleInstance env,
        ModuleInstance attack, ModuleInstance decay, ModuleInstance sustain, ModuleInstance release)
    {
        Gate(definition, env);
        definition.Wires.Add(Wire(attack.Id, "out", env.Id, "attack", 0f, EnvMaxSeconds));
        definition.Wires.Add(Wire(decay.Id, "out", env.Id, "decay", 0f, EnvMaxSeconds));
        definition.Wires.Add(Wire(sustain.Id, "out", env.Id, "sustain", 0f, 1f));
        definition.Wires.Add(Wire(release.Id, "out", env.Id, "release", 0f, EnvMaxSeconds));
    }

    /// <summary>
    /// Incoming-pitch wire whose range is 0 to 127 moved by the semitone argument at both ends; -12
    /// gives -12 to 115.
    /// </summary>
    private static Wire Octave(ModuleInstance osc, float semitones) =>
        Wire(null, "pitch", osc.Id, "pitch", semitones, 127f + semitones);

    /// <summary>
    /// Stores the starting position in Params["value"]; x and y are editor coordinates only.
    /// </summary>
    private static ModuleInstance Dial(string name, float value, float x, float y) => new()
    {
        ModuleTypeId = "ctl.dial",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["value"] = value }
    };

    /// <summary>
    /// Same shape as Dial but always created at value 0, so every macro starts at rest.
    /// </summary>
    private static ModuleInstance Macro(string name, float x, float y) => new()
    {
        ModuleTypeId = "ctl.macro",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["value"] = 0f }
    };

    /// <summary>
    /// Stores the start state in Params["value"]; Build passes 1 for all four engine toggles.
    /// </summary>
    private static ModuleInstance Toggle(string name, float value, float x, float y) => new()
    {
        ModuleTypeId = "ctl.toggle",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["value"] = value }
    };

    /// <summary>
    /// count holds the number of choices and value the starting one; C Filter Mode uses count 4 and
    /// value 0.
    /// </summary>
    private static ModuleInstance Selector(string name, float value, int steps, float x, float y) => new()
    {
        ModuleTypeId = "ctl.selector",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["value"] = value, ["count"] = steps }
    };

    /// <summary>
    /// x0 and y0 are the starting pad position, stored as Params x and y; x and y are the editor
    /// position.
    /// </summary>
    private static ModuleInstance Xy(string name, float x0, float y0, float x, float y) => new()
    {
        ModuleTypeId = "ctl.xy",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["x"] = x0, ["y"] = y0 }
    };

    private static ModuleInstance EqualPower(string name, float x, float y) => new()
    {
        ModuleTypeId = "math.equalpower",
        Name = name,
        EditorX = x,
        EditorY = y
    };

    /// <summary>
    /// Parameterless node used for every gain, amp, corner and depth stage in this patch.
    /// </summary>
    private static ModuleInstance Mul(string name, float x, float y) => new()
    {
        ModuleTypeId = "math.mul",
        Name = name,
        EditorX = x,
        EditorY = y
    };

    /// <summary>
    /// Build passes 49 steps for the transpose quantizers and 25 for the A detune.
    /// </summary>
    private static ModuleInstance Quantize(string name, int steps, float x, float y) => new()
    {
        ModuleTypeId = "math.quantize",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["steps"] = steps }
    };

    /// <summary>
    /// The table value selects the wavetable through the Table constants, and position is the
    /// starting position that dial and macro wires act on.
    /// </summary>
    private static ModuleInstance Wavetable(string name, float table, float position,
        float x, float y) => new()
    {
        ModuleTypeId = "gen.wavetable",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["table"] = table, ["position"] = position }
    };

    /// <summary>
    /// The four values become the envelope's own Params; when Envelope is used, its dial wires are
    /// added on top of these.
    /// </summary>
    private static ModuleInstance Adsr(string name, float x, float y,
        float attack, float decay, float sustain, float release) => new()
    {
        ModuleTypeId = "env.adsr",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain, ["release"] = release }
    };

    /// <summary>
    /// A null from or to id is used here for the definition's own ports: pitch, gate, trigger, outL
    /// and outR. ScaleMin and ScaleMax stay null when omitted, as on audio wires and most gain
    /// wires.
    /// </summary>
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
