/*
 * Builds the Rat 030 voice as a module graph and exposes it either as a ModuleDefinition or as a
 * chain device. Build first creates every component (dials and selectors for the panel, then
 * glide, wavetable, quantizer, envelopes, ladder filter, VCA, saturator, beat clock and delay),
 * then adds the wires that join them, each optionally scaled to a range. Shared velocity, warp,
 * click and noise parts from SynthVoiceParts are appended afterwards, and StoreModuleFaces.Mark
 * runs last on the finished graph. BuildDevice wraps Build for callers that need a device rather
 * than a definition.
 */
using System;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A single monophonic RAT-style synth voice: wavetable oscillator, diode-ladder filter,
/// drive stage and tempo-synced delay. Each knob carries a display range and unit.
/// </summary>
public static class Rat030Module
{
    /// <summary>
    /// Fixed identifier, so every call to Build yields a definition with the same Id, and
    /// BuildDevice copies it into SourceDefinitionId.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("0303ac1d-1000-4000-8000-000000000001");

    public const string Name = "Rat 030";

    /// <summary>The voice is monophonic.</summary>
    public const int DefaultVoices = 1;

    // Wavetable address of the single analog-saw source.
    public const float TableAnalogSaw = 4.0f;

    public const float TablePulseWidth = 1.0f;

    /// <summary>
    /// Tuning wire range in semitones, matching the Tuning dial's -2 to 2 display.
    /// </summary>
    public const float TuningSemis = 2.0f;
    /// <summary>
    /// Shared by the Cut Off Freq dial default, its display and its wire to the ladder, so changing
    /// these keeps all three consistent.
    /// </summary>
    public const float CutoffMinHz = 80.0f;
    public const float CutoffMaxHz = 6000.0f;
    public const float EnvSweepHz = 5000.0f;
    public const float AccentSweepHz = 4000.0f;
    public const float LadderDriveRest = 0.15f;
    public const float AccentDrive = 0.05f;
    public const float DecayMinSeconds = 0.2f;
    public const float DecayMaxSeconds = 2.0f;
    public const float AccentDecayCutSeconds = 0.9f;
    public const float AmpAttackSeconds = 0.004f;
    public const float AmpDecaySeconds = 3.0f;
    public const float AmpReleaseSeconds = 0.020f;
    public const float AccentLevel = 0.7f;
    public const float AccentVelocity = 0.9f;
    /// <summary>
    /// Together these give the glide time a 0.03 s base plus a 0.27 s span from Slide Time; the two
    /// add up to SlideMaxSeconds.
    /// </summary>
    public const float SlideMinSeconds = 0.030f;
    public const float SlideMaxSeconds = 0.300f;
    public const float DelayBeatsMin = 0.125f;
    public const float DelayBeatsMax = 1.0f;
    /// <summary>
    /// Upper end of both the feedback display and the feedback wire, so the knob's full travel
    /// stops at 0.9.
    /// </summary>
    public const float DelayFeedbackMax = 0.9f;

    public const float VelocityDepthDefault = 0f;

