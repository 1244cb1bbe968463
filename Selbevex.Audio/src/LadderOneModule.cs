namespace Selbevex.Audio;

using Selbevex.Core;

// LADDER.ONE — two wavetable oscillators (Osc 1 with unison voices/detune/width,
// Osc 2 with a coarse transpose dial and a Saw/Pulse/Sub table selector), one
// level dial per oscillator, a Multi-Filter (fx.multifilter) with cutoff,
// resonance, drive, kind and slope controls, a filter ADSR sweeping the cutoff
// by up to ±8 kHz through a math.mul amount scaler, an amp ADSR and an output
// level. Glide, velocity, warp, click and noise layers come from the shared
// SynthVoiceParts. The device is monophonic (MaxVoices = 1).

/// <summary>Builds the LADDER.ONE module definition and its ChainDevice.</summary>
public static class LadderOneModule
{
    /// <summary>Module id LADDER.ONE is registered under.</summary>
    public static readonly Guid DefinitionId =
        Guid.Parse("1adde100-1000-4000-8000-000000000001");

    /// <summary>Registry name.</summary>
    public const string Name = "LadderOne";

    /// <summary>Osc 2 Coarse Transpose lower bound (semitones).</summary>
    public const float Osc2CoarseMin = -24f;
    /// <summary>Osc 2 Coarse Transpose upper bound (semitones).</summary>
    public const float Osc2CoarseMax = 24f;
    /// <summary>Unison Voices dial's lower bound.</summary>
    public const float UnisonVoicesMin = 1f;
    /// <summary>Unison Voices dial's upper bound.</summary>
    public const float UnisonVoicesMax = 7f;
    /// <summary>Unison Detune lower bound (cents).</summary>
    public const float UnisonDetuneMin = 0f;
    /// <summary>Unison Detune upper bound (cents).</summary>
    public const float UnisonDetuneMax = 50f;
    /// <summary>Multi-Filter CUTOFF input lower bound — Hz.</summary>
    public const float FilterCutoffMinHz = 20f;
    /// <summary>Multi-Filter CUTOFF input upper bound — Hz.</summary>
    public const float FilterCutoffMaxHz = 12000f;
    /// <summary>Multi-Filter RESONANCE input lower bound.</summary>
    public const float FilterResMin = 0.5f;
    /// <summary>Multi-Filter RESONANCE input upper bound.</summary>
    public const float FilterResMax = 10f;
    /// <summary>Multi-Filter DRIVE input range — 0..1.</summary>
    public const float FilterDriveMin = 0f;
    /// <summary>Multi-Filter DRIVE input upper bound.</summary>
    public const float FilterDriveMax = 1f;
    /// <summary>The filter envelope's cutoff sweep: ±8 kHz, applied on the wire
    /// from the FILTER ENV AMOUNT scaler (math.mul) into the cutoff port.</summary>
    public const float FilterEnvSweepHz = 8000f;
    /// <summary>Env attack/decay/release input upper bound (seconds).</summary>
    public const float MaxEnvSeconds = 8f;
    /// <summary>Default unison voice count.</summary>
    public const int DefaultVoices = 1;
    /// <summary>Default depth (0..1) for the Unison Width dial and the velocity stage.</summary>
    public const float VelocityDepthDefault = 0.6f;
    // Wavetable table values that Osc 2's Saw/Pulse/Sub selector chooses between.
    /// <summary>Step value for the Saw table.</summary>
    public const float TableAnalogSaw = 4f;
    /// <summary>Step value for the Pulse table.</summary>
    public const float TablePulseWidth = 1f;
    /// <summary>Step value for the Sub table.</summary>
    public const float TableSubTriangle = 8f;

    /// <summary>Builds the LADDER.ONE definition and turns it into a monophonic
    /// ChainDevice linked back to that definition.</summary>
    public static ChainDevice BuildDevice()
    {
        var def = Build();
        var dev = ModuleRegistry.DeviceFromDefinition(def);
        // This links the device back to the definition it was built from, using DefinitionId.
        dev.SourceDefinitionId = def.Id;
        // The device is set to one voice here as well as on the definition, so it stays monophonic
        // whatever DeviceFromDefinition produces.
        dev.MaxVoices = 1;
        return dev;
    }

