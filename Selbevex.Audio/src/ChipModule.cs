/*
 * Builds the patch graph for the bundled chip instrument and wraps it as a playable device.
 * `Build` creates every control and processing module through small factory helpers, adds each one
 * to the definition's component list, and then wires them in signal order. The order is sources,
 * ring-mod crossfade, noise click, filter, bitcrush, amp envelope and output gain. The shared
 * glide, velocity, warp and click stages are then appended, followed by a filter-slope selector.
 * Layout and face marking run only after everything is in place. `BuildDevice` is the entry that
 * turns that definition into a `ChainDevice`.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The bundled chiptune instrument, expressed as an ordinary <see cref="ModuleDefinition"/>.
/// Two wavetable oscillators pick pulse (table 1), saw (table 4) or triangle (table 8) through a
/// <see cref="Select3"/> chain; a third oscillator is a fixed triangle whose level dial
/// (<b>Triangle Level</b>, 0 = off) mixes it into the sum. Osc1 and Osc2 feed a ring modulator with a
/// dry/wet crossfade, Osc2 also has its own level, and a noise layer with its own ADSR (its sustain
/// set by <b>Noise Decay</b>) adds the click. The sum runs through a multimode filter whose cutoff is
/// swept by the amp envelope (<b>Filter Env Amount</b>), then a bitcrusher, the amp envelope and the
/// output level, to the stereo outputs.</summary>
public static class ChipModule
{
    /// <summary>
    /// Used as the definition's `Name` in `Build`.
    /// </summary>
    public const string Name = "Chip";
    /// <summary>
    /// A fixed id, so every call to `Build` yields a definition with the same `Id`, and
    /// `BuildDevice` records that id on the device as its source.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("c41b0000-1000-4000-8000-000000000001");

    /// <summary>
    /// Applied twice: to the definition in `Build` and again to the device in `BuildDevice`.
    /// </summary>
    public const int DefaultVoices = 8;
    /// <summary>
    /// Passed to the shared velocity stage as its default depth.
    /// </summary>
    public const float VelocityDepthDefault = 0.5f;
    /// <summary>
    /// Upper end of the scaled range for the attack, decay and release wires. Given the 1..0
    /// dry-gain mapping, a wire appears to map a dial value v to min + v·(max − min), so a dial at
    /// 1 gives 4 seconds.
    /// </summary>
    public const float AmpEnvMaxSeconds = 4f;
    // Osc2 detune range in semitones (one octave down to one octave up).
    public const float DetuneMinSemitones = -12f;
    /// <summary>
    /// The Osc2 Detune dial defaults to 0.5, which maps to −12 + 0.5·24 = 0 semitones, so Osc2
    /// starts in tune with Osc1.
    /// </summary>
    public const float DetuneMaxSemitones = 12f;

    // Filter cutoff band (Hz).
    public const float FilterCutoffMinHz = 80f;
    /// <summary>
    /// The Filter Cutoff default of 0.55 maps to 80 + 0.55·8920 = 5,986 Hz.
    /// </summary>
    public const float FilterCutoffMaxHz = 9000f;
    // Filter resonance band.
    public const float FilterResMin = 0.5f;
    /// <summary>
    /// The Filter Resonance default of 0.35 maps to 0.5 + 0.35·9.5 = 3.825.
    /// </summary>
    public const float FilterResMax = 10f;
    /// <summary>
    /// Sets the ± range of the wire that carries amp envelope times Filter Env Amount into the
    /// filter's cutoff port.
    /// </summary>
    public const float FilterEnvSweepHz = 4000f;

    // Wavetable indices of the three wave shapes.
    private const float TablePulseWidth = 1f;
    /// <summary>
    /// These values are emitted by three `math.const` modules and routed through each oscillator's
    /// `Select3` into its `table` port.
    /// </summary>
    private const float TableSaw = 4f;
    private const float TableTriangle = 8f;

    /// <summary>Display names of the wave selector choices, in index order.</summary>
    internal static readonly string[] WaveNames = ["Pulse", "Saw", "Triangle"];

    /// <summary>Builds the chip definition and turns it into a device that remembers its source definition.</summary>
    public static ChainDevice BuildDevice()
    {
        // Builds a fresh definition on each call, so every device gets its own component and wire
        // instances.
        ModuleDefinition definition = Build();
        ChainDevice device = ModuleRegistry.DeviceFromDefinition(definition);
        // Links the device back to `DefinitionId`, so it can be traced to the chip definition.
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    /// <summary>Builds the chip column's <see cref="ModuleDefinition"/>: controls, oscillators, mixer,
    /// filter, envelopes, bitcrush and output stage, wired together.</summary>
    public static ModuleDefinition Build()
    {
        // Starts empty; components and wires are appended below, and the shared stages later add
        // more of both to this same object.
        var definition = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // Source controls.
        ModuleInstance osc1Wave = Selector("Osc1 Wave", 0f, 3, 20f, 20f, WaveNames);
        ModuleInstance osc2Wave = Selector("Osc2 Wave", 1f, 3, 20f, 90f, WaveNames);
        ModuleInstance pulseWidth = Dial("Pulse Width", 0.5f, 20f, 160f);
        ModuleInstance osc2Detune = Dial("Osc2 Detune", 0.5f, 20f, 230f);
        ModuleInstance ringModAmount = Dial("Ring Mod Amount", 0f, 20f, 300f);
        ModuleInstance noiseLevel = Dial("Noise Level", 0.12f, 20f, 370f);
        ModuleInstance triangleLevel = Dial("Triangle Level", 0f, 20f, 440f);
        ModuleInstance noiseDecay = Dial("Noise Decay", 1f, 20f, 510f);
        ModuleInstance crush = Dial("Crush", 0f, 20f, 580f);
        ModuleInstance osc2Level = Dial("Osc2 Level", 0f, 20f, 620f);
        // The controls are created first and then added in one pass; each loop adds exactly the
        // listed instances.
        foreach (ModuleInstance control in new[] { osc1Wave, osc2Wave, pulseWidth, osc2Detune, ringModAmount, noiseLevel, triangleLevel, noiseDecay, crush, osc2Level })
        {
            definition.Components.Add(control);
        }

        // Filter controls.
        ModuleInstance filterKind = Selector("Filter Kind", 0f, 4, 20f, 650f, null);
        ModuleInstance filterCutoff = Dial("Filter Cutoff", 0.55f, 20f, 720f);
        ModuleInstance filterResonance = Dial("Filter Resonance", 0.35f, 20f, 790f);
        ModuleInstance filterDrive = Dial("Filter Drive", 0.3f, 20f, 860f);
        ModuleInstance filterEnvAmount = Dial("Filter Env Amount", 0.35f, 20f, 930f);
        foreach (ModuleInstance control in new[] { filterKind, filterCutoff, filterResonance, filterDrive, filterEnvAmount })
        {
            definition.Components.Add(control);
        }

        // Amp controls.
        ModuleInstance ampAttack = Dial("Amp Attack", 0.0015f, 20f, 1000f);
        ModuleInstance ampDecay = Dial("Amp Decay", 0.05f, 20f, 1070f);
        ModuleInstance ampSustain = Dial("Amp Sustain", 0.55f, 20f, 1140f);
        ModuleInstance ampRelease = Dial("Amp Release", 0.04f, 20f, 1210f);
        ModuleInstance outputLevel = Dial("Output Level", 0.465f, 20f, 1280f);
        foreach (ModuleInstance control in new[] { ampAttack, ampDecay, ampSustain, ampRelease, outputLevel })
        {
            definition.Components.Add(control);
        }

        // Oscillators and wave selection.
        var osc1 = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Osc1", EditorX = 400f, EditorY = 20f };
        var osc2 = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Osc2", EditorX = 400f, EditorY = 130f };
        definition.Components.Add(osc1);
        definition.Components.Add(osc2);
        ModuleInstance tablePulse = Const("Table Const Pulse", TablePulseWidth, 560f, 20f);
        ModuleInstance tableSaw = Const("Table Const Saw", TableSaw, 560f, 90f);
        ModuleInstance tableTriangle = Const("Table Const Tri", TableTriangle, 560f, 160f);
        definition.Components.Add(tablePulse);
        definition.Components.Add(tableSaw);
        definition.Components.Add(tableTriangle);
        ModuleInstance osc1TableSelect = Select3("Osc1 Table Select", 680f, 20f);
        ModuleInstance osc2TableSelect = Select3("Osc2 Table Select", 680f, 130f);
        definition.Components.Add(osc1TableSelect);
        definition.Components.Add(osc2TableSelect);

        // Ring mod with dry/wet gains.
        var ringMod = new ModuleInstance { ModuleTypeId = "fx.ringmod", Name = "Ring Mod", EditorX = 800f, EditorY = 20f };
        definition.Components.Add(ringMod);
        // Multiplier gains: the Dry Gain multiplies Osc1 by (1 − Ring Mod Amount), and the Wet
        // Gain multiplies the ring-mod output by Ring Mod Amount.
        ModuleInstance dryGain = Mul("Dry Gain", 800f, 130f);
        ModuleInstance wetGain = Mul("Wet Gain", 800f, 200f);
        definition.Components.Add(dryGain);
        definition.Components.Add(wetGain);

        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Noise", EditorX = 800f, EditorY = 270f };
        definition.Components.Add(noise);

        // Fixed triangle third oscillator.
        var osc3 = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Osc3 Triangle", EditorX = 400f, EditorY = 240f };
        // Unlike Osc1 and Osc2, Osc3 takes its table and position only from these params, so it
        // always plays the triangle table, and only its pitch is wired.
        osc3.Params["table"] = TableTriangle;
        osc3.Params["position"] = 0.33333334f;
        definition.Components.Add(osc3);
        ModuleInstance triangleGain = Mul("Triangle Gain", 560f, 240f);
        definition.Components.Add(triangleGain);
        ModuleInstance osc2Gain = Mul("Osc2 Gain", 560f, 310f);
        definition.Components.Add(osc2Gain);

        // Noise click layer.
        ModuleInstance noiseEnv = Adsr("Noise Env", 800f, 340f, 0.001f, 0.3f, 1f, 0.05f);
        definition.Components.Add(noiseEnv);
        ModuleInstance noiseGain = Mul("Noise Gain", 960f, 340f);
        definition.Components.Add(noiseGain);

        // Crush, filter, envelopes and output gains.
        var bitCrush = new ModuleInstance { ModuleTypeId = "fx.bitcrush", Name = "Crush", EditorX = 1100f, EditorY = 20f };
        definition.Components.Add(bitCrush);
        var filter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Filter", EditorX = 960f, EditorY = 90f };
        // Seeds `kind` at 0, matching the Filter Kind selector's default; a wire from that
        // selector also feeds this port.
        filter.Params["kind"] = 0f;
        definition.Components.Add(filter);
        ModuleInstance filterEnvGain = Mul("Filter Env Gain", 960f, 220f);
        definition.Components.Add(filterEnvGain);
        // Drives both the output gain and, through the Filter Env Gain, the cutoff sweep, so the
        // filter opens and closes with the note's loudness.
        ModuleInstance ampEnv = Adsr("Amp Env", 960f, 300f, 0.0015f, 0.05f, 0.55f, 0.04f);
        definition.Components.Add(ampEnv);
        ModuleInstance ampGainL = Mul("Amp Gain L", 1100f, 90f);
        ModuleInstance ampGainR = Mul("Amp Gain R", 1100f, 160f);
        definition.Components.Add(ampGainL);
        definition.Components.Add(ampGainR);
        ModuleInstance outputGainL = Mul("Output Gain L", 1220f, 90f);
        ModuleInstance outputGainR = Mul("Output Gain R", 1220f, 160f);
        definition.Components.Add(outputGainL);
        definition.Components.Add(outputGainR);

        // A local alias for `definition.Wires`; every `wires.Add` below lands directly in the
        // definition.
        var wires = definition.Wires;

        // Pitch, detune and pulse width.
        wires.Add(Wire(null, "pitch", osc1.Id, "pitch"));
        wires.Add(Wire(null, "pitch", osc2.Id, "pitch"));
        // Osc2's `pitch` port gets two wires, the note pitch and the detune offset scaled to ±12
        // semitones.
        wires.Add(Wire(osc2Detune.Id, "out", osc2.Id, "pitch", DetuneMinSemitones, DetuneMaxSemitones));
        // One Pulse Width dial drives the `position` of both oscillators, so they share the same
        // setting.
        wires.Add(Wire(pulseWidth.Id, "out", osc1.Id, "position"));
        wires.Add(Wire(pulseWidth.Id, "out", osc2.Id, "position"));

        // Wave selection.
        wires.Add(Wire(osc1Wave.Id, "out", osc1TableSelect.Id, "index"));
        wires.Add(Wire(tablePulse.Id, "out", osc1TableSelect.Id, "in0"));
        wires.Add(Wire(tableSaw.Id, "out", osc1TableSelect.Id, "in1"));
        wires.Add(Wire(tableTriangle.Id, "out", osc1TableSelect.Id, "in2"));
        wires.Add(Wire(osc1TableSelect.Id, "out", osc1.Id, "table"));
        wires.Add(Wire(osc2Wave.Id, "out", osc2TableSelect.Id, "index"));
        wires.Add(Wire(tablePulse.Id, "out", osc2TableSelect.Id, "in0"));
        wires.Add(Wire(tableSaw.Id, "out", osc2TableSelect.Id, "in1"));
        wires.Add(Wire(tableTriangle.Id, "out", osc2TableSelect.Id, "in2"));
        wires.Add(Wire(osc2TableSelect.Id, "out", osc2.Id, "table"));

        // Ring mod and its dry/wet crossfade (dry gain = 1 − amount).
        wires.Add(Wire(osc1.Id, "out", ringMod.Id, "inL"));
        wires.Add(Wire(osc1.Id, "out", ringMod.Id, "inR"));
        wires.Add(Wire(osc2.Id, "out", ringMod.Id, "carrierIn"));
        wires.Add(Wire(osc1.Id, "out", dryGain.Id, "a"));
        // The scale runs from 1 to 0, which inverts the amount. A Ring Mod Amount of 0.25 gives a
        // dry gain of 0.75 and a wet gain of 0.25, so the two always add to 1.
        wires.Add(Wire(ringModAmount.Id, "out", dryGain.Id, "b", 1f, 0f));
        wires.Add(Wire(ringMod.Id, "outL", wetGain.Id, "a"));
        wires.Add(Wire(ringModAmount.Id, "out", wetGain.Id, "b"));

        // Noise, triangle and Osc2 levels.
        wires.Add(Wire(noiseLevel.Id, "out", noise.Id, "level"));
        wires.Add(Wire(null, "pitch", osc3.Id, "pitch"));
        wires.Add(Wire(osc3.Id, "out", triangleGain.Id, "a"));
        wires.Add(Wire(triangleLevel.Id, "out", triangleGain.Id, "b"));
        wires.Add(Wire(osc2.Id, "out", osc2Gain.Id, "a"));
        wires.Add(Wire(osc2Level.Id, "out", osc2Gain.Id, "b"));

        // Noise click envelope.
        wires.Add(Wire(null, "gate", noiseEnv.Id, "gate"));
        wires.Add(Wire(null, "trigger", noiseEnv.Id, "trigger"));
        // Noise Decay feeds the noise envelope's sustain level, not a time, so at 0 the click
        // fades to silence after the 0.3 decay, and at 1 it holds for the note.
        wires.Add(Wire(noiseDecay.Id, "out", noiseEnv.Id, "sustain"));
        wires.Add(Wire(noise.Id, "out", noiseGain.Id, "a"));
        wires.Add(Wire(noiseEnv.Id, "out", noiseGain.Id, "b"));

        // Source sum into the filter.
        wires.Add(Wire(dryGain.Id, "out", filter.Id, "inL"));
        wires.Add(Wire(wetGain.Id, "out", filter.Id, "inL"));
        wires.Add(Wire(noiseGain.Id, "out", filter.Id, "inL"));
        wires.Add(Wire(triangleGain.Id, "out", filter.Id, "inL"));
        wires.Add(Wire(osc2Gain.Id, "out", filter.Id, "inL"));
        wires.Add(Wire(dryGain.Id, "out", filter.Id, "inR"));
        wires.Add(Wire(wetGain.Id, "out", filter.Id, "inR"));
        wires.Add(Wire(noiseGain.Id, "out", filter.Id, "inR"));
        wires.Add(Wire(triangleGain.Id, "out", filter.Id, "inR"));
        wires.Add(Wire(osc2Gain.Id, "out", filter.Id, "inR"));

        // Filter controls and envelope sweep.
        wires.Add(Wire(filterKind.Id, "out", filter.Id, "kind"));
        // The Filter Cutoff dial is scaled into 80..9000 Hz; a second wire below adds the envelope
        // sweep to the same `cutoff` port.
        wires.Add(Wire(filterCutoff.Id, "out", filter.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz));
        wires.Add(Wire(filterResonance.Id, "out", filter.Id, "resonance", FilterResMin, FilterResMax));
        wires.Add(Wire(filterDrive.Id, "out", filter.Id, "drive"));
        // The Filter Env Gain multiplies the amp envelope by Filter Env Amount, so at 0 the cutoff
        // gets no envelope movement.
        wires.Add(Wire(ampEnv.Id, "out", filterEnvGain.Id, "a"));
        wires.Add(Wire(filterEnvAmount.Id, "out", filterEnvGain.Id, "b"));
        wires.Add(Wire(filterEnvGain.Id, "out", filter.Id, "cutoff", -FilterEnvSweepHz, FilterEnvSweepHz));

        // Amp envelope.
        wires.Add(Wire(null, "gate", ampEnv.Id, "gate"));
        wires.Add(Wire(null, "trigger", ampEnv.Id, "trigger"));
        // The Amp Attack, Decay and Release dials are each scaled to 0..4 seconds, while Amp
        // Sustain is passed as a 0..1 level.
        wires.Add(Wire(ampAttack.Id, "out", ampEnv.Id, "attack", 0f, AmpEnvMaxSeconds));
        wires.Add(Wire(ampDecay.Id, "out", ampEnv.Id, "decay", 0f, AmpEnvMaxSeconds));
        wires.Add(Wire(ampSustain.Id, "out", ampEnv.Id, "sustain", 0f, 1f));
        wires.Add(Wire(ampRelease.Id, "out", ampEnv.Id, "release", 0f, AmpEnvMaxSeconds));

        // Bitcrush, amp and output gains.
        wires.Add(Wire(filter.Id, "outL", bitCrush.Id, "inL"));
        wires.Add(Wire(filter.Id, "outR", bitCrush.Id, "inR"));
        wires.Add(Wire(crush.Id, "out", bitCrush.Id, "amount"));
        wires.Add(Wire(bitCrush.Id, "outL", ampGainL.Id, "a"));
        wires.Add(Wire(ampEnv.Id, "out", ampGainL.Id, "b"));
        wires.Add(Wire(bitCrush.Id, "outR", ampGainR.Id, "a"));
        wires.Add(Wire(ampEnv.Id, "out", ampGainR.Id, "b"));
        wires.Add(Wire(ampGainL.Id, "out", outputGainL.Id, "a"));
        wires.Add(Wire(outputLevel.Id, "out", outputGainL.Id, "b"));
        wires.Add(Wire(ampGainR.Id, "out", outputGainR.Id, "a"));
        wires.Add(Wire(outputLevel.Id, "out", outputGainR.Id, "b"));
        wires.Add(Wire(outputGainL.Id, "out", null, "outL"));
        wires.Add(Wire(outputGainR.Id, "out", null, "outR"));

        // Shared voice stages.
        SynthVoiceParts.AppendGlideStage(definition, 20f, 1350f, 240f, 20f);
        SynthVoiceParts.AppendVelocityStage(definition, VelocityDepthDefault, 20f, 1420f, 1200f, 320f);
        // The warp controls receive all three oscillators, including the fixed triangle Osc3.
        SynthVoiceParts.AppendWarpControls(definition, new[] { osc1, osc2, osc3 }, 20f, 1490f, 70f);
        SynthVoiceParts.AppendClickLayer(definition, 20f, 1630f, 70f, 1400f, 520f);

        // Added after the shared stages; two steps with no display names drive the filter's
        // `poles` port.
        ModuleInstance filterSlope = Selector("Filter Slope", 0f, 2, 20f, 1770f, null);
        definition.Components.Add(filterSlope);
        wires.Add(Wire(filterSlope.Id, "out", filter.Id, "poles"));

        // Runs after the last component is added, so the layout pass also covers the shared-stage
        // components and the slope selector.
        ModuleFootprint.LayOut(definition, default(CleanUpMethod), 120f, 40f);
        // The final step before returning, applied to the finished definition.
        StoreModuleFaces.Mark(definition);
        return definition;
    }

    /// <summary>
    /// Creates a `ctl.dial` whose only param is its default `value`; its range comes from the scale
    /// on whatever wire it drives.
    /// </summary>
    private static ModuleInstance Dial(string name, float value, float x, float y) =>
        new ModuleInstance { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    /// <summary>
    /// `count` sets the number of steps. A null `names` leaves `DisplayChoices` as created, which
    /// is how Filter Kind and Filter Slope end up unlabeled.
    /// </summary>
    private static ModuleInstance Selector(string name, float value, int steps, float x, float y, string[]? names = null)
    {
        var selector = new ModuleInstance { ModuleTypeId = "ctl.selector", Name = name, EditorX = x, EditorY = y };
        selector.Params["value"] = value;
        selector.Params["count"] = steps;
        if (names != null)
        {
            selector.DisplayChoices.AddRange(names);
        }
        return selector;
    }

    /// <summary>
    /// Creates a `math.const` that emits its fixed `value`; this is used for the wavetable indices.
    /// </summary>
    private static ModuleInstance Const(string name, float value, float x, float y) =>
        new ModuleInstance { ModuleTypeId = "math.const", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    /// <summary>
    /// Creates a `math.mul` with no params; its output is the product of its `a` and `b` inputs as
    /// wired above.
    /// </summary>
    private static ModuleInstance Mul(string name, float x, float y) =>
        new ModuleInstance { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    /// <summary>
    /// Creates a `math.select3`, whose `index` input chooses among `in0`, `in1` and `in2`.
    /// </summary>
    private static ModuleInstance Select3(string name, float x, float y) =>
        new ModuleInstance { ModuleTypeId = "math.select3", Name = name, EditorX = x, EditorY = y };

    /// <summary>
    /// The ADSR params given here are the envelope's starting values; any of them that is also
    /// wired, as the Amp Env's four and the Noise Env's sustain are, receives a control signal as
    /// well.
    /// </summary>
    private static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release) =>
        new ModuleInstance
        {
            ModuleTypeId = "env.adsr",
            Name = name,
            EditorX = x,
            EditorY = y,
            Params = { ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain, ["release"] = release },
        };

    /// <summary>
    /// A null `from` or `to` addresses the definition's own ports. Leaving `scaleMin` and
    /// `scaleMax` null sets no range on the wire, as with the gain inputs and the Pulse Width
    /// wires.
    /// </summary>
    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null) =>
        new Wire { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = scaleMin, ScaleMax = scaleMax };
}