    /// <summary>The RAT voice as a chain device.</summary>
    public static ChainDevice BuildDevice()
    {
        // DeviceFromDefinition converts the graph, then the source id and voice count are set on
        // the device it returns.
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    /// <summary>A single RAT synth-voice device (oscillator + filter) as a module definition.</summary>
    public static ModuleDefinition Build()
    {
        // Components are created before any wire, because wires refer to them through their Id
        // values.
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // Two-step selector starting at 0; its choice names replace any existing DisplayChoices.
        var character = Selector("Waveform", 0.0f, 2, 20, 20, "Saw", "Square");

        // 0.5 is the midpoint of the -2..2 st display, so tuning rests at 0 st.
        var tuning = Dial("Tuning", 0.5f, 20, 90, -2, 2, " st", 2, signed: true);
        // Default is the normalized position of 600 Hz: (600 - 80) / (6000 - 80) ≈ 0.088.
        var cutoff = Dial("Cut Off Freq", Norm(600, CutoffMinHz, CutoffMaxHz), 20, 160, CutoffMinHz, CutoffMaxHz, " Hz");
        // Passing 0 and 0 as the display range leaves these dials without a unit or range, because
        // Dial only sets display fields when max exceeds min.
        var resonance = Dial("Resonance", 0.55f, 20, 230, 0, 0);
        var envMod = Dial("Env Mod", 0.5f, 20, 300, 0, 0);
        // Default decay is 0.6 s: (0.6 - 0.2) / 1.8 ≈ 0.222.
        var decay = Dial("Decay", Norm(0.6f, DecayMinSeconds, DecayMaxSeconds), 20, 370, DecayMinSeconds, DecayMaxSeconds, " s", 2);
        var accent = Dial("Accent", 0.5f, 20, 440, 0, 0);
        foreach (var m in new[] { character, tuning, cutoff, resonance, envMod, decay, accent }) def.Components.Add(m);

        // Normalization uses seconds (0.06 s gives 0.03 / 0.27 ≈ 0.111), while the display range
        // is written in milliseconds, 30 to 300.
        var slideTime = Dial("Slide Time", Norm(0.06f, SlideMinSeconds, SlideMaxSeconds), 20, 510, 30, 300, " ms");
        var drive = Dial("Drive", 0, 20, 580, 0, 0);
        var driveCharacter = Selector("Drive Character", 0.0f, 3, 20, 650, "Warm", "Crunch", "Fuzz");
        // 0.375 beats normalizes to 0.25 / 0.875 ≈ 0.286.
        var delayTime = Dial("Delay Time", Norm(0.375f, DelayBeatsMin, DelayBeatsMax), 20, 720, DelayBeatsMin, DelayBeatsMax, " beats", 3);
        // 0.44444448 × 0.9 ≈ 0.4, so feedback rests at about 0.4 on the 0..0.9 display.
        var delayFeedback = Dial("Delay Feedback", 0.44444448f, 20, 790, 0, DelayFeedbackMax, "", 2);
        var delayMix = Dial("Delay Mix", 0, 20, 860, 0, 0);
        foreach (var m in new[] { slideTime, drive, driveCharacter, delayTime, delayFeedback, delayMix })
            def.Components.Add(m);

        var outputLevel = Dial("Output Level", 0.35f, 20, 930, 0, 0);
        def.Components.Add(outputLevel);

        var slide = new ModuleInstance { ModuleTypeId = "util.glide", Name = "Slide", EditorX = 260, EditorY = 20 };
        def.Components.Add(slide);
        var glideAmount = Amount("Slide Gain", 260, 90);
        def.Components.Add(glideAmount);

        var wt = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Osc", EditorX = 400, EditorY = 20 };
        // The wavetable starts on the analog-saw table; the Waveform wire below drives the same
        // table parameter.
        wt.Params["table"] = TableAnalogSaw;
        wt.Params["position"] = 0.85f;
        def.Components.Add(wt);
        var trigGate = Amount("Trigger Gate", 260, 200);
        def.Components.Add(trigGate);

        var accentDetect = new ModuleInstance { ModuleTypeId = "math.quantize", Name = "Accent Detect", EditorX = 260, EditorY = 300 };
        var accentSteps = Const("Accent Steps", 2f, 120, 300);
        var accentAmount = Amount("Accent Amount", 400, 300);
        foreach (var m in new[] { accentDetect, accentSteps, accentAmount }) def.Components.Add(m);

        var filterEnv = Adsr("Filter Env", 560, 200, 0.003f, 0.6f, 0f, 0.6f);
        var ampEnv = Adsr("Amp Env", 560, 400, AmpAttackSeconds, AmpDecaySeconds, 0f, AmpReleaseSeconds);
        def.Components.Add(filterEnv);
        def.Components.Add(ampEnv);

        var accentDecayCut = Amount("Accent Decay Cut", 560, 300);
        var envModGain = Amount("Env Mod Gain", 720, 200);
        var accentSweep = Amount("Accent Sweep", 720, 270);
        var accentLevel = Amount("Accent Level", 720, 400);
        foreach (var m in new[] { accentDecayCut, envModGain, accentSweep, accentLevel }) def.Components.Add(m);

        var ladder = new ModuleInstance { ModuleTypeId = "fx.diodeladder", Name = "Ladder", EditorX = 880, EditorY = 20 };
        // Resting ladder drive; the accent wire further down adds a ±0.05 offset on top of it.
        ladder.Params["drive"] = LadderDriveRest;
        def.Components.Add(ladder);

        var vca = Mul("VCA", 1040, 20);
        def.Components.Add(vca);

        var driveStage = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Drive Stage", EditorX = 1200, EditorY = 20 };
        // Starts at 0 mix; the Drive dial is wired to both drive and mix, so one knob sets both.
        driveStage.Params["mix"] = 0.0f;
        def.Components.Add(driveStage);

        var delayClock = new ModuleInstance { ModuleTypeId = "util.beats", Name = "Delay Clock", EditorX = 1200, EditorY = 200 };
        var delay = new ModuleInstance { ModuleTypeId = "fx.delay", Name = "Delay", EditorX = 1360, EditorY = 20 };
        // Ping-pong is off, so stereo comes only from whatever the delay makes of the two
        // identical inputs.
        delay.Params["pingpong"] = 0;
        delay.Params["damping"] = 0.4f;
        def.Components.Add(delayClock);
        def.Components.Add(delay);

        var outputL = Mul("Output Gain L", 1520, 20);
        var outputR = Mul("Output Gain R", 1520, 90);
        def.Components.Add(outputL);
        def.Components.Add(outputR);

        // A null module id on one end leaves that end to the voice's own ports (pitch, slide,
        // trigger, gate, velocity in; outL, outR out).
        def.Wires.Add(Wire(null, "pitch", slide.Id, "in"));
        def.Wires.Add(Wire(slide.Id, "out", wt.Id, "pitch"));
        // A second wire into the same pitch port, so the glide output and tuning both reach the
        // oscillator.
        def.Wires.Add(Wire(tuning.Id, "out", wt.Id, "pitch", -TuningSemis, TuningSemis));
        def.Wires.Add(Wire(slideTime.Id, "out", glideAmount.Id, "source"));
        def.Wires.Add(Wire(null, "slide", glideAmount.Id, "depth"));
        // The slide port gives the glide up to the 0.03 s base, and Slide Gain adds up to ±0.27 s
        // on the same time port.
        def.Wires.Add(Wire(null, "slide", slide.Id, "time", 0, SlideMinSeconds));
        def.Wires.Add(Wire(glideAmount.Id, "out", slide.Id, "time",
            -(SlideMaxSeconds - SlideMinSeconds),
            SlideMaxSeconds - SlideMinSeconds));
        // The range runs from the saw table to an offset given by SelectorStep, so the selector's
        // positions land on separate tables.
        def.Wires.Add(Wire(character.Id, "out", wt.Id, "table", TableAnalogSaw, TableAnalogSaw + GraphPrimitives.SelectorStep(-3.0f)));
        def.Wires.Add(Wire(null, "trigger", trigGate.Id, "source"));
        // The reversed range 1 to 0 inverts the slide port before it sets the trigger gate depth.
        def.Wires.Add(Wire(null, "slide", trigGate.Id, "depth", 1, 0));
        // Both envelopes share the voice gate and the gated trigger, so they start together.
        foreach (var env in new[] { filterEnv, ampEnv })
        {
            def.Wires.Add(Wire(null, "gate", env.Id, "gate"));
            def.Wires.Add(Wire(trigGate.Id, "out", env.Id, "trigger"));
        }
        // Velocity is scaled into -1.25..0.75 before quantizing with 2 steps.
        var accentFloor = -1.25f;
        def.Wires.Add(Wire(null, "velocity", accentDetect.Id, "in", accentFloor, accentFloor + 2f));
        def.Wires.Add(Wire(accentSteps.Id, "out", accentDetect.Id, "steps"));
        def.Wires.Add(Wire(accentDetect.Id, "out", accentAmount.Id, "source"));
        def.Wires.Add(Wire(accent.Id, "out", accentAmount.Id, "depth"));
        // Decay and release both come from the Decay dial, so the filter release always tracks the
        // decay setting.
        def.Wires.Add(Wire(decay.Id, "out", filterEnv.Id, "decay", DecayMinSeconds, DecayMaxSeconds));
        def.Wires.Add(Wire(decay.Id, "out", filterEnv.Id, "release", DecayMinSeconds, DecayMaxSeconds));
        def.Wires.Add(Wire(decay.Id, "out", accentDecayCut.Id, "source"));
        def.Wires.Add(Wire(accentAmount.Id, "out", accentDecayCut.Id, "depth"));
        // The reversed range 0.9 to -0.9 lets Accent Decay Cut work against the Decay dial on the
        // same ports.
        def.Wires.Add(Wire(accentDecayCut.Id, "out", filterEnv.Id, "decay", AccentDecayCutSeconds, -AccentDecayCutSeconds));
        def.Wires.Add(Wire(accentDecayCut.Id, "out", filterEnv.Id, "release", AccentDecayCutSeconds, -AccentDecayCutSeconds));
        // The single oscillator output feeds both ladder inputs, so the voice stays mono into the
        // filter.
        def.Wires.Add(Wire(wt.Id, "out", ladder.Id, "inL"));
        def.Wires.Add(Wire(wt.Id, "out", ladder.Id, "inR"));
        // Three wires land on the ladder cutoff: the dial (80..6000 Hz), env mod (±5000 Hz) and
        // accent sweep (±4000 Hz).
        def.Wires.Add(Wire(cutoff.Id, "out", ladder.Id, "cutoff", CutoffMinHz, CutoffMaxHz));
        def.Wires.Add(Wire(resonance.Id, "out", ladder.Id, "resonance", 0, 1));
        def.Wires.Add(Wire(filterEnv.Id, "out", envModGain.Id, "source"));
        def.Wires.Add(Wire(envMod.Id, "out", envModGain.Id, "depth"));
        def.Wires.Add(Wire(envModGain.Id, "out", ladder.Id, "cutoff", -EnvSweepHz, EnvSweepHz));
        def.Wires.Add(Wire(filterEnv.Id, "out", accentSweep.Id, "source"));
        def.Wires.Add(Wire(accentAmount.Id, "out", accentSweep.Id, "depth"));
        def.Wires.Add(Wire(accentSweep.Id, "out", ladder.Id, "cutoff", -AccentSweepHz, AccentSweepHz));
        def.Wires.Add(Wire(accentAmount.Id, "out", ladder.Id, "drive", -AccentDrive, AccentDrive));
        // Only the left ladder output enters the VCA; the same mono signal then feeds both
        // saturator inputs.
        def.Wires.Add(Wire(ladder.Id, "outL", vca.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", vca.Id, "b"));
        def.Wires.Add(Wire(ampEnv.Id, "out", accentLevel.Id, "source"));
        def.Wires.Add(Wire(accentAmount.Id, "out", accentLevel.Id, "depth"));
        // Accent Level reaches the VCA gain port with ±0.7 alongside the amp envelope.
        def.Wires.Add(Wire(accentLevel.Id, "out", vca.Id, "b", -AccentLevel, AccentLevel));
        def.Wires.Add(Wire(vca.Id, "out", driveStage.Id, "inL"));
        def.Wires.Add(Wire(vca.Id, "out", driveStage.Id, "inR"));
        def.Wires.Add(Wire(drive.Id, "out", driveStage.Id, "drive", 0, 1));
        def.Wires.Add(Wire(driveCharacter.Id, "out", driveStage.Id, "character"));
        def.Wires.Add(Wire(drive.Id, "out", driveStage.Id, "mix", 0, 1));
        // Delay Time in beats is converted to seconds by the clock before reaching the delay time
        // port.
        def.Wires.Add(Wire(delayTime.Id, "out", delayClock.Id, "beats", DelayBeatsMin, DelayBeatsMax));
        def.Wires.Add(Wire(delayClock.Id, "seconds", delay.Id, "time"));
        def.Wires.Add(Wire(driveStage.Id, "outL", delay.Id, "inL"));
        def.Wires.Add(Wire(driveStage.Id, "outR", delay.Id, "inR"));
        def.Wires.Add(Wire(delayFeedback.Id, "out", delay.Id, "feedback", 0, DelayFeedbackMax));
        def.Wires.Add(Wire(delayMix.Id, "out", delay.Id, "mix", 0, 1));
        def.Wires.Add(Wire(delay.Id, "outL", outputL.Id, "a"));
        // One Output Level dial scales both channels so left and right stay matched.
        def.Wires.Add(Wire(outputLevel.Id, "out", outputL.Id, "b", 0, 1));
        def.Wires.Add(Wire(delay.Id, "outR", outputR.Id, "a"));
        def.Wires.Add(Wire(outputLevel.Id, "out", outputR.Id, "b", 0, 1));
        def.Wires.Add(Wire(outputL.Id, "out", null, "outL"));
        def.Wires.Add(Wire(outputR.Id, "out", null, "outR"));

        // The appended parts go after the core wiring; the noise layer is given the ladder and its
        // inL/inR ports as its target.
        SynthVoiceParts.AppendVelocityStage(def, 0f, 20f, 1000f, 1680f, 20f);
        SynthVoiceParts.AppendWarpControls(def, new[] { wt }, 20f, 1070f, 70f);
        SynthVoiceParts.AppendClickLayer(def, 20f, 1210f, 70f, 1680f, 300f);
        SynthVoiceParts.AppendNoiseLayer(def, ladder, "inL", "inR", 20f, 1350f, 70f, 1680f, 420f);

        // Runs on the complete definition, after every component and wire has been added.
        StoreModuleFaces.Mark(def);

        return def;
    }

    /// <summary>
    /// Maps value within min..max to 0..1 and clamps outside values; max equal to min gives a zero
    /// divisor.
    /// </summary>
    public static float Norm(float value, float min, float max) => Math.Clamp((value - min) / (max - min), 0, 1);

    private static ModuleInstance Dial(string name, float value, float x, float y, float displayMin = 0, float displayMax = 0,
        string unit = "", int decimals = 0, bool signed = false)
    {
        var module = new ModuleInstance { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y };
        module.Params["value"] = value;
        // When displayMax is not above displayMin, the display fields are left untouched, which is
        // what the 0, 0 calls rely on.
        if (displayMax > displayMin)
        {
            module.DisplayMin = displayMin;
            module.DisplayMax = displayMax;
            module.DisplayUnit = unit;
            module.DisplayDecimals = decimals;
            module.DisplaySigned = signed;
        }
        return module;
    }

    private static ModuleInstance Selector(string name, float value, int steps, float x, float y, params string[] names)
    {
        var module = new ModuleInstance { ModuleTypeId = "ctl.selector", Name = name, EditorX = x, EditorY = y };
        module.Params["value"] = value;
        module.Params["count"] = steps;
        // With no names given, DisplayChoices is left as the instance already has it.
        if (names is { Length: > 0 })
        {
            module.DisplayChoices.Clear();
            module.DisplayChoices.AddRange(names);
        }
        return module;
    }

    private static ModuleInstance Mul(string name, float x, float y) => new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    private static ModuleInstance Amount(string name, float x, float y) => new() { ModuleTypeId = "mod.amount", Name = name, EditorX = x, EditorY = y };

    /// <summary>
    /// Uses a collection initializer on Params, so it adds to the existing dictionary rather than
    /// replacing it.
    /// </summary>
    private static ModuleInstance Const(string name, float value, float x, float y) => new()
    {
        ModuleTypeId = "math.const",
        Name = name,
        EditorX = x,
        EditorY = y,
        Params = { ["value"] = value },
    };

    private static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release) => new()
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
        }
    };

    /// <summary>
    /// Null scaleMin and scaleMax leave the wire without a range.
    /// </summary>
    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null) => new()
    {
        FromModuleId = from,
        FromPortId = fromPort,
        ToModuleId = to,
        ToPortId = toPort,
        ScaleMin = scaleMin,
        ScaleMax = scaleMax,
    };
}
