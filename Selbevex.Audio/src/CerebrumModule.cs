/*
 * Assembles the Cerebrum synth as a data graph and does not process audio itself. Build creates
 * module instances with default parameters, then wires their ports, and BuildDevice wraps the
 * finished definition as a chain device. Panel controls are ctl.dial, selector, toggle and macro
 * modules that hold 0–1 style values. Those values reach their targets through wires carrying a
 * ScaleMin/ScaleMax sweep. Two local helpers append to the one definition being built, and
 * BypassStage threads a pair of L/R signal lists through the effects in call order. BuildMatrix
 * runs last because it scans the finished component list for modulation sources.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Cerebrum — the built-in subtractive wavetable synth, built as a module graph.
///
/// Up to eight voices. <b>Sources</b>: Osc A + Osc B (wavetables with per-oscillator
/// position/warp), Sub, Noise. <b>FM</b>: Osc B drives Osc A's FM input; <b>unison</b>
/// voices+detune+stereo-width apply to both oscillators. <b>Filters</b>: two multimode
/// filters (LP/HP/BP/Notch) with a routing selector. <b>Mod</b>: Amp Env + Mod Env + Env 3 +
/// 2 LFOs + the mod matrix (<see cref="MatrixLayout"/>). <b>FX</b>: Comb → Saturator →
/// Chorus → Reverb2 → Compressor, each with an on/off toggle. <b>Macros</b>: four
/// ctl.macro knobs. The audio path is stereo (L/R).
/// </summary>
public static class CerebrumModule
{
    public const string Name = "Cerebrum";
    /// <summary>
    /// A fixed Guid, so every call to Build yields a definition with the same Id, which BuildDevice
    /// also copies into SourceDefinitionId.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("cafefeed-0000-4000-8000-cafefeed0001");

    /// <summary>Number of tables in the shared factory wavetable bank.</summary>
    public static int WavetableTableCount => WavetableModules.FactoryTableNames.Count;

    /// <summary>
    /// Defaults down to DefaultFilterBRes are stored control values, not physical units; the wire
    /// scaling at each target turns them into Hz, seconds or voice counts.
    /// </summary>
    public const float DefaultOscMix = 0.5f;
    public const float DefaultFilterCutoff = 0.4f;
    public const float DefaultFilterRes = 0.18f;
    public const float DefaultFilterDrive = 0f;
    public const float DefaultEnvAmount = 0.4f;
    public const float DefaultLfoRate = 0.25f;
    public const float DefaultLfoDepth = 0.2f;
    /// <summary>
    /// One third of the dial. With the voice wires scaled 1–7 for Osc A and 2–8 for Osc B, a linear
    /// map gives 1 + 6/3 = 3 voices on A and 2 + 6/3 = 4 on B.
    /// </summary>
    public const float DefaultUnisonVoices = 1f / 3f;
    public const float DefaultUnisonDetune = 0.24f;
    public const float DefaultUnisonWidth = 0.5f;
    public const float DefaultFmRingAmount = 0.0f;
    public const float DefaultFxMix = 0.25f;
    public const float DefaultSubLevel = 0.8f;
    public const float DefaultOscAPositionBase = 0.35f;
    public const float DefaultOscBPositionBase = 0.55f;
    public const float DefaultWarpAmount = 0f;
    public const float DefaultWarpMode = 0f;
    public const float DefaultFilterBCutoff = 1f;
    public const float DefaultFilterBRes = 0.18f;
    /// <summary>Amp Env ADSR time maxima — the sweep range the wire scalings name.</summary>
    public const float AmpEnvAttackMaxSeconds = 4f;
    /// <summary>
    /// Decay and release share the 5 s ceiling; the Amp Env dial wires map their 0–1 values onto 0
    /// up to these maxima.
    /// </summary>
    public const float AmpEnvDecayMaxSeconds = 5f;
    public const float AmpEnvReleaseMaxSeconds = 5f;
    public const float DefaultLfo2RateHz = 1.7f;
    /// <summary>Filter knob ranges.</summary>
    public const float FilterCutoffMinHz = 20f;
    /// <summary>
    /// Both filters' cutoff dials are scaled onto this 20–12000 Hz span. The LFO 1, LFO 2 and env
    /// offsets are wired onto the same Filter A cutoff port with their own Hz spans.
    /// </summary>
    public const float FilterCutoffMaxHz = 12000f;
    public const float FilterResMin = 0.5f;
    public const float FilterResMax = 10f;
    public const float FilterDriveMin = 0f;
    public const float FilterDriveMax = 1f;
    /// <summary>
    /// Env Amount Gain's output is scaled to ±9000 Hz on Filter A's cutoff, well beyond the cutoff
    /// dial's own span, so a full Mod Env times a full Env Amount lands at the top of this sweep.
    /// </summary>
    public const float EnvAmountSweepHz = 9000f;
    /// <summary>Mod ranges the wire scalings name.</summary>
    public const float LfoRateMinHz = 0.05f;
    public const float LfoRateMaxHz = 8f;
    public const float FxMixMax = 0.5f;
    public const float LfoCutoffSweepHz = 1500f;
    public const float LfoPositionSwaySpan = 0.5f;
    public const float UnisonVoicesMin = 1f;
    public const float UnisonVoicesMax = 7f;
    /// <summary>
    /// Osc B's voice range sits one voice above Osc A's across the whole dial. Under a linear map
    /// the two oscillators therefore never get the same unison count from the shared Unison Voices
    /// dial.
    /// </summary>
    public const float UnisonVoicesBMin = 2f;
    public const float UnisonVoicesBMax = 8f;
    public const float UnisonDetuneMin = 0f;
    public const float UnisonDetuneMax = 50f;
    public const float FmRingAmountMax = 8f;
    public const float SubLevelMax = 1.2f;
    public const float LfoDetuneSwaySpan = 6f;
    public const float Lfo2CutoffSweepHz = 900f;
    public const float ModEnvPositionSweepSpan = 0.3f;
    public const float WarpModeMax = 4f;
    /// <summary>
    /// LFO→Cutoff Send and LFO→Cutoff Target both take this channel. That pair is how LFO 1 reaches
    /// Filter A's cutoff in this graph, so their channel values must stay equal.
    /// </summary>
    public const float LfoCutoffRouteChannel = 0f;
    /// <summary>Number of rows in <see cref="MatrixLayout"/>.</summary>
    public const int MatrixRows = 26;
    /// <summary>
    /// Used as MaxVoices on both the definition in Build and the device in BuildDevice. MatrixRows
    /// above must equal MatrixLayout's length of 26 rows; nothing in this file checks that.
    /// </summary>
    public const int DefaultVoices = 8;
    /// <summary>
    /// Each transpose dial's semitone span (±24).
    /// </summary>
    public const float TransposeSemitoneRange = 24f;
    /// <summary>
    /// The transpose dials' quantize steps — one per semitone from −24 to +24.
    /// </summary>
    private const float TransposeSteps = 49f;

    /// <summary>
    /// The mod matrix rows: (source label, destination knob name).
    /// </summary>
    public static readonly (string, string)[] MatrixLayout =
    {
        ("Velocity", "Filter Cutoff"), ("Velocity", "Warp A Amount"), ("Velocity", "FM/Ring Amount"), ("Velocity", "Osc Mix"),
        ("Key Track", "Filter Cutoff"), ("Key Track", "Osc B Position"), ("Key Track", "Warp B Amount"),
        ("Env 3", "Osc A Position"), ("Env 3", "Warp A Amount"), ("Env 3", "FM/Ring Amount"), ("Env 3", "Filter Res"), ("Env 3", "Filter Cutoff"),
        ("LFO 2", "Osc B Position"), ("LFO 2", "Warp B Amount"), ("LFO 2", "Unison Detune"), ("LFO 2", "Filter Res"),
        ("LFO 1", "Warp A Amount"), ("LFO 1", "FM/Ring Amount"),
        ("Mod Env", "Warp B Amount"), ("Amp Env", "Filter Cutoff"), ("Mod Env", "Filter B Cutoff"),
        ("LFO 2", "Filter B Cutoff"), ("LFO 1", "Filter Cutoff"),
        ("Macro 1", "Osc B Position"), ("Macro 1", "Filter Cutoff"), ("Macro 1", "Warp A Amount"),
    };

    /// <summary>
    /// Build the Cerebrum definition and wrap it as a chain device.
    /// </summary>
    public static ChainDevice BuildDevice()
    {
        // Build fills in everything, matrix wires included, before DeviceFromDefinition converts
        // it.
        ModuleDefinition definition = Build();
        ChainDevice device = ModuleRegistry.DeviceFromDefinition(definition);
        // Links the device back to the fixed DefinitionId, and sets MaxVoices on the device again
        // after conversion.
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    /// <summary>
    /// Build the Cerebrum module definition: modules, wires and mod matrix.
    /// </summary>
    public static ModuleDefinition Build()
    {
        // MaxVoices is set here as well as on the device in BuildDevice.
        var definition = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };
        // Appends to definition.Components in argument order. The helper muls created by
        // BypassStage are added to the same list directly instead, since that method sits outside
        // this scope.
        void Add(params ModuleInstance[] modules)
        {
            foreach (ModuleInstance module in modules)
            {
                definition.Components.Add(module);
            }
        }
        // Builds a Wire and appends it to definition.Wires. Null module ids are used for the
        // definition's own pitch, gate, trigger and outL/outR ports.
        void Link(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null)
            => definition.Wires.Add(Wire(from, fromPort, to, toPort, scaleMin, scaleMax));

        // Panel knobs
        ModuleInstance oscMix = Dial("Osc Mix", DefaultOscMix, 20f, 20f);
        ModuleInstance filterCutoff = Dial("Filter Cutoff", DefaultFilterCutoff, 20f, 90f);
        ModuleInstance filterRes = Dial("Filter Res", DefaultFilterRes, 20f, 160f);
        ModuleInstance filterDrive = Dial("Filter Drive", DefaultFilterDrive, 20f, 230f);
        ModuleInstance envAmount = Dial("Env Amount", DefaultEnvAmount, 20f, 300f);
        ModuleInstance lfoRate = Dial("LFO Rate", DefaultLfoRate, 20f, 370f);
        ModuleInstance lfoDepth = Dial("LFO Depth", DefaultLfoDepth, 20f, 440f);
        ModuleInstance unisonVoices = Dial("Unison Voices", DefaultUnisonVoices, 20f, 510f);
        ModuleInstance unisonDetune = Dial("Unison Detune", DefaultUnisonDetune, 20f, 580f);
        ModuleInstance unisonWidth = Dial("Unison Width", DefaultUnisonWidth, 20f, 650f);
        ModuleInstance fmRing = Dial("FM/Ring Amount", DefaultFmRingAmount, 20f, 720f);
        ModuleInstance fxMix = Dial("FX Mix", DefaultFxMix, 20f, 790f);
        ModuleInstance subLevel = Dial("Sub Level", DefaultSubLevel, 20f, 860f);
        // These thirteen panel dials emit their stored value on port out unscaled; each target
        // range comes from the ScaleMin/ScaleMax on the wires leaving them.
        Add(oscMix, filterCutoff, filterRes, filterDrive, envAmount, lfoRate, lfoDepth,
            unisonVoices, unisonDetune, unisonWidth, fmRing, fxMix, subLevel);

        // Sources
        ModuleInstance oscA = new() { ModuleTypeId = "gen.wavetable", Name = "Osc A", EditorX = 260f, EditorY = 20f, Params = { ["table"] = 4f } };
        // Table params 4, 5 and 8 match the Osc A, Osc B and Sub Table dial defaults further down,
        // which the table wires scale back to those same indices.
        ModuleInstance oscB = new() { ModuleTypeId = "gen.wavetable", Name = "Osc B", EditorX = 260f, EditorY = 130f, Params = { ["table"] = 5f } };
        // Sub's position stays at 0, because no position dial or sway is wired to it.
        ModuleInstance sub = new() { ModuleTypeId = "gen.wavetable", Name = "Sub", EditorX = 260f, EditorY = 240f, Params = { ["table"] = 8f, ["position"] = 0f } };
        // Noise has no gain module or panel knob: its level stays at 0.08, and its out feeds the
        // filter input selects directly on both sides.
        ModuleInstance noise = new() { ModuleTypeId = "gen.noise", Name = "Noise", EditorX = 260f, EditorY = 350f, Params = { ["type"] = 0f, ["level"] = 0.08f } };
        Add(oscA, oscB, sub, noise);

        // Each gain is a math.mul: port a carries the oscillator audio, port b the gain from an
        // Osc Mix wire.
        ModuleInstance oscAGainL = Mul("Osc A Gain L", 460f, 10f);
        ModuleInstance oscAGainR = Mul("Osc A Gain R", 460f, 70f);
        ModuleInstance oscBGainL = Mul("Osc B Gain L", 460f, 130f);
        ModuleInstance oscBGainR = Mul("Osc B Gain R", 460f, 190f);
        Add(oscAGainL, oscAGainR, oscBGainL, oscBGainR);
        ModuleInstance subGainL = Mul("Sub Gain L", 460f, 240f);
        ModuleInstance subGainR = Mul("Sub Gain R", 460f, 300f);
        Add(subGainL, subGainR);

        // Envelopes and filter
        ModuleInstance ampEnv = Adsr("Amp Env", 460f, 460f, 0.008f, 0.15f, 0.75f, 0.2f);
        ModuleInstance modEnv = Adsr("Mod Env", 460f, 540f, 0.01f, 0.3f, 0.3f, 0.3f);
        Add(ampEnv, modEnv);
        // Multiplies Mod Env by the Env Amount dial; the product drives Filter A's cutoff and both
        // oscillators' positions.
        ModuleInstance envAmountGain = Mul("Env Amount Gain", 620f, 540f);
        Add(envAmountGain);
        // The kind param starts at 0, and the Filter A Kind selector is wired to the same kind
        // port.
        ModuleInstance filter = new() { ModuleTypeId = "fx.multifilter", Name = "Filter", EditorX = 700f, EditorY = 150f, Params = { ["kind"] = 0f } };
        Add(filter);
        ModuleInstance ampGainL = Mul("Amp Gain L", 860f, 120f);
        ModuleInstance ampGainR = Mul("Amp Gain R", 860f, 220f);
        Add(ampGainL, ampGainR);

        // LFOs
        ModuleInstance lfo1 = new() { ModuleTypeId = "mod.lfo", Name = "LFO 1", EditorX = 260f, EditorY = 460f, Params = { ["wave"] = 0f, ["sync"] = 0f } };
        Add(lfo1);
        // The LFO Depth dial scales LFO 1 here and LFO 2 in LFO 2 Depth Gain, so one knob sets
        // both depths.
        ModuleInstance lfoDepthGain = Mul("LFO Depth Gain", 400f, 460f);
        Add(lfoDepthGain);
        // Both modules use LfoCutoffRouteChannel; the target is placed near the filter, and its
        // output carries the ±1500 Hz scaling.
        ModuleInstance lfoCutoffSend = new() { ModuleTypeId = "route.send", Name = "LFO→Cutoff Send", EditorX = 400f, EditorY = 510f, Params = { ["channel"] = LfoCutoffRouteChannel } };
        ModuleInstance lfoCutoffTarget = new() { ModuleTypeId = "route.target", Name = "LFO→Cutoff Target", EditorX = 700f, EditorY = 250f, Params = { ["channel"] = LfoCutoffRouteChannel } };
        Add(lfoCutoffSend, lfoCutoffTarget);
        ModuleInstance lfo2 = new() { ModuleTypeId = "mod.lfo", Name = "LFO 2", EditorX = 260f, EditorY = 560f, Params = { ["wave"] = 0f, ["sync"] = 0f } };
        Add(lfo2);
        // LFO 2 has no panel rate knob. This constant is wired to its rate port without scaling,
        // so 1.7 reaches the rate input unchanged.
        ModuleInstance lfo2Rate = new() { ModuleTypeId = "math.const", Name = "LFO 2 Rate", EditorX = 140f, EditorY = 560f, Params = { ["value"] = DefaultLfo2RateHz } };
        Add(lfo2Rate);
        ModuleInstance lfo2DepthGain = Mul("LFO 2 Depth Gain", 400f, 560f);
        Add(lfo2DepthGain);

        // Effects
        ModuleInstance comb = new()
        {
            ModuleTypeId = "fx.comb", Name = "Comb", EditorX = 1020f, EditorY = 150f,
            Params = { ["delayMs"] = 4f, ["feedback"] = 0.3f, ["feedforward"] = 0.15f, ["polarity"] = 0f, ["mix"] = 0.12f },
        };
        ModuleInstance saturator = new()
        {
            ModuleTypeId = "fx.saturator", Name = "Saturator", EditorX = 1180f, EditorY = 150f,
            Params = { ["drive"] = 0.15f, ["character"] = 1f, ["mix"] = 0.35f },
        };
        // Chorus keeps its module type's default params. Its mix comes from the FX Mix dial, which
        // is wired to no other effect.
        ModuleInstance chorus = new() { ModuleTypeId = "fx.chorus", Name = "Chorus", EditorX = 1340f, EditorY = 150f };
        ModuleInstance reverb = new()
        {
            ModuleTypeId = "fx.reverb2", Name = "Reverb2", EditorX = 1500f, EditorY = 150f,
            Params = { ["size"] = 0.4f, ["damping"] = 0.6f, ["mix"] = 0.1f },
        };
        ModuleInstance compressor = new()
        {
            ModuleTypeId = "fx.compressor", Name = "Compressor", EditorX = 1660f, EditorY = 150f,
            Params = { ["threshold"] = -12f, ["ratio"] = 3f, ["attack"] = 0.005f, ["release"] = 0.15f, ["makeup"] = 1.2f },
        };
        Add(comb, saturator, chorus, reverb, compressor);

        // Env 3 gets gate, trigger and curve wires, but its output is wired nowhere here; it acts
        // only through the MatrixLayout rows whose source is Env 3.
        ModuleInstance env3 = Adsr("Env 3", 460f, 620f, 0.01f, 0.4f, 0.2f, 0.4f);
        Add(env3);

        // Position dials go unscaled to the oscillators' position ports, where LFO 1 (±0.5) and
        // the env product (±0.3) are wired in beside them.
        ModuleInstance oscAPosition = Dial("Osc A Position", DefaultOscAPositionBase, 140f, 20f);
        ModuleInstance oscBPosition = Dial("Osc B Position", DefaultOscBPositionBase, 140f, 130f);
        ModuleInstance warpAAmount = Dial("Warp A Amount", DefaultWarpAmount, 140f, 60f);
        ModuleInstance warpBAmount = Dial("Warp B Amount", DefaultWarpAmount, 140f, 170f);
        Add(oscAPosition, oscBPosition, warpAAmount, warpBAmount);
        // Five-step selectors wired unscaled to each oscillator's warp port.
        ModuleInstance warpAMode = Selector("Warp A Mode", DefaultWarpMode, 5, 20f, 60f);
        ModuleInstance warpBMode = Selector("Warp B Mode", DefaultWarpMode, 5, 20f, 170f);
        Add(warpAMode, warpBMode);

        // Every effect starts on (1), so by default each BypassStage passes only its wet path.
        ModuleInstance combOn = Toggle("Comb On", 1f, 1020f, 90f);
        ModuleInstance saturatorOn = Toggle("Saturator On", 1f, 1180f, 90f);
        ModuleInstance chorusOn = Toggle("Chorus On", 1f, 1340f, 90f);
        ModuleInstance reverbOn = Toggle("Reverb On", 1f, 1500f, 90f);
        ModuleInstance compOn = Toggle("Comp On", 1f, 1660f, 90f);
        Add(combOn, saturatorOn, chorusOn, reverbOn, compOn);

        ModuleInstance filterB = new() { ModuleTypeId = "fx.multifilter", Name = "Filter B", EditorX = 700f, EditorY = 330f, Params = { ["kind"] = 0f } };
        Add(filterB);
        // Four-step selectors, each wired unscaled to its filter's kind port.
        ModuleInstance filterAKind = Selector("Filter A Kind", 0f, 4, 700f, 90f);
        ModuleInstance filterBKind = Selector("Filter B Kind", 0f, 4, 700f, 270f);
        Add(filterAKind, filterBKind);
        ModuleInstance filterBCutoff = Dial("Filter B Cutoff", DefaultFilterBCutoff, 620f, 330f);
        ModuleInstance filterBRes = Dial("Filter B Res", DefaultFilterBRes, 620f, 400f);
        ModuleInstance filterBDrive = Dial("Filter B Drive", 0f, 620f, 470f);
        Add(filterBCutoff, filterBRes, filterBDrive);

        // Filter routing: 0 = A into B, 1 = A and B in parallel, 2 = Osc A/Sub through A, Osc B/Noise through B.
        ModuleInstance filterRouting = Selector("Filter Routing", 0f, 3, 780f, 30f);
        Add(filterRouting);
        // One math.select3 per side at each junction. The shared Filter Routing value on index
        // picks in0, in1 or in2, so the three routing modes are three wirings of the same filters.
        ModuleInstance filterAInL = Select3("Filter A In Select L", 780f, 150f);
        ModuleInstance filterAInR = Select3("Filter A In Select R", 780f, 190f);
        ModuleInstance filterBInL = Select3("Filter B In Select L", 780f, 330f);
        ModuleInstance filterBInR = Select3("Filter B In Select R", 780f, 370f);
        ModuleInstance filterOutL = Select3("Filter Out Select L", 940f, 150f);
        ModuleInstance filterOutR = Select3("Filter Out Select R", 940f, 190f);
        Add(filterAInL, filterAInR, filterBInL, filterBInR, filterOutL, filterOutR);

        // Macros get no wires here; they can only act through matrix rows, and MatrixLayout names
        // Macro 1 alone.
        Add(Macro("Macro 1", 1120f, 20f), Macro("Macro 2", 1120f, 90f), Macro("Macro 3", 1120f, 160f), Macro("Macro 4", 1120f, 230f));

        // Curves rest at 0.5, which the −1..1 curve wires place at the midpoint 0.
        ModuleInstance ampEnvCurve = Dial("Amp Env Curve", 0.5f, 460f, 420f);
        ModuleInstance modEnvCurve = Dial("Mod Env Curve", 0.5f, 460f, 500f);
        ModuleInstance env3Curve = Dial("Env 3 Curve", 0.5f, 460f, 690f);
        Add(ampEnvCurve, modEnvCurve, env3Curve);
        // At rest 0, the −1..127 wtSource scaling puts these slots at the low end, −1.
        ModuleInstance oscABankSlot = Dial("Osc A Wave Bank Slot", 0f, 260f, 70f);
        ModuleInstance oscBBankSlot = Dial("Osc B Wave Bank Slot", 0f, 260f, 180f);
        Add(oscABankSlot, oscBBankSlot);
        // Under linear 0–4 s and 0–5 s wires these rest values give 0.008 s attack, 0.15 s decay
        // and 0.2 s release, with sustain 0.75 on a 0–1 wire. Those are the same numbers the Amp
        // Env Adsr was built with.
        ModuleInstance ampAttack = Dial("Amp Env Attack", 0.002f, 780f, 460f);
        ModuleInstance ampDecay = Dial("Amp Env Decay", 0.03f, 780f, 530f);
        ModuleInstance ampSustain = Dial("Amp Env Sustain", 0.75f, 780f, 600f);
        ModuleInstance ampRelease = Dial("Amp Env Release", 0.04f, 780f, 670f);
        Add(ampAttack, ampDecay, ampSustain, ampRelease);
        // Four-step selectors wired unscaled to wtMode.
        ModuleInstance oscABankRead = Selector("Osc A Wave Bank Read", 0f, 4, 260f, 290f);
        ModuleInstance oscBBankRead = Selector("Osc B Wave Bank Read", 0f, 4, 260f, 400f);
        Add(oscABankRead, oscBBankRead);
        // The dials rest at 0.5; Semitones changes only how they are displayed.
        ModuleInstance oscATranspose = Semitones(Dial("Osc A Transpose", 0.5f, 260f, 510f));
        ModuleInstance oscBTranspose = Semitones(Dial("Osc B Transpose", 0.5f, 260f, 620f));
        ModuleInstance subTranspose = Semitones(Dial("Sub Transpose", 0.5f, 260f, 730f));
        Add(oscATranspose, oscBTranspose, subTranspose);
        // 49 steps give the dial's 0–1 range one level per semitone. The middle level, reached
        // from the 0.5 rest value, maps through the ±24 pitch wire to 0 st.
        ModuleInstance oscATransposeSteps = Quantize("Osc A Transpose Steps", TransposeSteps, 195f, 510f);
        ModuleInstance oscBTransposeSteps = Quantize("Osc B Transpose Steps", TransposeSteps, 195f, 620f);
        ModuleInstance subTransposeSteps = Quantize("Sub Transpose Steps", TransposeSteps, 195f, 730f);
        Add(oscATransposeSteps, oscBTransposeSteps, subTransposeSteps);
        // The default is the table index divided by the last index, so the 0..(count−1) table wire
        // returns that index. For example, with 10 tables, 4/9 × 9 = 4.
        ModuleInstance oscATable = NamesTables(Dial("Osc A Table", 4f / (WavetableTableCount - 1), 130f, 20f));
        ModuleInstance oscBTable = NamesTables(Dial("Osc B Table", 5f / (WavetableTableCount - 1), 130f, 130f));
        ModuleInstance subTable = NamesTables(Dial("Sub Table", 8f / (WavetableTableCount - 1), 130f, 240f));
        Add(oscATable, oscBTable, subTable);

        // Pitch and transpose
        Link(null, "pitch", oscA.Id, "pitch");
        // Osc A takes pitch unscaled. Osc B's scaling offsets both ends by the same 0.07, and
        // Sub's by the same −12, so each keeps a span 127 wide.
        Link(null, "pitch", oscB.Id, "pitch", 0.07f, 127.07f);
        Link(null, "pitch", sub.Id, "pitch", -12f, 115f);
        // Transpose path: dial, then quantize, then a ±24 scaled wire onto the same pitch port the
        // note pitch feeds.
        Link(oscATranspose.Id, "out", oscATransposeSteps.Id, "in");
        Link(oscBTranspose.Id, "out", oscBTransposeSteps.Id, "in");
        Link(subTranspose.Id, "out", subTransposeSteps.Id, "in");
        Link(oscATransposeSteps.Id, "out", oscA.Id, "pitch", -TransposeSemitoneRange, TransposeSemitoneRange);
        Link(oscBTransposeSteps.Id, "out", oscB.Id, "pitch", -TransposeSemitoneRange, TransposeSemitoneRange);
        Link(subTransposeSteps.Id, "out", sub.Id, "pitch", -TransposeSemitoneRange, TransposeSemitoneRange);

        // Envelope gates
        Link(null, "gate", ampEnv.Id, "gate");
        // All three envelopes take both gate and trigger from the definition's ports, so they
        // follow the same note events.
        Link(null, "trigger", ampEnv.Id, "trigger");
        Link(null, "gate", modEnv.Id, "gate");
        Link(null, "trigger", modEnv.Id, "trigger");
        Link(null, "gate", env3.Id, "gate");
        Link(null, "trigger", env3.Id, "trigger");

        // Wavetable selection
        Link(oscABankSlot.Id, "out", oscA.Id, "wtSource", -1f, 127f);
        Link(oscBBankSlot.Id, "out", oscB.Id, "wtSource", -1f, 127f);
        Link(oscABankRead.Id, "out", oscA.Id, "wtMode");
        Link(oscBBankRead.Id, "out", oscB.Id, "wtMode");
        // These wires and the table dial defaults must agree on WavetableTableCount: the default
        // divides by count−1 and this wire scales back by it.
        Link(oscATable.Id, "out", oscA.Id, "table", 0f, WavetableTableCount - 1f);
        Link(oscBTable.Id, "out", oscB.Id, "table", 0f, WavetableTableCount - 1f);
        Link(subTable.Id, "out", sub.Id, "table", 0f, WavetableTableCount - 1f);

        // Amp Env times and envelope curves
        Link(ampAttack.Id, "out", ampEnv.Id, "attack", 0f, AmpEnvAttackMaxSeconds);
        Link(ampDecay.Id, "out", ampEnv.Id, "decay", 0f, AmpEnvDecayMaxSeconds);
        Link(ampSustain.Id, "out", ampEnv.Id, "sustain", 0f, 1f);
        Link(ampRelease.Id, "out", ampEnv.Id, "release", 0f, AmpEnvReleaseMaxSeconds);
        // All three envelopes get the same −1..1 curve span.
        Link(ampEnvCurve.Id, "out", ampEnv.Id, "curve", -1f, 1f);
        Link(modEnvCurve.Id, "out", modEnv.Id, "curve", -1f, 1f);
        Link(env3Curve.Id, "out", env3.Id, "curve", -1f, 1f);

        // Unison, warp, FM, position
        Link(unisonVoices.Id, "out", oscA.Id, "voices", UnisonVoicesMin, UnisonVoicesMax);
        // Osc B takes the same Unison Voices dial as Osc A, over a range one voice higher.
        Link(unisonVoices.Id, "out", oscB.Id, "voices", UnisonVoicesBMin, UnisonVoicesBMax);
        Link(unisonDetune.Id, "out", oscA.Id, "detune", UnisonDetuneMin, UnisonDetuneMax);
        // Osc B takes the same detune span as Osc A; LFO 1 adds its ±6 sway on separate wires.
        Link(unisonDetune.Id, "out", oscB.Id, "detune", UnisonDetuneMin, UnisonDetuneMax);
        Link(unisonWidth.Id, "out", oscA.Id, "stereoSpread", 0f, 1f);
        Link(unisonWidth.Id, "out", oscB.Id, "stereoSpread", 0f, 1f);
        Link(warpAMode.Id, "out", oscA.Id, "warp");
        Link(warpBMode.Id, "out", oscB.Id, "warp");
        Link(warpAAmount.Id, "out", oscA.Id, "warpAmount", 0f, 1f);
        Link(warpBAmount.Id, "out", oscB.Id, "warpAmount", 0f, 1f);
        // Osc B's mono out is Osc A's only FM input. Its depth is FM/Ring Amount scaled 0–8, so at
        // the default 0 that input has no depth.
        Link(oscB.Id, "out", oscA.Id, "fmIn");
        Link(fmRing.Id, "out", oscA.Id, "fmAmount", 0f, FmRingAmountMax);
        Link(oscAPosition.Id, "out", oscA.Id, "position");
        Link(oscBPosition.Id, "out", oscB.Id, "position");

        // LFO 1
        Link(lfoRate.Id, "out", lfo1.Id, "rate", LfoRateMinHz, LfoRateMaxHz);
        // LFO 1 path: rate dial scaled 0.05–8 Hz, then times LFO Depth, then out to positions,
        // detune and, via the send, Filter A cutoff.
        Link(lfo1.Id, "out", lfoDepthGain.Id, "a");
        Link(lfoDepth.Id, "out", lfoDepthGain.Id, "b");
        // The depth product sways both positions by up to ±0.5 around their base dials.
        Link(lfoDepthGain.Id, "out", oscA.Id, "position", -LfoPositionSwaySpan, LfoPositionSwaySpan);
        Link(lfoDepthGain.Id, "out", oscB.Id, "position", -LfoPositionSwaySpan, LfoPositionSwaySpan);
        // Cutoff is reached through the send/target pair, not a direct wire. The target's output
        // is what carries the ±1500 Hz scaling.
        Link(lfoDepthGain.Id, "out", lfoCutoffSend.Id, "in");
        Link(lfoCutoffTarget.Id, "out", filter.Id, "cutoff", -LfoCutoffSweepHz, LfoCutoffSweepHz);
        // Detune sway of ±6 on top of Unison Detune's 0–50 base, for both oscillators.
        Link(lfoDepthGain.Id, "out", oscA.Id, "detune", -LfoDetuneSwaySpan, LfoDetuneSwaySpan);
        Link(lfoDepthGain.Id, "out", oscB.Id, "detune", -LfoDetuneSwaySpan, LfoDetuneSwaySpan);

        // LFO 2
        Link(lfo2Rate.Id, "out", lfo2.Id, "rate");
        Link(lfo2.Id, "out", lfo2DepthGain.Id, "a");
        // The same LFO Depth dial as LFO 1, so both LFOs deepen together.
        Link(lfoDepth.Id, "out", lfo2DepthGain.Id, "b");
        // LFO 2 reaches only Filter A's cutoff here, with ±900 Hz.
        Link(lfo2DepthGain.Id, "out", filter.Id, "cutoff", -Lfo2CutoffSweepHz, Lfo2CutoffSweepHz);

        // Oscillator mix and sub level
        Link(oscA.Id, "outL", oscAGainL.Id, "a");
        // The reversed 1→0 scaling, against Osc B's 0→1, turns one dial into a crossfade. At the
        // 0.5 default both sides get 0.5; at 0.25, Osc A gets 0.75 and Osc B 0.25 under a linear
        // map.
        Link(oscMix.Id, "out", oscAGainL.Id, "b", 1f, 0f);
        Link(oscA.Id, "outR", oscAGainR.Id, "a");
        Link(oscMix.Id, "out", oscAGainR.Id, "b", 1f, 0f);
        Link(oscB.Id, "outL", oscBGainL.Id, "a");
        Link(oscMix.Id, "out", oscBGainL.Id, "b", 0f, 1f);
        Link(oscB.Id, "outR", oscBGainR.Id, "a");
        Link(oscMix.Id, "out", oscBGainR.Id, "b", 0f, 1f);
        // Sub is read from its single out port into both the L and R gains. Its level wires scale
        // the dial 0–1.2, so the 0.8 rest value gives 0.96 if linear.
        Link(sub.Id, "out", subGainL.Id, "a");
        Link(subLevel.Id, "out", subGainL.Id, "b", 0f, SubLevelMax);
        Link(sub.Id, "out", subGainR.Id, "a");
        Link(subLevel.Id, "out", subGainR.Id, "b", 0f, SubLevelMax);

        // Filter routing
        foreach (ModuleInstance select in new[] { filterAInL, filterAInR, filterBInL, filterBInR, filterOutL, filterOutR })
        {
            // All six selects follow the same routing value, keeping L and R and the input and
            // output selects in one mode.
            Link(filterRouting.Id, "out", select.Id, "index");
        }
        // Routing 0 and 1: in0 and in1 each get all four sources, Noise included.
        foreach (ModuleInstance source in new[] { oscAGainL, oscBGainL, subGainL, noise })
        {
            Link(source.Id, "out", filterAInL.Id, "in0");
            Link(source.Id, "out", filterAInL.Id, "in1");
        }
        foreach (ModuleInstance source in new[] { oscAGainR, oscBGainR, subGainR, noise })
        {
            Link(source.Id, "out", filterAInR.Id, "in0");
            Link(source.Id, "out", filterAInR.Id, "in1");
        }
        // Routing 2: Filter A's in2 gets only Osc A and Sub.
        Link(oscAGainL.Id, "out", filterAInL.Id, "in2");
        Link(subGainL.Id, "out", filterAInL.Id, "in2");
        Link(oscAGainR.Id, "out", filterAInR.Id, "in2");
        Link(subGainR.Id, "out", filterAInR.Id, "in2");
        Link(filterAInL.Id, "out", filter.Id, "inL");
        Link(filterAInR.Id, "out", filter.Id, "inR");
        // Routing 0 (serial): Filter B's in0 is Filter A's output.
        Link(filter.Id, "outL", filterBInL.Id, "in0");
        Link(filter.Id, "outR", filterBInR.Id, "in0");
        // Routing 1 (parallel): Filter B's in1 gets the same four raw sources as Filter A.
        foreach (ModuleInstance source in new[] { oscAGainL, oscBGainL, subGainL, noise })
        {
            Link(source.Id, "out", filterBInL.Id, "in1");
        }
        foreach (ModuleInstance source in new[] { oscAGainR, oscBGainR, subGainR, noise })
        {
            Link(source.Id, "out", filterBInR.Id, "in1");
        }
        // Routing 2: Filter B's in2 gets only Osc B and Noise.
        Link(oscBGainL.Id, "out", filterBInL.Id, "in2");
        Link(noise.Id, "out", filterBInL.Id, "in2");
        Link(oscBGainR.Id, "out", filterBInR.Id, "in2");
        Link(noise.Id, "out", filterBInR.Id, "in2");
        Link(filterBInL.Id, "out", filterB.Id, "inL");
        Link(filterBInR.Id, "out", filterB.Id, "inR");
        // Routing 0 output: Filter B alone, which already carries Filter A's result.
        Link(filterB.Id, "outL", filterOutL.Id, "in0");
        Link(filterB.Id, "outR", filterOutR.Id, "in0");
        // Routing 1 output: both filters, each scaled to ±0.6, unlike the unscaled routing 2
        // output below.
        Link(filter.Id, "outL", filterOutL.Id, "in1", -0.6f, 0.6f);
        Link(filterB.Id, "outL", filterOutL.Id, "in1", -0.6f, 0.6f);
        Link(filter.Id, "outR", filterOutR.Id, "in1", -0.6f, 0.6f);
        Link(filterB.Id, "outR", filterOutR.Id, "in1", -0.6f, 0.6f);
        // Routing 2 output: both filters unscaled, since each one handles a different subset of
        // the sources.
        Link(filter.Id, "outL", filterOutL.Id, "in2");
        Link(filterB.Id, "outL", filterOutL.Id, "in2");
        Link(filter.Id, "outR", filterOutR.Id, "in2");
        Link(filterB.Id, "outR", filterOutR.Id, "in2");

        // Filter controls
        Link(filterAKind.Id, "out", filter.Id, "kind");
        // Filter B has no LFO or env wires of its own here. MatrixLayout's Mod Env and LFO 2 rows
        // name its cutoff dial.
        Link(filterBKind.Id, "out", filterB.Id, "kind");
        Link(filterBCutoff.Id, "out", filterB.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz);
        Link(filterBRes.Id, "out", filterB.Id, "resonance", FilterResMin, FilterResMax);
        Link(filterBDrive.Id, "out", filterB.Id, "drive", FilterDriveMin, FilterDriveMax);
        // Filter A's cutoff port gathers this base together with LFO 1 (±1500 Hz), LFO 2 (±900 Hz)
        // and the env product (±9000 Hz).
        Link(filterCutoff.Id, "out", filter.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz);
        Link(modEnv.Id, "out", envAmountGain.Id, "a");
        Link(envAmount.Id, "out", envAmountGain.Id, "b");
        Link(envAmountGain.Id, "out", filter.Id, "cutoff", -EnvAmountSweepHz, EnvAmountSweepHz);
        Link(filterRes.Id, "out", filter.Id, "resonance", FilterResMin, FilterResMax);
        Link(filterDrive.Id, "out", filter.Id, "drive", FilterDriveMin, FilterDriveMax);
        // The env product also sways both positions by ±0.3, so Env Amount changes timbre as well
        // as cutoff.
        Link(envAmountGain.Id, "out", oscA.Id, "position", -ModEnvPositionSweepSpan, ModEnvPositionSweepSpan);
        Link(envAmountGain.Id, "out", oscB.Id, "position", -ModEnvPositionSweepSpan, ModEnvPositionSweepSpan);

        // Amp envelope
        Link(filterOutL.Id, "out", ampGainL.Id, "a");
        // Amp Env multiplies the routed filter output on each side, before any effect.
        Link(ampEnv.Id, "out", ampGainL.Id, "b");
        Link(filterOutR.Id, "out", ampGainR.Id, "a");
        Link(ampEnv.Id, "out", ampGainR.Id, "b");

        // Effects chain
        List<(Guid, string)> signalL = new() { (ampGainL.Id, "out") };
        // Each list holds every (module, port) currently carrying that side's signal. They start
        // with one entry, and each BypassStage replaces them with two.
        List<(Guid, string)> signalR = new() { (ampGainR.Id, "out") };
        // The order of these calls is the effect order, because each stage reads the lists the
        // previous one left.
        BypassStage(definition, comb, combOn, "inL", "inR", "outL", "outR", ref signalL, ref signalR, 1020f);
        BypassStage(definition, saturator, saturatorOn, "inL", "inR", "outL", "outR", ref signalL, ref signalR, 1180f);
        // FX Mix drives the chorus mix, scaled 0–0.5.
        Link(fxMix.Id, "out", chorus.Id, "mix", 0f, FxMixMax);
        BypassStage(definition, chorus, chorusOn, "inL", "inR", "outL", "outR", ref signalL, ref signalR, 1340f);
        BypassStage(definition, reverb, reverbOn, "inL", "inR", "outL", "outR", ref signalL, ref signalR, 1500f);
        BypassStage(definition, compressor, compOn, "inL", "inR", "outL", "outR", ref signalL, ref signalR, 1660f);

        // Output level
        ModuleInstance outputLevel = Dial("Output Level", 0.7f, 1820f, 120f);
        Add(outputLevel);
        // After the compressor stage, the lists hold that stage's dry and wet mul outputs.
        ModuleInstance outputGainL = Mul("Output Gain L", 1820f, 220f);
        ModuleInstance outputGainR = Mul("Output Gain R", 1820f, 320f);
        Add(outputGainL, outputGainR);
        // Both list entries, dry and wet, are wired into the output gain's a port.
        foreach ((Guid id, string port) in signalL)
        {
            Link(id, port, outputGainL.Id, "a");
        }
        foreach ((Guid id, string port) in signalR)
        {
            Link(id, port, outputGainR.Id, "a");
        }
        // Output Level goes in unscaled, so its 0.7 rest value is the final gain.
        Link(outputLevel.Id, "out", outputGainL.Id, "b");
        Link(outputLevel.Id, "out", outputGainR.Id, "b");
        // A null destination targets the definition's own outL/outR ports.
        Link(outputGainL.Id, "out", null, "outL");
        Link(outputGainR.Id, "out", null, "outR");

        // Called last because BuildMatrix reads definition.Components for sources, so every
        // module, including BypassStage's muls, must already be present. The keys must match
        // MatrixLayout's destination names exactly under ordinal comparison.
        BuildMatrix(definition, new Dictionary<string, ModuleInstance>(StringComparer.Ordinal)
        {
            ["Osc Mix"] = oscMix, ["Filter Cutoff"] = filterCutoff, ["Filter Res"] = filterRes,
            ["Unison Detune"] = unisonDetune, ["FM/Ring Amount"] = fmRing,
            ["Osc A Position"] = oscAPosition, ["Osc B Position"] = oscBPosition,
            ["Warp A Amount"] = warpAAmount, ["Warp B Amount"] = warpBAmount,
            ["Filter B Cutoff"] = filterBCutoff,
        });
        return definition;
    }

    /// <summary>
    /// Attach every <see cref="MatrixLayout"/> row whose source and destination both exist.
    /// </summary>
    private static void BuildMatrix(ModuleDefinition definition, Dictionary<string, ModuleInstance> destinations)
    {
        // Ordinal keys, matching the ordinal comparison of the destination map.
        var sources = new Dictionary<string, ModMatrixMath.Source>(StringComparer.Ordinal);
        foreach (ModMatrixMath.Source found in ModMatrixMath.Sources(definition.Components))
        {
            // If labels collide, the last source found wins.
            sources[found.Label] = found;
        }
        foreach ((string sourceLabel, string destinationName) in MatrixLayout)
        {
            // Rows missing either side are skipped without error. Build passes all ten destination
            // names MatrixLayout uses, so only an unfound source label drops a row.
            if (sources.TryGetValue(sourceLabel, out ModMatrixMath.Source source)
                && destinations.TryGetValue(destinationName, out ModuleInstance? destination))
            {
                ModMatrixMath.Attach(definition.Components, definition.Wires, source, destination, null, 0f);
            }
        }
    }

    /// <summary>
    /// Insert an effect stage with a dry/wet crossfade driven by its on/off toggle, and
    /// advance the L/R signal lists to the stage's outputs.
    /// </summary>
    private static void BypassStage(ModuleDefinition definition, ModuleInstance stage, ModuleInstance enable,
        string inL, string inR, string outL, string outR,
        ref List<(Guid, string)> signalL, ref List<(Guid, string)> signalR, float editorX)
    {
        // Falls back to "FX" for a blank stage name, so the helper muls still get labels.
        string label = string.IsNullOrWhiteSpace(stage.Name) ? "FX" : stage.Name;
        // Four helper muls per stage. EditorX follows the caller's value, while EditorY is fixed
        // at 220–370 for every stage.
        ModuleInstance dryL = Mul(label + " Dry L", editorX, 220f);
        ModuleInstance dryR = Mul(label + " Dry R", editorX, 270f);
        ModuleInstance wetL = Mul(label + " Wet L", editorX, 320f);
        ModuleInstance wetR = Mul(label + " Wet R", editorX, 370f);
        definition.Components.Add(dryL);
        definition.Components.Add(dryR);
        definition.Components.Add(wetL);
        definition.Components.Add(wetR);
        // Every entry of the incoming list feeds both the stage input and the dry mul. A two-entry
        // list from the previous stage therefore arrives as two wires on each port.
        foreach ((Guid id, string port) in signalL)
        {
            definition.Wires.Add(Wire(id, port, stage.Id, inL));
            definition.Wires.Add(Wire(id, port, dryL.Id, "a"));
        }
        foreach ((Guid id, string port) in signalR)
        {
            definition.Wires.Add(Wire(id, port, stage.Id, inR));
            definition.Wires.Add(Wire(id, port, dryR.Id, "a"));
        }
        // The toggle feeds dry with 1→0 and wet with 0→1 scaling. On (1) gives dry 0 and wet 1,
        // off (0) gives dry 1 and wet 0, and values in between crossfade.
        definition.Wires.Add(Wire(enable.Id, "out", dryL.Id, "b", 1f, 0f));
        definition.Wires.Add(Wire(enable.Id, "out", dryR.Id, "b", 1f, 0f));
        definition.Wires.Add(Wire(stage.Id, outL, wetL.Id, "a"));
        definition.Wires.Add(Wire(stage.Id, outR, wetR.Id, "a"));
        // Wet gains take the same toggle as the dry ones, so one toggle controls both sides.
        definition.Wires.Add(Wire(enable.Id, "out", wetL.Id, "b", 0f, 1f));
        definition.Wires.Add(Wire(enable.Id, "out", wetR.Id, "b", 0f, 1f));
        // Replaces the caller's lists through ref, so the next stage reads this stage's dry and
        // wet outputs.
        signalL = new List<(Guid, string)> { (dryL.Id, "out"), (wetL.Id, "out") };
        signalR = new List<(Guid, string)> { (dryR.Id, "out"), (wetR.Id, "out") };
    }

    /// <summary>
    /// Build the <c>math.quantize</c> module that snaps a transpose dial to whole semitones.
    /// </summary>
    private static ModuleInstance Quantize(string name, float steps, float x, float y) => new()
    {
        ModuleTypeId = "math.quantize", Name = name, EditorX = x, EditorY = y,
        Params = { ["steps"] = steps },
    };

    /// <summary>
    /// Make a transpose <c>ctl.dial</c> display signed whole SEMITONES; the stored
    /// 0–1 value and its wire stay untouched.
    /// </summary>
    private static ModuleInstance Semitones(ModuleInstance dial)
    {
        // Sets display fields only; the stored value and its wire to quantize still work in 0–1.
        dial.DisplayMin = -TransposeSemitoneRange;
        dial.DisplayMax = TransposeSemitoneRange; dial.DisplayUnit = " st"; dial.DisplayDecimals = 0;
        dial.DisplaySigned = true;
        return dial;
    }

    /// <summary>
    /// Make a table <c>ctl.dial</c> name its steps by the shared bank's table names.
    /// </summary>
    private static ModuleInstance NamesTables(ModuleInstance dial)
    {
        // Copies the factory names into a new list, so edits to this dial's choices leave the
        // shared bank's list unchanged.
        dial.DisplayChoices = new List<string>(WavetableModules.FactoryTableNames);
        return dial;
    }

    /// <summary>
    /// Build a <c>ctl.dial</c> module.
    /// </summary>
    private static ModuleInstance Dial(string name, float value, float x, float y) => new()
    {
        ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y,
        Params = { ["value"] = value },
    };

    /// <summary>
    /// Build a <c>ctl.macro</c> module at rest value 0.
    /// </summary>
    private static ModuleInstance Macro(string name, float x, float y) => new()
    {
        ModuleTypeId = "ctl.macro", Name = name, EditorX = x, EditorY = y,
        Params = { ["value"] = 0f },
    };

    /// <summary>
    /// Toggle — on/off GATE into the in-graph bypass blocks.
    /// </summary>
    private static ModuleInstance Toggle(string name, float value, float x, float y) => new()
    {
        ModuleTypeId = "ctl.toggle", Name = name, EditorX = x, EditorY = y,
        Params = { ["value"] = value },
    };

    /// <summary>
    /// Build a <c>ctl.selector</c> module with the given step count.
    /// </summary>
    private static ModuleInstance Selector(string name, float value, int steps, float x, float y) => new()
    {
        ModuleTypeId = "ctl.selector", Name = name, EditorX = x, EditorY = y,
        Params = { ["value"] = value, ["count"] = steps },
    };

    /// <summary>
    /// Build a <c>math.mul</c> module.
    /// </summary>
    private static ModuleInstance Mul(string name, float x, float y) => new()
    {
        ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y,
    };

    /// <summary>
    /// Build a <c>math.select3</c> module.
    /// </summary>
    private static ModuleInstance Select3(string name, float x, float y) => new()
    {
        ModuleTypeId = "math.select3", Name = name, EditorX = x, EditorY = y,
    };

    /// <summary>
    /// Build an <c>env.adsr</c> module.
    /// </summary>
    private static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release) => new()
    {
        ModuleTypeId = "env.adsr", Name = name, EditorX = x, EditorY = y,
        Params = { ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain, ["release"] = release },
    };

    /// <summary>
    /// Build a wire, optionally with a layout-time sweep scaling.
    /// </summary>
    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null) => new()
    {
        FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort,
        ScaleMin = scaleMin, ScaleMax = scaleMax,
    };
}
