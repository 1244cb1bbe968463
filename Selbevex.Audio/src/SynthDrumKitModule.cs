/*
 * Builds a note-driven drum kit as a ModuleDefinition graph. Each of eight private builders adds
 * its own dials, envelopes, sources, filters and effects to the shared definition, wires them, and
 * returns the (Id, Port) of a left and a right output gain stage. Build collects those sixteen
 * outputs into two slot arrays in Drums order and routes each array through a DrumSelect9 node. It
 * then wires the two selectors to the outL and outR ports and lays out the graph last. BuildDevice
 * and BuildUi each call Build again, so every call yields new component instances under the same
 * fixed DefinitionId.
 */
namespace Selbevex.Audio;

using Selbevex.Core;

/// <summary>
/// An eight-voice synth drum kit: one synthesis sub-graph per drum type, each ending in a
/// left/right output pair, chained through <see cref="DrumSelect9"/> nodes that pick the
/// drum by note.
/// </summary>
public static class SynthDrumKitModule
{
    /// <summary>
    /// Serves as the definition's Name in Build and as the title passed to the UI builder in
    /// BuildUi.
    /// </summary>
    public const string Name = "Synth kit";

    /// <summary>
    /// Fixed, so every definition Build produces carries the same Id, which BuildDevice also copies
    /// into SourceDefinitionId.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("5d54b000-4000-4000-8000-000000000001");
    /// <summary>
    /// Used only as the layout id handed to SynthDrumKitUi.Build.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("5d54b000-4000-4000-8000-000000000002");

    /// <summary>The eight drum hits and their notes.</summary>
    public static readonly (string Name, int Note)[] Drums =
    {
        ("Kick", 36), ("Snare", 37), ("Closed Hat", 38), ("Open Hat", 39),
        ("Clap", 40), ("Rim", 41), ("Tom", 42), ("Crash", 43)
    };

    /// <summary>The note of select slot zero.</summary>
    public const float BaseNote = 36f;

    /// <summary>The device built from the kit's definition.</summary>
    public static ChainDevice BuildDevice()
    {
        // A new definition is built on every call; nothing is cached between calls.
        var definition = SynthDrumKitModule.Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        // Records the definition the device came from, which is always the fixed DefinitionId.
        device.SourceDefinitionId = definition.Id;
        // Set after DeviceFromDefinition returns, so it overrides any voice count that call
        // assigned; it matches the eight voices set on the definition itself.
        device.MaxVoices = 8;
        return device;
    }

    public static ModuleDefinition Build()
    {
        // The Notes pattern editor pairs with the note-keyed selectors built below, and MaxVoices
        // is eight, the same value BuildDevice sets on the device.
        var definition = new ModuleDefinition { Id = DefinitionId, Name = Name, PatternEditor = PatternEditorKind.Notes, MaxVoices = 8 };

        // Each builder appends its components and wires to definition and returns its left and
        // right output gain stages; the call order sets the order of appended components, not
        // which note plays which drum.
        var (kickL, kickR) = BuildKick(definition);
        var (snareL, snareR) = BuildSnare(definition);
        // One builder serves both hats: the open flag changes only the level and decay defaults,
        // the envelope decay and the decay range, and the name prefixes every component so the two
        // hat graphs stay apart by name.
        var (closedHatL, closedHatR) = BuildHat(definition, "Closed Hat", open: false);
        var (openHatL, openHatR) = BuildHat(definition, "Open Hat", open: true);
        var (clapL, clapR) = BuildClap(definition);
        var (rimL, rimR) = BuildRim(definition);
        var (tomL, tomR) = BuildTom(definition);
        var (crashL, crashR) = BuildCrash(definition);

        // Slot index i must match Drums[i]. Index 0 is Kick at note 36, equal to BaseNote, and
        // index 7 is Crash at 43, or 36 + 7. The ninth entry is null, so no drum is given for that
        // slot.
        var slotsL = new DrumSelect9.Slot?[]
        {
            new(kickL.Id, kickL.Port), new(snareL.Id, snareL.Port), new(closedHatL.Id, closedHatL.Port),
            new(openHatL.Id, openHatL.Port), new(clapL.Id, clapL.Port), new(rimL.Id, rimL.Port),
            new(tomL.Id, tomL.Port), new(crashL.Id, crashL.Port), null
        };
        // Must list the right-hand outputs in exactly the same order as slotsL, or one note would
        // pick different drums on the left and right channels.
        var slotsR = new DrumSelect9.Slot?[]
        {
            new(kickR.Id, kickR.Port), new(snareR.Id, snareR.Port), new(closedHatR.Id, closedHatR.Port),
            new(openHatR.Id, openHatR.Port), new(clapR.Id, clapR.Port), new(rimR.Id, rimR.Port),
            new(tomR.Id, tomR.Port), new(crashR.Id, crashR.Port), null
        };

        // Both selectors share BaseNote, so a note maps to the same slot index in each; they
        // differ only in their slot ports, label and vertical editor position.
        var selectL = DrumSelect9.Build(definition, slotsL, BaseNote, "Out L", x: 1400f, y: 20f);
        var selectR = DrumSelect9.Build(definition, slotsR, BaseNote, "Out R", x: 1400f, y: 320f);
        // These are the only wires in the kit with a null target module, and they land on the
        // ports named outL and outR.
        definition.Wires.Add(Wire(selectL.Id, selectL.Port, null, "outL"));
        definition.Wires.Add(Wire(selectR.Id, selectR.Port, null, "outR"));

        // Runs last, once every drum's components and both selectors exist. The editor coordinates
        // given to the factories restart near (20, 20) in each builder, so positions from
        // different drums overlap.
        ModuleFootprint.LayOut(definition);
        return definition;
    }