    /// <summary>Builds the LADDER.ONE module graph: control dials and selectors,
    /// two gen.wavetable oscillators (Osc 2's table picked by a math.select3 over
    /// three constants), per-oscillator L/R level gains feeding an fx.multifilter,
    /// a filter ADSR modulating the cutoff, an amp ADSR and output level gains,
    /// then the shared glide, velocity, warp, click and noise layers and a
    /// Filter Slope selector on the filter's POLES port.</summary>
    public static Selbevex.Core.ModuleDefinition Build()
    {
        // MaxVoices = 1 makes the definition itself monophonic, matching the device built from it.
        var def = new Selbevex.Core.ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = 1 };

        // Scaled over 1..7, a dial value of 0 yields 1 voice, which matches DefaultVoices.
        var unisonVoices = Dial("Unison Voices", 0f, 20f, 20f);
        // Scaled over 0..50 cents, the default of 0.25 gives 12.5 cents of detune.
        var unisonDetune = Dial("Unison Detune", 0.25f, 20f, 90f);
        // This shares VelocityDepthDefault with the velocity stage, so changing that constant
        // moves both defaults.
        var unisonWidth = Dial("Unison Width", VelocityDepthDefault, 20f, 160f);
        var osc2Table = Selector("Osc 2 Table", 0f, 3, 20f, 230f);
        // The label count and order must match the selector's 3 steps and the in0/in1/in2 wiring
        // of the math.select3. Step 0 is Saw, step 1 is Pulse and step 2 is Sub.
        osc2Table.DisplayChoices.AddRange(Osc2TableChoices);
        // Scaled over -24..+24, the default of 0.25 gives -24 + 0.25 × 48 = -12 semitones, one
        // octave below Osc1.
        var osc2Coarse = Dial("Osc 2 Coarse", 0.25f, 20f, 300f);
        var osc1Level = Dial("Osc 1 Level", 0.85f, 20f, 370f);
        var osc2Level = Dial("Osc 2 Level", 0.55f, 20f, 440f);
        foreach (var inst in new[] { unisonVoices, unisonDetune, unisonWidth,
            osc2Table, osc2Coarse, osc1Level, osc2Level })
            def.Components.Add(inst);

        // Four filter kinds are available. It starts at step 0.
        var filterKind = Selector("Filter Kind", 0f, 4, 20f, 510f);
        // Scaled over 20..12000 Hz, the default of 0.55 gives 20 + 0.55 × 11980 ≈ 6609 Hz before
        // any envelope sweep.
        var cutoff = Dial("Cutoff", 0.55f, 20f, 580f);
        // Scaled over 0.5..10, the default of 0.3 gives 0.5 + 0.3 × 9.5 = 3.35.
        var resonance = Dial("Resonance", 0.3f, 20f, 650f);
        var drive = Dial("Drive", 0.35f, 20f, 720f);
        var filterEnvAmount = Dial("Filter Env Amount", 0.5f, 20f, 790f);
        foreach (var inst in new[] { filterKind, cutoff, resonance, drive, filterEnvAmount })
            def.Components.Add(inst);

        // Each envelope dial default is its Adsr parameter divided by MaxEnvSeconds. For example,
        // 0.000125 × 8 gives the 0.001 s attack and 0.04375 × 8 gives the 0.35 s decay passed to
        // Adsr below. If either side changes, change the other to match.
        var filterAttack = Dial("Filter Attack", 0.000125f, 20f, 860f);
        var filterDecay = Dial("Filter Decay", 0.04375f, 20f, 930f);
        var filterSustain = Dial("Filter Sustain", 0.3f, 20f, 1000f);
        var filterRelease = Dial("Filter Release", 0.0375f, 20f, 1070f);
        foreach (var inst in new[] { filterAttack, filterDecay, filterSustain, filterRelease })
            def.Components.Add(inst);

        // Amp dial defaults follow the same rule: 0.000625 × 8 = 0.005 s, 0.03125 × 8 = 0.25 s,
        // and 0.0375 × 8 = 0.3 s. The 0.8 sustain passes through a 0..1 scale, so it stays equal
        // to the Adsr sustain.
        var ampAttack = Dial("Amp Attack", 0.000625f, 20f, 1140f);
        var ampDecay = Dial("Amp Decay", 0.03125f, 20f, 1210f);
        var ampSustain = Dial("Amp Sustain", 0.8f, 20f, 1280f);
        var ampRelease = Dial("Amp Release", 0.0375f, 20f, 1350f);
        foreach (var inst in new[] { ampAttack, ampDecay, ampSustain, ampRelease })
            def.Components.Add(inst);

