/*
 * Builds the Cloudform pad synth as a module graph. Build creates every control dial, oscillator,
 * mixing, filter, envelope and effect component, then connects them with wires. Two oscillators
 * each pass through level and pan multipliers into one shared filter. The filter output is
 * multiplied by the amp envelope and then runs through chorus, delay, reverb and an output-level
 * stage. Shared glide, velocity and LFO-shape stages are appended near the end. BuildDevice turns
 * the finished definition into an installable device capped at DefaultVoices.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Cloudform: a two-oscillator pad synth built from <c>gen.pad</c> oscillators. Each oscillator
/// runs through a level stage and an equal-power pan stage into a multimode filter. ADSR amp
/// and mod envelopes and an LFO shape the sound, followed by a chorus → delay → reverb FX tail.
/// </summary>
public static class CloudformModule
{
    /// <summary>
    /// Becomes the definition's Name in Build.
    /// </summary>
    public const string Name = "Cloudform";

    /// <summary>Voices the audio plane mixes for the device.</summary>
    public const int DefaultVoices = 8;

    /// <summary>Oscillator A's and B's coarse pitch swings over ±24 semitones.</summary>
    public const float CoarseMin = -24f;

    /// <summary>
    /// Paired with CoarseMin as the scale range on each oscillator's Coarse wire, so the Coarse
    /// dial's default of 0.5 sits at the midpoint of -24..24.
    /// </summary>
    public const float CoarseMax = 24f;

    /// <summary>Oscillator A/B detune: ±50 cents around the Fine dial's centre.</summary>
    public const float FineCents = 50f;

    /// <summary>Lower end of the Cutoff dial's range.</summary>
    public const float FilterCutoffMinHz = 40f;

    /// <summary>Upper end of the Cutoff dial's range.</summary>
    public const float FilterCutoffMaxHz = 18000f;

    /// <summary>Filter Res sweeps the authored resonance span at full deflection.</summary>
    public const float FilterResMin = 0.5f;

    /// <summary>
    /// The Resonance wire in Build uses the literals 0.5 and 8, which equal FilterResMin and
    /// FilterResMax. Editing these constants alone does not change that wire.
    /// </summary>
    public const float FilterResMax = 8f;

    /// <summary>Longest attack, decay or release time the Amp/Mod Env dials reach, in seconds.</summary>
    public const float MaxEnvSeconds = 12f;

    /// <summary>Peak filter sweep, in the filter's own cutoff units, at full envelope excursion.</summary>
    public const float FilterEnvSweepHz = 12000f;

    /// <summary>
    /// A fixed id, so every call to Build yields a definition with the same Id, and BuildDevice
    /// copies that Id into SourceDefinitionId.
    /// </summary>
    public static readonly System.Guid DefinitionId =
        System.Guid.Parse("4b120000-1000-4000-8000-000000000001");

    /// <summary>The installable catalog entry: a device the audio plane synthesises.</summary>
    public static ChainDevice BuildDevice()
    {
        // Builds a fresh definition on each call, so every device gets its own component and wire
        // objects.
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    /// <summary>
    /// Creates components before adding the wires that refer to their Id values. Many wires carry a
    /// ScaleMin/ScaleMax pair giving the range a 0..1 control output is scaled into on that
    /// connection. Wires with a null module id use the definition's own gate, trigger and pitch
    /// inputs and its outL/outR outputs.
    /// </summary>
    public static ModuleDefinition Build()
    {
        var definition = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // Osc A starts with its Level dial at 0.8, and Osc B at 0, so B is silent by default. A's
        // dial column sits at x = 20 and B's at x = 220.
        var oscA = AddOscDials(definition, "A", x: 20f, level: 0.8f);
        var oscB = AddOscDials(definition, "B", x: 220f, level: 0f);

        // Four steps, each with a display name. The starting value 0 selects the first choice,
        // "LP".
        var kind = Selector("Filter Kind", 0f, 4, 420f, 20f, "LP", "HP", "BP", "Notch");
        var cutoff = Dial("Cutoff", 1f, 420f, 60f);
        var resonance = Dial("Resonance", 0.05f, 420f, 100f);
        var keyTrack = Dial("Key Track", 0.2f, 420f, 140f);
        var filterEnv = Dial("Filter Env", 0f, 420f, 180f);
        var filterLfo = Dial("Filter LFO", 0f, 420f, 220f);
        // Each envelope dial default times MaxEnvSeconds equals the matching Adsr parameter below,
        // e.g. 0.05 × 12 = 0.6 attack and 0.16666667 × 12 = 2 decay. The sustain defaults 0.85 and
        // 0.3 equal the Adsr sustain values directly.
        var ampAttack = Dial("Amp Attack", 0.05f, 420f, 260f);
        var ampDecay = Dial("Amp Decay", 0.16666667f, 420f, 300f);
        var ampSustain = Dial("Amp Sustain", 0.85f, 420f, 340f);
        var ampRelease = Dial("Amp Release", 0.13333334f, 420f, 380f);
        var modAttack = Dial("Mod Attack", 0.06666667f, 420f, 420f);
        var modDecay = Dial("Mod Decay", 0.25f, 420f, 460f);
        var modSustain = Dial("Mod Sustain", 0.3f, 420f, 500f);
        var modRelease = Dial("Mod Release", 0.16666667f, 420f, 540f);
        var chorusMix = Dial("Chorus Mix", 0f, 420f, 580f);
        var delayTime = Dial("Delay Time", 0.24f, 420f, 620f);
        var delayFeedback = Dial("Delay Feedback", 0.35f, 420f, 660f);
        var delayMix = Dial("Delay Mix", 0f, 420f, 700f);
        var reverbSize = Dial("Reverb Size", 0.7f, 420f, 740f);
        var reverbMix = Dial("Reverb Mix", 0.25f, 420f, 780f);
        var outputLevel = Dial("Output Level", 0.3f, 420f, 820f);

        // Lists all 21 global controls created above. A new control must be added here too, or
        // wires will point at a component the definition does not contain.
        foreach (var module in new ModuleInstance[]
        {
            kind, cutoff, resonance, keyTrack, filterEnv, filterLfo,
            ampAttack, ampDecay, ampSustain, ampRelease,
            modAttack, modDecay, modSustain, modRelease,
            chorusMix, delayTime, delayFeedback, delayMix, reverbSize, reverbMix,
            outputLevel,
        })
            definition.Components.Add(module);

        // Both oscillators use gen.pad and stack vertically (y = 20 and y = 140) so each lines up
        // with its pan and level rows.
        var oscAPad = PadOsc("Osc A", 700f, 20f);
        var oscBPad = PadOsc("Osc B", 700f, 140f);
        definition.Components.Add(oscAPad);
        definition.Components.Add(oscBPad);

        var oscAPanBlend = EqualPower("Pan A Blend", 860f, 20f);
        var oscBPanBlend = EqualPower("Pan B Blend", 860f, 140f);
        definition.Components.Add(oscAPanBlend);
        definition.Components.Add(oscBPanBlend);

        // One multiplier per channel per oscillator. WireOsc feeds each one an oscillator channel
        // and the Level dial.
        var oscALevelL = Mul("Level A L", 1020f, 20f);
        var oscALevelR = Mul("Level A R", 1020f, 50f);
        var oscBLevelL = Mul("Level B L", 1020f, 140f);
        var oscBLevelR = Mul("Level B R", 1020f, 170f);
        foreach (var module in new ModuleInstance[] { oscALevelL, oscALevelR, oscBLevelL, oscBLevelR })
            definition.Components.Add(module);

        var oscAPanL = Mul("Pan A L", 1180f, 20f);
        var oscAPanR = Mul("Pan A R", 1180f, 50f);
        var oscBPanL = Mul("Pan B L", 1180f, 140f);
        var oscBPanR = Mul("Pan B R", 1180f, 170f);
        foreach (var module in new ModuleInstance[] { oscAPanL, oscAPanR, oscBPanL, oscBPanR })
            definition.Components.Add(module);

        // One filter serves both oscillators. WireOsc wires A and B into the same inL/inR ports,
        // and four cutoff wires later share its cutoff port.
        var filter = new ModuleInstance
        {
            ModuleTypeId = "fx.multifilter", Name = "Filter", EditorX = 1340f, EditorY = 80f,
        };
        definition.Components.Add(filter);

        // Arguments are attack, decay, sustain, release. These match the dial defaults scaled by
        // MaxEnvSeconds.
        var ampEnv = Adsr("Amp Env", 1340f, 300f, 0.6f, 2f, 0.85f, 1.6f);
        var modEnv = Adsr("Mod Env", 1340f, 380f, 0.8f, 3f, 0.3f, 2f);
        definition.Components.Add(ampEnv);
        definition.Components.Add(modEnv);

        // Filter Env Gain multiplies the mod envelope by the Filter Env dial. Key Track Gain
        // multiplies the note pitch by the Key Track dial.
        var filterEnvGain = Mul("Filter Env Gain", 1500f, 380f);
        var keyTrackGain = Mul("Key Track Gain", 1500f, 420f);
        definition.Components.Add(filterEnvGain);
        definition.Components.Add(keyTrackGain);

        var ampGainL = Mul("Amp Gain L", 1500f, 80f);
        var ampGainR = Mul("Amp Gain R", 1500f, 120f);
        definition.Components.Add(ampGainL);
        definition.Components.Add(ampGainR);

        var chorus = new ModuleInstance { ModuleTypeId = "fx.chorus", Name = "Chorus", EditorX = 1660f, EditorY = 80f };
        var delay = new ModuleInstance { ModuleTypeId = "fx.delay", Name = "Delay", EditorX = 1820f, EditorY = 80f };
        var reverb = new ModuleInstance { ModuleTypeId = "fx.reverb2", Name = "Reverb", EditorX = 1980f, EditorY = 80f };
        definition.Components.Add(chorus);
        definition.Components.Add(delay);
        definition.Components.Add(reverb);

        var outputGainL = Mul("Output Gain L", 2140f, 80f);
        var outputGainR = Mul("Output Gain R", 2140f, 120f);
        definition.Components.Add(outputGainL);
        definition.Components.Add(outputGainR);

        // Both calls share the filter, so the two oscillators meet at its inputs.
        WireOsc(definition, oscA, oscAPad, oscAPanBlend, oscALevelL, oscALevelR, oscAPanL, oscAPanR, filter);
        WireOsc(definition, oscB, oscBPad, oscBPanBlend, oscBLevelL, oscBLevelR, oscBPanL, oscBPanR, filter);

        definition.Wires.Add(Wire(kind.Id, "out", filter.Id, "kind"));
        // First of four wires into the cutoff port. It maps the Cutoff dial onto 40..18000, with
        // the default dial value of 1 at the top of that range.
        definition.Wires.Add(Wire(cutoff.Id, "out", filter.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz));
        definition.Wires.Add(Wire(resonance.Id, "out", filter.Id, "resonance", 0.5f, 8f));

        // Both envelopes take gate and trigger from the definition's own inputs, so every note
        // drives the amp and mod envelopes together.
        definition.Wires.Add(Wire(null, "gate", ampEnv.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", ampEnv.Id, "trigger"));
        definition.Wires.Add(Wire(ampAttack.Id, "out", ampEnv.Id, "attack", 0f, MaxEnvSeconds));
        definition.Wires.Add(Wire(ampDecay.Id, "out", ampEnv.Id, "decay", 0f, MaxEnvSeconds));
        definition.Wires.Add(Wire(ampSustain.Id, "out", ampEnv.Id, "sustain", 0f, 1f));
        definition.Wires.Add(Wire(ampRelease.Id, "out", ampEnv.Id, "release", 0f, MaxEnvSeconds));

        definition.Wires.Add(Wire(null, "gate", modEnv.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", modEnv.Id, "trigger"));
        definition.Wires.Add(Wire(modAttack.Id, "out", modEnv.Id, "attack", 0f, MaxEnvSeconds));
        definition.Wires.Add(Wire(modDecay.Id, "out", modEnv.Id, "decay", 0f, MaxEnvSeconds));
        definition.Wires.Add(Wire(modSustain.Id, "out", modEnv.Id, "sustain", 0f, 1f));
        definition.Wires.Add(Wire(modRelease.Id, "out", modEnv.Id, "release", 0f, MaxEnvSeconds));

        // Mod envelope times Filter Env dial, scaled to ±FilterEnvSweepHz. With the Filter Env
        // default of 0 this product is zero, so the envelope does not move the cutoff until the
        // dial is raised.
        definition.Wires.Add(Wire(modEnv.Id, "out", filterEnvGain.Id, "a"));
        definition.Wires.Add(Wire(filterEnv.Id, "out", filterEnvGain.Id, "b", 0f, 1f));
        definition.Wires.Add(Wire(filterEnvGain.Id, "out", filter.Id, "cutoff",
            -FilterEnvSweepHz, FilterEnvSweepHz));
        // Note pitch times the Key Track dial (default 0.2), sent to cutoff over a ±8000 range.
        definition.Wires.Add(Wire(null, "pitch", keyTrackGain.Id, "a", 0f, 1f));
        definition.Wires.Add(Wire(keyTrack.Id, "out", keyTrackGain.Id, "b", 0f, 1f));
        definition.Wires.Add(Wire(keyTrackGain.Id, "out", filter.Id, "cutoff", -8000f, 8000f));

        // The amp envelope output is the b input of both channel gains, so left and right follow
        // one envelope.
        definition.Wires.Add(Wire(filter.Id, "outL", ampGainL.Id, "a"));
        definition.Wires.Add(Wire(ampEnv.Id, "out", ampGainL.Id, "b"));
        definition.Wires.Add(Wire(filter.Id, "outR", ampGainR.Id, "a"));
        definition.Wires.Add(Wire(ampEnv.Id, "out", ampGainR.Id, "b"));

        // Chorus output feeds the delay, and delay output feeds the reverb. The Chorus Mix and
        // Delay Mix defaults are 0, while Reverb Mix starts at 0.25.
        definition.Wires.Add(Wire(ampGainL.Id, "out", chorus.Id, "inL"));
        definition.Wires.Add(Wire(ampGainR.Id, "out", chorus.Id, "inR"));
        definition.Wires.Add(Wire(chorusMix.Id, "out", chorus.Id, "mix", 0f, 1f));
        definition.Wires.Add(Wire(chorus.Id, "outL", delay.Id, "inL"));
        definition.Wires.Add(Wire(chorus.Id, "outR", delay.Id, "inR"));
        definition.Wires.Add(Wire(delayTime.Id, "out", delay.Id, "time", 0.001f, 2f));
        // Feedback is capped at 0.95 by this scale range, and delay time spans 0.001 to 2.
        definition.Wires.Add(Wire(delayFeedback.Id, "out", delay.Id, "feedback", 0f, 0.95f));
        definition.Wires.Add(Wire(delayMix.Id, "out", delay.Id, "mix", 0f, 1f));
        definition.Wires.Add(Wire(delay.Id, "outL", reverb.Id, "inL"));
        definition.Wires.Add(Wire(delay.Id, "outR", reverb.Id, "inR"));
        definition.Wires.Add(Wire(reverbSize.Id, "out", reverb.Id, "size", 0f, 1f));
        definition.Wires.Add(Wire(reverbMix.Id, "out", reverb.Id, "mix", 0f, 1f));

        // The Output Level dial (default 0.3) is the b input of both final multipliers, which then
        // drive the definition's outL/outR.
        definition.Wires.Add(Wire(reverb.Id, "outL", outputGainL.Id, "a"));
        definition.Wires.Add(Wire(outputLevel.Id, "out", outputGainL.Id, "b", 0f, 1f));
        definition.Wires.Add(Wire(reverb.Id, "outR", outputGainR.Id, "a"));
        definition.Wires.Add(Wire(outputLevel.Id, "out", outputGainR.Id, "b", 0f, 1f));
        definition.Wires.Add(Wire(outputGainL.Id, "out", null, "outL"));
        definition.Wires.Add(Wire(outputGainR.Id, "out", null, "outR"));

        // Shared voice stages: glide and velocity.
        SynthVoiceParts.AppendGlideStage(definition, 420f, 860f, 2300f, 20f);
        // These helpers add their own components and wires to the definition. The numeric
        // arguments after the definition are those helpers' layout and setting values.
        SynthVoiceParts.AppendVelocityStage(definition, 0.6f, 420f, 900f, 2300f, 120f);

        // LFO into the filter cutoff, scaled by the Filter LFO dial.
        var lfo = new ModuleInstance { ModuleTypeId = "mod.lfo", Name = "LFO", EditorX = 2300f, EditorY = 320f };
        // The LFO is created and added before AppendLfoShapeControls receives it, so its controls
        // can wire to an existing component.
        lfo.Params["rate"] = 2f;
        definition.Components.Add(lfo);
        SynthVoiceParts.AppendLfoShapeControls(definition, lfo, 420f, 940f, 40f);

        // LFO output times the Filter LFO dial, sent to cutoff over ±6000. The dial's default of 0
        // leaves this product zero.
        var filterLfoDepth = Mul("Filter LFO Depth", 2460f, 320f);
        definition.Components.Add(filterLfoDepth);
        definition.Wires.Add(Wire(lfo.Id, "out", filterLfoDepth.Id, "a"));
        definition.Wires.Add(Wire(filterLfo.Id, "out", filterLfoDepth.Id, "b", 0f, 1f));
        definition.Wires.Add(Wire(filterLfoDepth.Id, "out", filter.Id, "cutoff", -6000f, 6000f));

        // Called last, after every component and wire, including those the shared stages added, is
        // in the definition.
        StoreModuleFaces.Mark(definition);

        return definition;
    }

    /// <summary>
    /// Creates the twelve per-oscillator dials in one column at x, named with the "Osc A " or "Osc
    /// B " prefix. It adds them to the definition and returns them as an OscDials so WireOsc can
    /// reach each one.
    /// </summary>
    private static OscDials AddOscDials(ModuleDefinition definition, string which, float x, float level)
    {
        var prefix = $"Osc {which} ";
        var oscLevel = Dial(prefix + "Level", level, x, 20f);
        var pan = Dial(prefix + "Pan", 0.5f, x, 60f);
        var coarse = Dial(prefix + "Coarse", 0.5f, x, 100f);
        var fine = Dial(prefix + "Fine", 0.5f, x, 140f);
        // Norm converts physical defaults into dial positions that match the wire ranges in
        // WireOsc: (30 - 1) / (600 - 1) ≈ 0.048 for Bandwidth, (1.5 - 0.5) / (3 - 0.5) = 0.4 for
        // BW Scale, and (4 - 0.5) / (16 - 0.5) ≈ 0.226 for Formant Width.
        var bandwidth = Dial(prefix + "Bandwidth", Norm(30f, 1f, 600f), x, 180f);
        var bwScale = Dial(prefix + "BW Scale", Norm(1.5f, 0.5f, 3f), x, 220f);
        var tilt = Dial(prefix + "Tilt", 0.5f, x, 260f);
        var oddEven = Dial(prefix + "Odd Even", 0.5f, x, 300f);
        var formant = Dial(prefix + "Formant", 0f, x, 340f);
        var formantWidth = Dial(prefix + "Formant Width", Norm(4f, 0.5f, 16f), x, 380f);
        // Seed's wire range is 0..15, so the default dial value of 0 sits at the bottom of that
        // range.
        var seed = Dial(prefix + "Seed", 0f, x, 420f);
        var width = Dial(prefix + "Width", 1f, x, 460f);

        foreach (var module in new ModuleInstance[]
        {
            oscLevel, pan, coarse, fine, bandwidth, bwScale, tilt, oddEven, formant, formantWidth, seed, width,
        })
            definition.Components.Add(module);

        return new OscDials(oscLevel, pan, coarse, fine, bandwidth, bwScale, tilt, oddEven, formant, formantWidth, seed, width);
    }

    /// <summary>
    /// Wires one oscillator's dials, its pan blend and its four multipliers into a chain that ends
    /// at the shared filter's inputs. All components passed in must already be in the definition.
    /// </summary>
    private static void WireOsc(
        ModuleDefinition definition,
        OscDials dials,
        ModuleInstance osc,
        ModuleInstance panBlend,
        ModuleInstance levelL,
        ModuleInstance levelR,
        ModuleInstance panL,
        ModuleInstance panR,
        ModuleInstance filter)
    {
        // Three wires land on the pitch port: the note pitch unscaled, Coarse over ±24 and Fine
        // over ±0.5.
        definition.Wires.Add(Wire(null, "pitch", osc.Id, "pitch"));
        definition.Wires.Add(Wire(dials.Coarse.Id, "out", osc.Id, "pitch", CoarseMin, CoarseMax));
        definition.Wires.Add(Wire(dials.Fine.Id, "out", osc.Id, "pitch", -0.5f, 0.5f));
        // Each of these ranges must match the Norm bounds used for the same dial in AddOscDials,
        // or the default dial positions land on different values.
        definition.Wires.Add(Wire(dials.Bandwidth.Id, "out", osc.Id, "bandwidth", 1f, 600f));
        definition.Wires.Add(Wire(dials.BwScale.Id, "out", osc.Id, "bwScale", 0.5f, 3f));
        definition.Wires.Add(Wire(dials.Tilt.Id, "out", osc.Id, "tilt", 0f, 1f));
        definition.Wires.Add(Wire(dials.OddEven.Id, "out", osc.Id, "oddEven", 0f, 1f));
        definition.Wires.Add(Wire(dials.Formant.Id, "out", osc.Id, "formant", 0f, 32f));
        definition.Wires.Add(Wire(dials.FormantWidth.Id, "out", osc.Id, "formantWidth", 0.5f, 16f));
        definition.Wires.Add(Wire(dials.Seed.Id, "out", osc.Id, "seed", 0f, 15f));
        definition.Wires.Add(Wire(dials.Width.Id, "out", osc.Id, "width", 0f, 1f));

        // Scale each of the oscillator's channels by its Level dial.
        definition.Wires.Add(Wire(osc.Id, "outL", levelL.Id, "a"));
        definition.Wires.Add(Wire(dials.Level.Id, "out", levelL.Id, "b", 0f, 1f));
        definition.Wires.Add(Wire(osc.Id, "outR", levelR.Id, "a"));
        definition.Wires.Add(Wire(dials.Level.Id, "out", levelR.Id, "b", 0f, 1f));

        // The Pan dial drives an equal-power crossfade whose outputs gain the left and right channels.
        definition.Wires.Add(Wire(dials.Pan.Id, "out", panBlend.Id, "in", 0f, 1f));

        // Level L feeds Pan L, gated by the blend's outA. Level R feeds Pan R, gated by outB.
        // Level is applied before pan on each channel.
        definition.Wires.Add(Wire(levelL.Id, "out", panL.Id, "a"));
        definition.Wires.Add(Wire(panBlend.Id, "outA", panL.Id, "b"));
        definition.Wires.Add(Wire(levelR.Id, "out", panR.Id, "a"));
        definition.Wires.Add(Wire(panBlend.Id, "outB", panR.Id, "b"));

        // The panned channels of both oscillators go to the same filter inL/inR ports.
        definition.Wires.Add(Wire(panL.Id, "out", filter.Id, "inL"));
        definition.Wires.Add(Wire(panR.Id, "out", filter.Id, "inR"));
    }

    /// <summary>Maps a raw value's position inside its authored range onto the 0..1 dial range.</summary>
    private static float Norm(float value, float min, float max) => System.Math.Clamp((value - min) / (max - min), 0f, 1f);

    private static ModuleInstance PadOsc(string name, float x, float y)
        => new() { ModuleTypeId = "gen.pad", Name = name, EditorX = x, EditorY = y };

    private static ModuleInstance EqualPower(string name, float x, float y)
        => new() { ModuleTypeId = "math.equalpower", Name = name, EditorX = x, EditorY = y };

    /// <summary>
    /// Stores the starting position under the "value" parameter. The callers pass 0..1 positions,
    /// some computed by Norm.
    /// </summary>
    private static ModuleInstance Dial(string name, float value, float x, float y)
    {
        var module = new ModuleInstance { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y };
        module.Params["value"] = value;
        return module;
    }

    /// <summary>
    /// A multi-step selector, optionally showing a display name for each step.
    /// </summary>
    private static ModuleInstance Selector(string name, float value, int steps, float x, float y, params string[] names)
    {
        // Stores the step count as a float parameter alongside the starting value.
        var module = new ModuleInstance { ModuleTypeId = "ctl.selector", Name = name, EditorX = x, EditorY = y };
        module.Params["value"] = value;
        module.Params["count"] = steps;

        // Only a non-empty names array replaces the display choices. With no names, DisplayChoices
        // is left as the new instance has it.
        if (names is { Length: > 0 })
        {
            module.DisplayChoices.Clear();
            module.DisplayChoices.AddRange(names);
        }

        return module;
    }

    private static ModuleInstance Mul(string name, float x, float y)
        => new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    /// <summary>
    /// Seeds the envelope's own attack, decay, sustain and release parameters. Build also wires
    /// dials to the same ports.
    /// </summary>
    private static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release)
    {
        var module = new ModuleInstance { ModuleTypeId = "env.adsr", Name = name, EditorX = x, EditorY = y };
        module.Params["attack"] = attack;
        module.Params["decay"] = decay;
        module.Params["sustain"] = sustain;
        module.Params["release"] = release;
        return module;
    }

    /// <summary>
    /// Leaving scaleMin and scaleMax null creates an unscaled connection. Build uses this for audio
    /// paths, gate/trigger inputs and multiplier a inputs.
    /// </summary>
    private static Wire Wire(System.Guid? from, string fromPort, System.Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null)
        => new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = scaleMin, ScaleMax = scaleMax };

    /// <summary>
    /// Holds one oscillator's twelve dial instances so AddOscDials can hand them to WireOsc by name
    /// instead of by position.
    /// </summary>
    private sealed record OscDials(
        ModuleInstance Level,
        ModuleInstance Pan,
        ModuleInstance Coarse,
        ModuleInstance Fine,
        ModuleInstance Bandwidth,
        ModuleInstance BwScale,
        ModuleInstance Tilt,
        ModuleInstance OddEven,
        ModuleInstance Formant,
        ModuleInstance FormantWidth,
        ModuleInstance Seed,
        ModuleInstance Width);
}