    /// <summary>Kick: pitch-swept sine with an attack click layer.</summary>
    static ((Guid Id, string Port) L, (Guid Id, string Port) R) BuildKick(ModuleDefinition definition)
    {
        // Every drum gets the same three dials at the same editor positions. Level feeds both
        // output gains, Decay feeds an envelope's decay input and Tune feeds a pitch or cutoff
        // input.
        var level = Dial("Kick Level", 0.85f, 20f, 20f);
        var decay = Dial("Kick Decay", 0.45f, 20f, 90f);
        var tune = Dial("Kick Tune", 0.5f, 20f, 160f);
        definition.Components.Add(level);
        definition.Components.Add(decay);
        definition.Components.Add(tune);

        // Sustain is zero here, as in every envelope of this kit, so each hit decays away under a
        // standard ADSR rather than holding a level.
        var toneEnv = Adsr("Kick Tone Env", 220f, 20f, 0.001f, 0.18f, 0f, 0.05f);
        // Wave 0, the same value the snare shell and tom oscillators use; only the rim oscillator
        // uses another value.
        var osc = Osc("Kick Osc", 0f, 220f, 100f);
        var toneGain = Mul("Kick Tone Gain", 380f, 20f);
        definition.Components.Add(toneEnv);
        definition.Components.Add(osc);
        definition.Components.Add(toneGain);

        // A second, much shorter envelope (decay 0.02 against the tone's 0.18) shapes only the
        // click layer, and no dial reaches it.
        var clickEnv = Adsr("Kick Click Env", 220f, 180f, 0.0005f, 0.02f, 0f, 0.01f);
        var clickNoise = Noise("Kick Click Noise", 220f, 260f);
        // Kind 1 at 4200 with resonance 1.4; the mono noise is fed to both filter inputs so the
        // click has its own left and right paths.
        var clickFilter = Filter("Kick Click Filter", kind: 1, 4200f, 1.4f, 380f, 180f);
        var clickGainL = Mul("Kick Click Gain L", 540f, 160f);
        var clickGainR = Mul("Kick Click Gain R", 540f, 220f);
        definition.Components.Add(clickEnv);
        definition.Components.Add(clickNoise);
        definition.Components.Add(clickFilter);
        definition.Components.Add(clickGainL);
        definition.Components.Add(clickGainR);

        // Drive 0.3 with character 1, the same character the tom saturator uses; mix is 1 on every
        // saturator in the kit.
        var saturator = Saturator("Kick Saturator", drive: 0.3f, character: 1f, mix: 1f, x: 700f, y: 20f);
        var outGainL = Mul("Kick Out Gain L", 860f, 20f);
        var outGainR = Mul("Kick Out Gain R", 860f, 90f);
        definition.Components.Add(saturator);
        definition.Components.Add(outGainL);
        definition.Components.Add(outGainR);

        // Wires from a null module take the ports named gate and trigger; both kick envelopes
        // receive them, so the tone and the click start together.
        definition.Wires.Add(Wire(null, "gate", toneEnv.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", toneEnv.Id, "trigger"));
        // The Decay dial reaches only the tone envelope, over a 0.05 to 0.6 range.
        definition.Wires.Add(Wire(decay.Id, "out", toneEnv.Id, "decay", 0.05f, 0.6f));
        // The tone envelope drives pitch here and loudness through toneGain below, so the pitch
        // sweep and the fade share one decay time, which the Decay dial sets.
        definition.Wires.Add(Wire(toneEnv.Id, "out", osc.Id, "pitch", 31.3f, 49.2f));
        // A second wire into the same pitch port; Tune's default of 0.5 sits midway through its
        // -12 to 12 range.
        definition.Wires.Add(Wire(tune.Id, "out", osc.Id, "pitch", -12f, 12f));
        definition.Wires.Add(Wire(osc.Id, "out", toneGain.Id, "a"));
        definition.Wires.Add(Wire(toneEnv.Id, "out", toneGain.Id, "b"));

        definition.Wires.Add(Wire(null, "gate", clickEnv.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", clickEnv.Id, "trigger"));
        definition.Wires.Add(Wire(clickNoise.Id, "out", clickFilter.Id, "inL"));
        definition.Wires.Add(Wire(clickNoise.Id, "out", clickFilter.Id, "inR"));
        definition.Wires.Add(Wire(clickFilter.Id, "outL", clickGainL.Id, "a"));
        definition.Wires.Add(Wire(clickEnv.Id, "out", clickGainL.Id, "b"));
        definition.Wires.Add(Wire(clickFilter.Id, "outR", clickGainR.Id, "a"));
        definition.Wires.Add(Wire(clickEnv.Id, "out", clickGainR.Id, "b"));

        // The mono tone feeds both saturator inputs while each click path feeds only its own side,
        // so the click is the only part that can differ between channels.
        definition.Wires.Add(Wire(toneGain.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(toneGain.Id, "out", saturator.Id, "inR"));
        definition.Wires.Add(Wire(clickGainL.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(clickGainR.Id, "out", saturator.Id, "inR"));
        definition.Wires.Add(Wire(saturator.Id, "outL", outGainL.Id, "a"));
        // Level is scaled to 0 to 0.85 on both channels, the same range every drum in the kit
        // uses.
        definition.Wires.Add(Wire(level.Id, "out", outGainL.Id, "b", 0f, 0.85f));
        definition.Wires.Add(Wire(saturator.Id, "outR", outGainR.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainR.Id, "b", 0f, 0.85f));

        // Returns the output gain stages, the last stage of the chain; Build places them into the
        // select slots.
        return ((outGainL.Id, "out"), (outGainR.Id, "out"));
    }

    /// <summary>Snare: bandpass-shaped noise body with a pitched tone layer, through a comb and saturator.</summary>
    static ((Guid Id, string Port) L, (Guid Id, string Port) R) BuildSnare(ModuleDefinition definition)
    {
        var level = Dial("Snare Level", 0.8f, 20f, 20f);
        var decay = Dial("Snare Decay", 0.45f, 20f, 90f);
        var tune = Dial("Snare Tune", 0.5f, 20f, 160f);
        definition.Components.Add(level);
        definition.Components.Add(decay);
        definition.Components.Add(tune);

        // One envelope shapes both the noise and the shell layers, and the Decay dial drives it
        // over 0.05 to 0.4.
        var env = Adsr("Snare Env", 220f, 20f, 0.001f, 0.14f, 0f, 0.05f);
        definition.Components.Add(env);

        var noise = Noise("Snare Noise", 220f, 100f);
        // Kind 2, the kind the clap filter also uses, at 1800 with resonance 2.2.
        var bandpass = Filter("Snare Filter", kind: 2, 1800f, 2.2f, 380f, 60f);
        var noiseGainL = Mul("Snare Noise Gain L", 540f, 20f);
        var noiseGainR = Mul("Snare Noise Gain R", 540f, 90f);
        definition.Components.Add(noise);
        definition.Components.Add(bandpass);
        definition.Components.Add(noiseGainL);
        definition.Components.Add(noiseGainR);

        // The shell pitch comes only from Tune, over 42 to 66; unlike the kick, no envelope is
        // wired to pitch, so there is no sweep.
        var shellOsc = Osc("Snare Shell Osc", 0f, 220f, 220f);
        var shellGain = Mul("Snare Shell Gain", 380f, 220f);
        definition.Components.Add(shellOsc);
        definition.Components.Add(shellGain);

        // Comb at 3 ms with feedback 0.4 and mix 0.3; it sits before the saturator, so the
        // saturator drives the combed signal.
        var comb = Comb("Snare Comb", delayMs: 3.0f, feedback: 0.4f, feedforward: 0.2f, mix: 0.3f, x: 700f, y: 20f);
        var saturator = Saturator("Snare Saturator", drive: 0.2f, character: 1f, mix: 1f, x: 860f, y: 20f);
        definition.Components.Add(comb);
        definition.Components.Add(saturator);

        var outGainL = Mul("Snare Out Gain L", 1020f, 20f);
        var outGainR = Mul("Snare Out Gain R", 1020f, 90f);
        definition.Components.Add(outGainL);
        definition.Components.Add(outGainR);

        definition.Wires.Add(Wire(null, "gate", env.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", env.Id, "trigger"));
        definition.Wires.Add(Wire(decay.Id, "out", env.Id, "decay", 0.05f, 0.4f));
        definition.Wires.Add(Wire(noise.Id, "out", bandpass.Id, "inL"));
        definition.Wires.Add(Wire(noise.Id, "out", bandpass.Id, "inR"));
        definition.Wires.Add(Wire(bandpass.Id, "outL", noiseGainL.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", noiseGainL.Id, "b"));
        definition.Wires.Add(Wire(bandpass.Id, "outR", noiseGainR.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", noiseGainR.Id, "b"));

        definition.Wires.Add(Wire(tune.Id, "out", shellOsc.Id, "pitch", 42f, 66f));
        definition.Wires.Add(Wire(shellOsc.Id, "out", shellGain.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", shellGain.Id, "b"));

        // Each comb input gets two wires: its own noise channel and the mono shell tone.
        definition.Wires.Add(Wire(noiseGainL.Id, "out", comb.Id, "inL"));
        definition.Wires.Add(Wire(shellGain.Id, "out", comb.Id, "inL"));
        definition.Wires.Add(Wire(noiseGainR.Id, "out", comb.Id, "inR"));
        definition.Wires.Add(Wire(shellGain.Id, "out", comb.Id, "inR"));
        definition.Wires.Add(Wire(comb.Id, "outL", saturator.Id, "inL"));
        definition.Wires.Add(Wire(comb.Id, "outR", saturator.Id, "inR"));

        definition.Wires.Add(Wire(saturator.Id, "outL", outGainL.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainL.Id, "b", 0f, 0.85f));
        definition.Wires.Add(Wire(saturator.Id, "outR", outGainR.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainR.Id, "b", 0f, 0.85f));

        return ((outGainL.Id, "out"), (outGainR.Id, "out"));
    }

    /// <summary>Hi-hat: highpassed noise, closed (short decay) or open (long decay).</summary>
    static ((Guid Id, string Port) L, (Guid Id, string Port) R) BuildHat(ModuleDefinition definition, string name, bool open)
    {
        // The open hat starts slightly quieter (0.65 against 0.7) and with a lower decay dial (0.3
        // against 0.4), but its decay range is far longer.
        var level = Dial($"{name} Level", open ? 0.65f : 0.7f, 20f, 20f);
        var decay = Dial($"{name} Decay", open ? 0.3f : 0.4f, 20f, 90f);
        var tune = Dial($"{name} Tune", 0.5f, 20f, 160f);
        definition.Components.Add(level);
        definition.Components.Add(decay);
        definition.Components.Add(tune);

        // Envelope decay is 0.4 for the open hat and 0.08 for the closed one.
        var env = Adsr($"{name} Env", 220f, 20f, 0.0005f, open ? 0.4f : 0.08f, 0f, 0.03f);
        definition.Components.Add(env);

        var noise = Noise($"{name} Noise", 220f, 100f);
        // 8000 is the cutoff parameter value; Tune also wires into the cutoff input over 3000 to
        // 13000.
        var highpass = Filter($"{name} Filter", kind: 1, 8000f, 1f, 380f, 60f);
        var gainL = Mul($"{name} Gain L", 540f, 20f);
        var gainR = Mul($"{name} Gain R", 540f, 90f);
        definition.Components.Add(noise);
        definition.Components.Add(highpass);
        definition.Components.Add(gainL);
        definition.Components.Add(gainR);

        // Drive 0.1, the lightest in the kit, with character 0; like the kick, clap, rim and tom,
        // the hat has no comb stage.
        var saturator = Saturator($"{name} Saturator", drive: 0.1f, character: 0f, mix: 1f, x: 620f, y: 60f);
        definition.Components.Add(saturator);

        var outGainL = Mul($"{name} Out Gain L", 700f, 20f);
        var outGainR = Mul($"{name} Out Gain R", 700f, 90f);
        definition.Components.Add(outGainL);
        definition.Components.Add(outGainR);

        definition.Wires.Add(Wire(null, "gate", env.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", env.Id, "trigger"));
        // The Decay dial spans 0.015 to 1.8 for the open hat but only 0.015 to 0.15 for the closed
        // one.
        definition.Wires.Add(Wire(decay.Id, "out", env.Id, "decay", 0.015f, open ? 1.8f : 0.15f));
        definition.Wires.Add(Wire(tune.Id, "out", highpass.Id, "cutoff", 3000f, 13000f));
        definition.Wires.Add(Wire(noise.Id, "out", highpass.Id, "inL"));
        definition.Wires.Add(Wire(noise.Id, "out", highpass.Id, "inR"));
        definition.Wires.Add(Wire(highpass.Id, "outL", gainL.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", gainL.Id, "b"));
        definition.Wires.Add(Wire(highpass.Id, "outR", gainR.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", gainR.Id, "b"));

        definition.Wires.Add(Wire(gainL.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(gainR.Id, "out", saturator.Id, "inR"));
        definition.Wires.Add(Wire(saturator.Id, "outL", outGainL.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainL.Id, "b", 0f, 0.85f));
        definition.Wires.Add(Wire(saturator.Id, "outR", outGainR.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainR.Id, "b", 0f, 0.85f));

        return ((outGainL.Id, "out"), (outGainR.Id, "out"));
    }

    /// <summary>Clap: noise burst with two short buffered re-reads summed in.</summary>
    static ((Guid Id, string Port) L, (Guid Id, string Port) R) BuildClap(ModuleDefinition definition)
    {
        var level = Dial("Clap Level", 0.75f, 20f, 20f);
        var decay = Dial("Clap Decay", 0.4f, 20f, 90f);
        var tune = Dial("Clap Tune", 0.5f, 20f, 160f);
        definition.Components.Add(level);
        definition.Components.Add(decay);
        definition.Components.Add(tune);

        // Attack 0.008 is the slowest attack of any envelope in the kit.
        var env = Adsr("Clap Env", 220f, 20f, 0.008f, 0.09f, 0f, 0.05f);
        definition.Components.Add(env);

        var noise = Noise("Clap Noise", 220f, 100f);
        var bandpass = Filter("Clap Filter", kind: 2, 1500f, 3f, 380f, 60f);
        var gainL = Mul("Clap Gain L", 540f, 20f);
        var gainR = Mul("Clap Gain R", 540f, 90f);
        definition.Components.Add(noise);
        definition.Components.Add(bandpass);
        definition.Components.Add(gainL);
        definition.Components.Add(gainR);

        // Taps at 0.012 and 0.024 seconds, or 12 and 24 ms, each with feedback fixed at 0 by the
        // Buffer factory.
        var tap1L = Buffer("Clap Tap1 L", 0.012f, 700f, 20f);
        var tap1R = Buffer("Clap Tap1 R", 0.012f, 700f, 90f);
        var tap2L = Buffer("Clap Tap2 L", 0.024f, 700f, 160f);
        var tap2R = Buffer("Clap Tap2 R", 0.024f, 700f, 230f);
        definition.Components.Add(tap1L);
        definition.Components.Add(tap1R);
        definition.Components.Add(tap2L);
        definition.Components.Add(tap2R);

        var saturator = Saturator("Clap Saturator", drive: 0.2f, character: 0f, mix: 1f, x: 860f, y: 20f);
        var outGainL = Mul("Clap Out Gain L", 1020f, 20f);
        var outGainR = Mul("Clap Out Gain R", 1020f, 90f);
        definition.Components.Add(saturator);
        definition.Components.Add(outGainL);
        definition.Components.Add(outGainR);

        definition.Wires.Add(Wire(null, "gate", env.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", env.Id, "trigger"));
        definition.Wires.Add(Wire(decay.Id, "out", env.Id, "decay", 0.05f, 0.3f));
        // Tune moves the bandpass cutoff over 500 to 2500, a range that contains the 1500
        // parameter value.
        definition.Wires.Add(Wire(tune.Id, "out", bandpass.Id, "cutoff", 500f, 2500f));
        definition.Wires.Add(Wire(noise.Id, "out", bandpass.Id, "inL"));
        definition.Wires.Add(Wire(noise.Id, "out", bandpass.Id, "inR"));
        definition.Wires.Add(Wire(bandpass.Id, "outL", gainL.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", gainL.Id, "b"));
        definition.Wires.Add(Wire(bandpass.Id, "outR", gainR.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", gainR.Id, "b"));

        // Both taps read the enveloped gain output, not each other, so they run in parallel with
        // delays of 12 and 24 ms from the same burst.
        definition.Wires.Add(Wire(gainL.Id, "out", tap1L.Id, "in"));
        definition.Wires.Add(Wire(gainR.Id, "out", tap1R.Id, "in"));
        definition.Wires.Add(Wire(gainL.Id, "out", tap2L.Id, "in"));
        definition.Wires.Add(Wire(gainR.Id, "out", tap2R.Id, "in"));

        // Each saturator input gets three wires: the dry burst and the two taps. This gives copies
        // of the burst at 0, 12 and 24 ms on each side.
        definition.Wires.Add(Wire(gainL.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(tap1L.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(tap2L.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(gainR.Id, "out", saturator.Id, "inR"));
        definition.Wires.Add(Wire(tap1R.Id, "out", saturator.Id, "inR"));
        definition.Wires.Add(Wire(tap2R.Id, "out", saturator.Id, "inR"));

        definition.Wires.Add(Wire(saturator.Id, "outL", outGainL.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainL.Id, "b", 0f, 0.85f));
        definition.Wires.Add(Wire(saturator.Id, "outR", outGainR.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainR.Id, "b", 0f, 0.85f));

        return ((outGainL.Id, "out"), (outGainR.Id, "out"));
    }

    /// <summary>Rim: a short pitched tap with a filtered-noise click.</summary>
    static ((Guid Id, string Port) L, (Guid Id, string Port) R) BuildRim(ModuleDefinition definition)
    {
        var level = Dial("Rim Level", 0.7f, 20f, 20f);
        var decay = Dial("Rim Decay", 0.4f, 20f, 90f);
        var tune = Dial("Rim Tune", 0.5f, 20f, 160f);
        definition.Components.Add(level);
        definition.Components.Add(decay);
        definition.Components.Add(tune);

        // The shortest main envelope in the kit, decay 0.015, with a Decay range of only 0.005 to
        // 0.05.
        var env = Adsr("Rim Env", 220f, 20f, 0.0003f, 0.015f, 0f, 0.01f);
        definition.Components.Add(env);

        // Wave 2, the only oscillator in the kit not on wave 0; Tune sets its pitch over 67 to 91,
        // the highest pitch range here.
        var tone = Osc("Rim Tone Osc", 2f, 220f, 100f);
        var toneGain = Mul("Rim Tone Gain", 380f, 100f);
        definition.Components.Add(tone);
        definition.Components.Add(toneGain);

        var noise = Noise("Rim Noise", 220f, 180f);
        // Kind 1 at 6000 with resonance 1.5, the same filter kind the hat and crash filters use.
        var bandpass = Filter("Rim Filter", kind: 1, 6000f, 1.5f, 380f, 220f);
        var noiseGainL = Mul("Rim Noise Gain L", 540f, 180f);
        var noiseGainR = Mul("Rim Noise Gain R", 540f, 240f);
        definition.Components.Add(noise);
        definition.Components.Add(bandpass);
        definition.Components.Add(noiseGainL);
        definition.Components.Add(noiseGainR);

        // Drive 0.4, the hardest in the kit, and the only saturator with character 2.
        var saturator = Saturator("Rim Saturator", drive: 0.4f, character: 2f, mix: 1f, x: 700f, y: 20f);
        var outGainL = Mul("Rim Out Gain L", 860f, 20f);
        var outGainR = Mul("Rim Out Gain R", 860f, 90f);
        definition.Components.Add(saturator);
        definition.Components.Add(outGainL);
        definition.Components.Add(outGainR);

        // One envelope serves both the tone layer and the noise layer, so they start and end
        // together.
        definition.Wires.Add(Wire(null, "gate", env.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", env.Id, "trigger"));
        definition.Wires.Add(Wire(decay.Id, "out", env.Id, "decay", 0.005f, 0.05f));
        definition.Wires.Add(Wire(tune.Id, "out", tone.Id, "pitch", 67f, 91f));
        definition.Wires.Add(Wire(tone.Id, "out", toneGain.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", toneGain.Id, "b"));

        definition.Wires.Add(Wire(noise.Id, "out", bandpass.Id, "inL"));
        definition.Wires.Add(Wire(noise.Id, "out", bandpass.Id, "inR"));
        definition.Wires.Add(Wire(bandpass.Id, "outL", noiseGainL.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", noiseGainL.Id, "b"));
        definition.Wires.Add(Wire(bandpass.Id, "outR", noiseGainR.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", noiseGainR.Id, "b"));

        // As in the kick, the mono tone reaches both sides and each noise path only its own.
        definition.Wires.Add(Wire(toneGain.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(toneGain.Id, "out", saturator.Id, "inR"));
        definition.Wires.Add(Wire(noiseGainL.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(noiseGainR.Id, "out", saturator.Id, "inR"));
        definition.Wires.Add(Wire(saturator.Id, "outL", outGainL.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainL.Id, "b", 0f, 0.85f));
        definition.Wires.Add(Wire(saturator.Id, "outR", outGainR.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainR.Id, "b", 0f, 0.85f));

        return ((outGainL.Id, "out"), (outGainR.Id, "out"));
    }

    /// <summary>Tom: kick-style pitch sweep at a higher base with a smaller click layer.</summary>
    static ((Guid Id, string Port) L, (Guid Id, string Port) R) BuildTom(ModuleDefinition definition)
    {
        var level = Dial("Tom Level", 0.8f, 20f, 20f);
        var decay = Dial("Tom Decay", 0.5f, 20f, 90f);
        var tune = Dial("Tom Tune", 0.5f, 20f, 160f);
        definition.Components.Add(level);
        definition.Components.Add(decay);
        definition.Components.Add(tune);

        // Same layout as the kick, with a longer tone envelope (decay 0.32 against 0.18) and
        // release 0.1.
        var toneEnv = Adsr("Tom Pitch Env", 220f, 20f, 0.001f, 0.32f, 0f, 0.1f);
        var osc = Osc("Tom Osc", 0f, 220f, 100f);
        var toneGain = Mul("Tom Tone Gain", 380f, 20f);
        definition.Components.Add(toneEnv);
        definition.Components.Add(osc);
        definition.Components.Add(toneGain);

        // The click envelope decays over 0.03, and its filter sits at 2500, lower than the kick's
        // 4200.
        var clickEnv = Adsr("Tom Click Env", 220f, 180f, 0.0005f, 0.03f, 0f, 0.02f);
        var clickNoise = Noise("Tom Click Noise", 220f, 260f);
        var clickFilter = Filter("Tom Click Filter", kind: 1, 2500f, 1.2f, 380f, 180f);
        var clickGainL = Mul("Tom Click Gain L", 540f, 160f);
        var clickGainR = Mul("Tom Click Gain R", 540f, 220f);
        definition.Components.Add(clickEnv);
        definition.Components.Add(clickNoise);
        definition.Components.Add(clickFilter);
        definition.Components.Add(clickGainL);
        definition.Components.Add(clickGainR);

        var saturator = Saturator("Tom Saturator", drive: 0.2f, character: 1f, mix: 1f, x: 700f, y: 20f);
        var outGainL = Mul("Tom Out Gain L", 860f, 20f);
        var outGainR = Mul("Tom Out Gain R", 860f, 90f);
        definition.Components.Add(saturator);
        definition.Components.Add(outGainL);
        definition.Components.Add(outGainR);

        definition.Wires.Add(Wire(null, "gate", toneEnv.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", toneEnv.Id, "trigger"));
        // The Decay range is 0.15 to 0.7, longer at both ends than the kick's 0.05 to 0.6.
        definition.Wires.Add(Wire(decay.Id, "out", toneEnv.Id, "decay", 0.15f, 0.7f));
        // The pitch range 41.5 to 57 lies above the kick's 31.3 to 49.2; Tune still adds its own
        // -12 to 12 on the same port.
        definition.Wires.Add(Wire(toneEnv.Id, "out", osc.Id, "pitch", 41.5f, 57f));
        definition.Wires.Add(Wire(tune.Id, "out", osc.Id, "pitch", -12f, 12f));
        definition.Wires.Add(Wire(osc.Id, "out", toneGain.Id, "a"));
        definition.Wires.Add(Wire(toneEnv.Id, "out", toneGain.Id, "b"));

        definition.Wires.Add(Wire(null, "gate", clickEnv.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", clickEnv.Id, "trigger"));
        definition.Wires.Add(Wire(clickNoise.Id, "out", clickFilter.Id, "inL"));
        definition.Wires.Add(Wire(clickNoise.Id, "out", clickFilter.Id, "inR"));
        definition.Wires.Add(Wire(clickFilter.Id, "outL", clickGainL.Id, "a"));
        definition.Wires.Add(Wire(clickEnv.Id, "out", clickGainL.Id, "b"));
        definition.Wires.Add(Wire(clickFilter.Id, "outR", clickGainR.Id, "a"));
        definition.Wires.Add(Wire(clickEnv.Id, "out", clickGainR.Id, "b"));

        definition.Wires.Add(Wire(toneGain.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(toneGain.Id, "out", saturator.Id, "inR"));
        definition.Wires.Add(Wire(clickGainL.Id, "out", saturator.Id, "inL"));
        definition.Wires.Add(Wire(clickGainR.Id, "out", saturator.Id, "inR"));
        definition.Wires.Add(Wire(saturator.Id, "outL", outGainL.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainL.Id, "b", 0f, 0.85f));
        definition.Wires.Add(Wire(saturator.Id, "outR", outGainR.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainR.Id, "b", 0f, 0.85f));

        return ((outGainL.Id, "out"), (outGainR.Id, "out"));
    }

    /// <summary>Crash: long bright noise tail through a comb.</summary>
    static ((Guid Id, string Port) L, (Guid Id, string Port) R) BuildCrash(ModuleDefinition definition)
    {
        var level = Dial("Crash Level", 0.6f, 20f, 20f);
        var decay = Dial("Crash Decay", 0.5f, 20f, 90f);
        var tune = Dial("Crash Tune", 0.5f, 20f, 160f);
        definition.Components.Add(level);
        definition.Components.Add(decay);
        definition.Components.Add(tune);

        // The longest envelope in the kit, decay 3.0 with release 0.1.
        var env = Adsr("Crash Env", 220f, 20f, 0.003f, 3.0f, 0f, 0.1f);
        definition.Components.Add(env);

        var noise = Noise("Crash Noise", 220f, 100f);
        var highpass = Filter("Crash Filter", kind: 1, 6500f, 0.9f, 380f, 60f);
        var gainL = Mul("Crash Gain L", 540f, 20f);
        var gainR = Mul("Crash Gain R", 540f, 90f);
        definition.Components.Add(noise);
        definition.Components.Add(highpass);
        definition.Components.Add(gainL);
        definition.Components.Add(gainR);

        // A shorter and lighter comb than the snare's: 2 ms, feedback 0.3, mix 0.25.
        var comb = Comb("Crash Comb", delayMs: 2.0f, feedback: 0.3f, feedforward: 0.15f, mix: 0.25f, x: 700f, y: 20f);
        var saturator = Saturator("Crash Saturator", drive: 0.15f, character: 0f, mix: 1f, x: 860f, y: 20f);
        definition.Components.Add(comb);
        definition.Components.Add(saturator);

        var outGainL = Mul("Crash Out Gain L", 1020f, 20f);
        var outGainR = Mul("Crash Out Gain R", 1020f, 90f);
        definition.Components.Add(outGainL);
        definition.Components.Add(outGainR);

        definition.Wires.Add(Wire(null, "gate", env.Id, "gate"));
        definition.Wires.Add(Wire(null, "trigger", env.Id, "trigger"));
        // Decay spans 1.5 to 6.0, far beyond any other drum's range.
        definition.Wires.Add(Wire(decay.Id, "out", env.Id, "decay", 1.5f, 6.0f));
        // Tune moves the highpass cutoff over 3500 to 9500, around the 6500 parameter value.
        definition.Wires.Add(Wire(tune.Id, "out", highpass.Id, "cutoff", 3500f, 9500f));
        definition.Wires.Add(Wire(noise.Id, "out", highpass.Id, "inL"));
        definition.Wires.Add(Wire(noise.Id, "out", highpass.Id, "inR"));
        definition.Wires.Add(Wire(highpass.Id, "outL", gainL.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", gainL.Id, "b"));
        definition.Wires.Add(Wire(highpass.Id, "outR", gainR.Id, "a"));
        definition.Wires.Add(Wire(env.Id, "out", gainR.Id, "b"));

        definition.Wires.Add(Wire(gainL.Id, "out", comb.Id, "inL"));
        definition.Wires.Add(Wire(gainR.Id, "out", comb.Id, "inR"));
        definition.Wires.Add(Wire(comb.Id, "outL", saturator.Id, "inL"));
        definition.Wires.Add(Wire(comb.Id, "outR", saturator.Id, "inR"));

        definition.Wires.Add(Wire(saturator.Id, "outL", outGainL.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainL.Id, "b", 0f, 0.85f));
        definition.Wires.Add(Wire(saturator.Id, "outR", outGainR.Id, "a"));
        definition.Wires.Add(Wire(level.Id, "out", outGainR.Id, "b", 0f, 0.85f));

        return ((outGainL.Id, "out"), (outGainR.Id, "out"));
    }

    /// <summary>
    /// A dial carries only a value parameter; every default passed in this kit lies between 0.3 and
    /// 0.85, and each wire out of a dial sets its own scale range.
    /// </summary>
    static ModuleInstance Dial(string name, float value, float x, float y) =>
        new() { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    /// <summary>
    /// Takes no parameters; every use puts the signal on a and an envelope or the level dial on b.
    /// </summary>
    static ModuleInstance Mul(string name, float x, float y) =>
        new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    /// <summary>
    /// After the editor position come attack, decay, sustain and release in that order, so
    /// Adsr(name, 220f, 20f, 0.001f, 0.18f, 0f, 0.05f) sets attack 0.001, decay 0.18, sustain 0 and
    /// release 0.05.
    /// </summary>
    static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release) =>
        new() { ModuleTypeId = "env.adsr", Name = name, EditorX = x, EditorY = y,
            Params = { ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain, ["release"] = release } };

    /// <summary>
    /// Wave is passed as a float, although every call in the kit gives a whole number.
    /// </summary>
    static ModuleInstance Osc(string name, float wave, float x, float y) =>
        new() { ModuleTypeId = "gen.wave", Name = name, EditorX = x, EditorY = y, Params = { ["wave"] = wave } };

    /// <summary>
    /// Noise type and level are fixed here, so every noise source in the kit has the same settings.
    /// </summary>
    static ModuleInstance Noise(string name, float x, float y) =>
        new() { ModuleTypeId = "gen.noise", Name = name, EditorX = x, EditorY = y,
            Params = { ["type"] = 0f, ["level"] = 1f } };

    /// <summary>
    /// Callers name kind but pass cutoff, resonance and the coordinates by position, so the
    /// parameter order after kind matters.
    /// </summary>
    static ModuleInstance Filter(string name, int kind, float cutoff, float resonance, float x, float y) =>
        new() { ModuleTypeId = "fx.multifilter", Name = name, EditorX = x, EditorY = y,
            Params = { ["kind"] = kind, ["cutoff"] = cutoff, ["resonance"] = resonance } };

    static ModuleInstance Saturator(string name, float drive, float character, float mix, float x, float y) =>
        new() { ModuleTypeId = "fx.saturator", Name = name, EditorX = x, EditorY = y,
            Params = { ["drive"] = drive, ["character"] = character, ["mix"] = mix } };

    /// <summary>
    /// Comb delay is in milliseconds, unlike the Buffer factory's time, which is in seconds.
    /// </summary>
    static ModuleInstance Comb(string name, float delayMs, float feedback, float feedforward, float mix, float x, float y) =>
        new() { ModuleTypeId = "fx.comb", Name = name, EditorX = x, EditorY = y,
            Params = { ["delayMs"] = delayMs, ["feedback"] = feedback, ["feedforward"] = feedforward, ["mix"] = mix } };

    /// <summary>
    /// Feedback is always 0 for buffers made here, and time is in seconds.
    /// </summary>
    static ModuleInstance Buffer(string name, float timeSeconds, float x, float y) =>
        new() { ModuleTypeId = "util.buffer", Name = name, EditorX = x, EditorY = y,
            Params = { ["time"] = timeSeconds, ["feedback"] = 0f } };

    /// <summary>
    /// A null from is used only with the gate and trigger ports, and a null to only with outL and
    /// outR; scaleMin and scaleMax stay null unless a range is given.
    /// </summary>
    static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null) =>
        new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = scaleMin, ScaleMax = scaleMax };

    /// <summary>
    /// Calls BuildDevice, and so Build, on every call, so each UI is built from a newly made device
    /// rather than a shared one.
    /// </summary>
    public static ModuleUiLayout BuildUi() =>
        SynthDrumKitUi.Build(LayoutId, BuildDevice(), Name, Drums);
}