        // Scaled over 0..1, the output gain stays at 0.674 until the dial moves.
        var level = Dial("Output Level", 0.674f, 20f, 1420f);
        def.Components.Add(level);

        var osc1 = new ModuleInstance
        {
            ModuleTypeId = "gen.wavetable",
            Name = "Osc1",
            EditorX = 400f, EditorY = 20f,
        };
        osc1.Params["table"] = TableAnalogSaw;
        osc1.Params["position"] = 0f;
        var osc2 = new ModuleInstance
        {
            ModuleTypeId = "gen.wavetable",
            Name = "Osc2",
            EditorX = 400f, EditorY = 130f,
        };
        // This is the same table that selector step 0 (Saw) picks, so the selector's default value
        // of 0 agrees with this starting table. Osc1 has no table wire and keeps this value.
        osc2.Params["table"] = TableAnalogSaw;
        osc2.Params["position"] = 0f;
        def.Components.Add(osc1);
        def.Components.Add(osc2);

        // Osc 2 table select: three math.const values (Saw/Pulse/Sub) feed a
        // math.select3 whose index comes from the Osc 2 Table selector; its
        // "out" drives osc2's table port (wired below).
        var tableSaw = Const("Osc2 Table:Saw", TableAnalogSaw, 400f, 230f);
        var tablePulse = Const("Osc2 Table:Pulse", TablePulseWidth, 400f, 280f);
        var tableSub = Const("Osc2 Table:Sub", TableSubTriangle, 400f, 330f);
        var tableSelect = Select3("Osc2 Table Select", 560f, 280f);
        def.Components.Add(tableSaw);
        def.Components.Add(tablePulse);
        def.Components.Add(tableSub);
        def.Components.Add(tableSelect);

        var gainL1 = Mul("Osc1 Gain L", 560f, 20f);
        var gainR1 = Mul("Osc1 Gain R", 560f, 90f);
        var gainL2 = Mul("Osc2 Gain L", 560f, 160f);
        var gainR2 = Mul("Osc2 Gain R", 560f, 230f);
        def.Components.Add(gainL1);
        def.Components.Add(gainR1);
        def.Components.Add(gainL2);
        def.Components.Add(gainR2);

        // One fx.multifilter handles both channels; its kind, cutoff,
        // resonance, drive and poles inputs are wired from the dials below.
        var ladderL = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "LadderFilter", EditorX = 720f, EditorY = 100f };
        def.Components.Add(ladderL);

        var filterEnv = Adsr("Filter Env", 720f, 260f, 0.001f, 0.35f, 0.3f, 0.3f);
        var ampEnv = Adsr("Amp Env", 720f, 370f, 0.005f, 0.25f, 0.8f, 0.3f);
        def.Components.Add(filterEnv);
        def.Components.Add(ampEnv);

        var filterEnvGain = Mul("Filter Env Gain", 880f, 260f);
        def.Components.Add(filterEnvGain);

        var ampGainL = Mul("Amp Gain L", 880f, 370f);
        var ampGainR = Mul("Amp Gain R", 880f, 440f);
        def.Components.Add(ampGainL);
        def.Components.Add(ampGainR);

        var outGainL = Mul("Output Gain L", 1040f, 370f);
        var outGainR = Mul("Output Gain R", 1040f, 440f);
        def.Components.Add(outGainL);
        def.Components.Add(outGainR);

        // A null module id stands for the definition's own external ports. Here it is the incoming
        // pitch, and further down the outL/outR outputs and the gate/trigger inputs.
        def.Wires.Add(Wire(null, "pitch", osc1.Id, "pitch"));
        def.Wires.Add(Wire(null, "pitch", osc2.Id, "pitch"));
        // The Osc 2 Coarse dial also drives osc2's pitch, scaled to -24..+24
        // semitones.
        def.Wires.Add(Wire(osc2Coarse.Id, "out", osc2.Id, "pitch",
            Osc2CoarseMin, Osc2CoarseMax));
        // Osc 2 Table selector -> math.select3 index; the three constants are
        // its inputs and its output sets osc2's table.
        def.Wires.Add(Wire(osc2Table.Id, "out", tableSelect.Id, "index"));
        // Input order here fixes which label picks which table. Reordering these wires without
        // reordering Osc2TableChoices mislabels the selector.
        def.Wires.Add(Wire(tableSaw.Id, "out", tableSelect.Id, "in0"));
        def.Wires.Add(Wire(tablePulse.Id, "out", tableSelect.Id, "in1"));
        def.Wires.Add(Wire(tableSub.Id, "out", tableSelect.Id, "in2"));
        def.Wires.Add(Wire(tableSelect.Id, "out", osc2.Id, "table"));

        // Both envelopes take the same external gate and trigger, so the filter sweep and the amp
        // contour start together.
        def.Wires.Add(Wire(null, "gate", filterEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", filterEnv.Id, "trigger"));
        def.Wires.Add(Wire(null, "gate", ampEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", ampEnv.Id, "trigger"));

        def.Wires.Add(Wire(filterAttack.Id, "out", filterEnv.Id, "attack", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(filterDecay.Id, "out", filterEnv.Id, "decay", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(filterSustain.Id, "out", filterEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(filterRelease.Id, "out", filterEnv.Id, "release", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(ampAttack.Id, "out", ampEnv.Id, "attack", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(ampDecay.Id, "out", ampEnv.Id, "decay", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(ampSustain.Id, "out", ampEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(ampRelease.Id, "out", ampEnv.Id, "release", 0f, MaxEnvSeconds));

        // Unison controls on osc1: voices 1..7, detune in cents, stereo spread 0..1.
        def.Wires.Add(Wire(unisonVoices.Id, "out", osc1.Id, "voices", UnisonVoicesMin, UnisonVoicesMax));
        def.Wires.Add(Wire(unisonDetune.Id, "out", osc1.Id, "detune", UnisonDetuneMin, UnisonDetuneMax));
        def.Wires.Add(Wire(unisonWidth.Id, "out", osc1.Id, "stereoSpread", 0f, 1f));

        // Per-channel oscillator outputs scaled by their LEVEL dials.
        def.Wires.Add(Wire(osc1.Id, "outL", gainL1.Id, "a"));
        def.Wires.Add(Wire(osc1Level.Id, "out", gainL1.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(osc1.Id, "outR", gainR1.Id, "a"));
        def.Wires.Add(Wire(osc1Level.Id, "out", gainR1.Id, "b", 0f, 1f));

        def.Wires.Add(Wire(osc2.Id, "outL", gainL2.Id, "a"));
        def.Wires.Add(Wire(osc2Level.Id, "out", gainL2.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(osc2.Id, "outR", gainR2.Id, "a"));
        def.Wires.Add(Wire(osc2Level.Id, "out", gainR2.Id, "b", 0f, 1f));

        // Both oscillators' gains feed the filter's L/R audio inputs.
        def.Wires.Add(Wire(gainL1.Id, "out", ladderL.Id, "inL"));
        def.Wires.Add(Wire(gainL2.Id, "out", ladderL.Id, "inL"));
        def.Wires.Add(Wire(gainR1.Id, "out", ladderL.Id, "inR"));
        def.Wires.Add(Wire(gainR2.Id, "out", ladderL.Id, "inR"));
        def.Wires.Add(Wire(filterKind.Id, "out", ladderL.Id, "kind"));
        // Cutoff, resonance and drive dials scaled to the filter's port ranges.
        def.Wires.Add(Wire(cutoff.Id, "out", ladderL.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz));
        def.Wires.Add(Wire(resonance.Id, "out", ladderL.Id, "resonance", 0.5f, FilterResMax));
        def.Wires.Add(Wire(drive.Id, "out", ladderL.Id, "drive", FilterDriveMin, FilterDriveMax));

        // Filter envelope times the FILTER ENV AMOUNT dial, added onto the
        // cutoff port scaled to ±8 kHz.
        def.Wires.Add(Wire(filterEnv.Id, "out", filterEnvGain.Id, "a"));
        // The amount dial is wired without a scale range. The product of envelope and amount
        // receives the ±8 kHz scaling only on the wire into the cutoff port.
        def.Wires.Add(Wire(filterEnvAmount.Id, "out", filterEnvGain.Id, "b"));
        def.Wires.Add(Wire(filterEnvGain.Id, "out", ladderL.Id, "cutoff",
            -FilterEnvSweepHz, FilterEnvSweepHz));

        // Amp envelope scales the filter's L/R outputs.
        def.Wires.Add(Wire(ladderL.Id, "outL", ampGainL.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", ampGainL.Id, "b"));
        def.Wires.Add(Wire(ladderL.Id, "outR", ampGainR.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", ampGainR.Id, "b"));

        // Level dial drives the output gain's "b".
        def.Wires.Add(Wire(ampGainL.Id, "out", outGainL.Id, "a"));
        def.Wires.Add(Wire(level.Id, "out", outGainL.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(ampGainR.Id, "out", outGainR.Id, "a"));
        def.Wires.Add(Wire(level.Id, "out", outGainR.Id, "b", 0f, 1f));

        def.Wires.Add(Wire(outGainL.Id, "out", null, "outL"));
        def.Wires.Add(Wire(outGainR.Id, "out", null, "outR"));

        // Shared per-voice layers: glide, velocity, oscillator warp and click.
        SynthVoiceParts.AppendGlideStage(def, 20f, 1490f, 240f, 20f);
        // The same VelocityDepthDefault sets this stage's depth, so it also sets the Unison Width
        // default.
        SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, 20f, 1560f,
            chainX: 1200f, chainY: 370f);
        // Warp is applied to both oscillators. Its dials start at y and are spaced by stride.
        SynthVoiceParts.AppendWarpControls(def,
            new[] { osc1, osc2 },
            x: 20f, y: 1630f, stride: 70f);
        SynthVoiceParts.AppendClickLayer(def, 20f, 1770f, 70f, 1400f, 520f);

        // Filter Slope: a two-step selector driving the filter's POLES port.
        var filterSlope = Selector("Filter Slope", 0f, 2, 20f, 1700f);
        def.Components.Add(filterSlope);
        def.Wires.Add(Wire(filterSlope.Id, "out", ladderL.Id, "poles"));
        // Shared noise layer, feeding the filter's L/R inputs.
        SynthVoiceParts.AppendNoiseLayer(def, ladderL, "inL", "inR",
            20f, 1840f, 70f, 1400f, 640f);

        StoreModuleFaces.Mark(def);
        return def;
    }

    /// <summary>
    /// The value is the dial's position. Physical ranges come from each wire's ScaleMin/ScaleMax
    /// and not from the dial itself. The Params initializer adds to the instance's existing
    /// dictionary rather than replacing it.
    /// </summary>
    private static ModuleInstance Dial(string name, float value, float x, float y)
        => new()
        {
            ModuleTypeId = "ctl.dial", Name = name,
            EditorX = x, EditorY = y,
            Params = { ["value"] = value },
        };

    /// <summary>
    /// The count sets how many steps the selector has. The value is the starting step, and 0 is the
    /// first.
    /// </summary>
    private static ModuleInstance Selector(string name, float value, int steps, float x, float y)
        => new()
        {
            ModuleTypeId = "ctl.selector", Name = name,
            EditorX = x, EditorY = y,
            Params = { ["value"] = value, ["count"] = steps },
        };

    private static ModuleInstance Mul(string name, float x, float y)
        => new()
        {
            ModuleTypeId = "math.mul", Name = name,
            EditorX = x, EditorY = y,
        };

    /// <summary>
    /// The constant's output is always the fixed value set here. It gives math.select3 its choices.
    /// </summary>
    private static ModuleInstance Const(string name, float value, float x, float y)
        => new()
        {
            ModuleTypeId = "math.const", Name = name,
            EditorX = x, EditorY = y,
            Params = { ["value"] = value },
        };

    private static ModuleInstance Select3(string name, float x, float y)
        => new()
        {
            ModuleTypeId = "math.select3", Name = name,
            EditorX = x, EditorY = y,
        };

    private static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release)
        => new()
        {
            ModuleTypeId = "env.adsr", Name = name,
            EditorX = x, EditorY = y,
            Params =
            {
                ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain, ["release"] = release,
            },
        };

    /// <summary>
    /// When scaleMin and scaleMax are left null, the wire carries no range, as on the audio and
    /// selector wires above.
    /// </summary>
    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null)
        => new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort,
                   ScaleMin = scaleMin, ScaleMax = scaleMax };

    /// <summary>Osc 2's table selector's labels (Saw/Pulse/Sub); the selector's
    /// 0/1/2 picks the matching table constant.</summary>
    public static readonly IReadOnlyList<string> Osc2TableChoices = ["Saw", "Pulse", "Sub"];
}
