/*
 * Defines the Nova voice as a ModuleDefinition. It first creates control components, dials and
 * selectors placed at editor coordinates, then the audio and modulation modules, and then wires
 * carrying scale ranges from each control into the ports it drives. Audio runs from two wavetable
 * oscillators into a multifilter, then a saturator, then a per-channel multiply by the amp
 * envelope and another multiply by the output level, and out to outL and outR. Shared
 * SynthVoiceParts stages are appended last, because they take instances created earlier in the
 * method. BuildDevice converts the definition into a ChainDevice.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

public static class NovaModule
{
    public static readonly System.Guid DefinitionId = System.Guid.Parse("20fa0000-1000-4000-8000-000000000001");
    public const string Name = "Nova";

    /// <summary>
    /// Voice count limits for the Unison Voices wire. Only Osc A receives voices and detune wires.
    /// </summary>
    public const float VoicesMin = 1f, VoicesMax = 7f;
    public const float DetuneMinCents = 0f, DetuneMaxCents = 45f;
    public const float OscAStereoSpread = 0.85f;
    public const float OscBDetuneSemis = 0.05f;

    /// Number of steps in each oscillator's table window.
    public const int TableWindowSteps = 5;
    /// <summary>
    /// The table wires span offset to offset + TableWindowSteps - 1. For Table A that is 3 to 7,
    /// and for Table B 12 to 16, five indices each.
    /// </summary>
    public const float TableAOffset = 3f;
    public const float TableBOffset = 12f;

    public const float FilterCutoffMinHz = 30f, FilterCutoffMaxHz = 9000f;
    public const float FilterResMin = 0.5f, FilterResMax = 9f;
    public const float ModEnvCutoffSweepHz = 3000f, ModEnvPositionSway = 0.4f;
    public const float LfoRateMinHz = 0.05f, LfoRateMaxHz = 9f;
    public const float LfoCutoffWobbleHz = 2200f, LfoPitchWobbleSemis = 0.12f;

    /// <summary>
    /// Envelope time wires span 0 to 5 seconds. The envelope dial defaults times 5 equal the Adsr
    /// initial params: 0.0012 × 5 = 0.006 and 0.024 × 5 = 0.12.
    /// </summary>
    public const float MaxEnvSeconds = 5f;
    public const int DefaultVoices = 5;
    public const float VelocityDepthDefault = 0.7f;

    public static ChainDevice BuildDevice()
    {
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        // The device records which definition it came from, and MaxVoices is set again on the
        // device as well as on the definition.
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    public static ModuleDefinition Build()
    {
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };

        // Oscillator column.
        var tableA = Selector("Table A", value: 2, steps: 5, x: 20, y: 20);
        var position = Dial("Osc A Position", 0.3f, 140, 20);
        var voices = Dial("Unison Voices", 0.6f, 260, 20);
        var detune = Dial("Unison Detune", 0.4f, 380, 20);
        var tableB = Selector("Table B", value: 0, steps: 5, x: 20, y: 100);
        var positionB = Dial("Osc B Position", 0.6f, 140, 100);
        def.Components.Add(tableA); def.Components.Add(position); def.Components.Add(voices); def.Components.Add(detune);
        def.Components.Add(tableB); def.Components.Add(positionB);

        // Filter column.
        var cutoff = Dial("Filter Cutoff", 0.3f, 20, 180);
        var resonance = Dial("Filter Resonance", 0.25f, 140, 180);
        var drive = Dial("Filter Drive", 0.4f, 260, 180);
        var sat = Dial("Saturator Drive", 0.35f, 380, 180);
        def.Components.Add(cutoff); def.Components.Add(resonance); def.Components.Add(drive); def.Components.Add(sat);

        // Envelopes.
        var ampA = Dial("Amp Attack", 0.0012f, 20, 260);
        var ampD = Dial("Amp Decay", 0.024f, 140, 260);
        var ampS = Dial("Amp Sustain", 0.82f, 260, 260);
        var ampR = Dial("Amp Release", 0.032f, 380, 260);
        def.Components.Add(ampA); def.Components.Add(ampD); def.Components.Add(ampS); def.Components.Add(ampR);
        // Mod sustain 0 matches the Mod Env default of 0, so the mod envelope falls back to zero
        // after its decay.
        var modA = Dial("Mod Attack", 0.0006f, 20, 340);
        var modD = Dial("Mod Decay", 0.044f, 140, 340);
        var modS = Dial("Mod Sustain", 0f, 260, 340);
        var modR = Dial("Mod Release", 0.020f, 380, 340);
        def.Components.Add(modA); def.Components.Add(modD); def.Components.Add(modS); def.Components.Add(modR);

        // LFO + output level.
        var lfoRate = Dial("LFO Rate", 0.33f, 20, 420);
        var level = Dial("Output Level", 0.5f, 140, 420);
        def.Components.Add(lfoRate); def.Components.Add(level);

        // Audio chain.
        var oscA = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Osc A", EditorX = 600, EditorY = 20 };
        // Stereo spread is set only on Osc A. Osc B keeps whatever default its module type has.
        oscA.Params["stereoSpread"] = OscAStereoSpread;
        var oscB = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Osc B", EditorX = 600, EditorY = 130 };
        def.Components.Add(oscA); def.Components.Add(oscB);
        var filter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Filter", EditorX = 780, EditorY = 70 };
        filter.Params["kind"] = 0;
        var saturator = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Saturator", EditorX = 940, EditorY = 70 };
        saturator.Params["character"] = 2;
        saturator.Params["mix"] = 1f;
        def.Components.Add(filter); def.Components.Add(saturator);

        // Modulation sources.
        var ampEnv = Adsr("Amp Env", 600, 260, 0.006f, 0.12f, 0.82f, 0.16f);
        var modEnv = Adsr("Mod Env", 600, 340, 0.003f, 0.22f, 0f, 0.1f);
        def.Components.Add(ampEnv); def.Components.Add(modEnv);
        var lfo = new ModuleInstance { ModuleTypeId = "mod.lfo", Name = "LFO 1", EditorX = 600, EditorY = 420 };
        lfo.Params["wave"] = 0;
        lfo.Params["sync"] = 0;
        def.Components.Add(lfo);

        // Four multipliers per voice: envelope gain and then output level, separately for the left
        // and right channels.
        var gainL = Mul("Amp Gain L", 1100, 260);
        var gainR = Mul("Amp Gain R", 1100, 330);
        var levelL = Mul("Output Gain L", 1260, 260);
        var levelR = Mul("Output Gain R", 1260, 330);
        def.Components.Add(gainL); def.Components.Add(gainR); def.Components.Add(levelL); def.Components.Add(levelR);

        // ---- Wiring. ----
        def.Wires.Add(Wire(null, "pitch", oscA.Id, "pitch"));
        // Osc B's pitch wire is the 0 to 127 span shifted up by OscBDetuneSemis, giving 0.05 to
        // 127.05. Osc A's pitch wire has no range.
        def.Wires.Add(Wire(null, "pitch", oscB.Id, "pitch", OscBDetuneSemis, 127.05f));
        // The same LFO reaches both oscillators' pitch at ±0.12 and the filter cutoff at ±2200 Hz.
        def.Wires.Add(Wire(lfo.Id, "out", oscA.Id, "pitch", -LfoPitchWobbleSemis, LfoPitchWobbleSemis));
        def.Wires.Add(Wire(lfo.Id, "out", oscB.Id, "pitch", -LfoPitchWobbleSemis, LfoPitchWobbleSemis));
        def.Wires.Add(Wire(tableA.Id, "out", oscA.Id, "table", TableAOffset, TableAOffset + TableWindowSteps - 1));
        def.Wires.Add(Wire(tableB.Id, "out", oscB.Id, "table", TableBOffset, TableBOffset + TableWindowSteps - 1));
        def.Wires.Add(Wire(position.Id, "out", oscA.Id, "position"));
        def.Wires.Add(Wire(positionB.Id, "out", oscB.Id, "position"));
        // Each oscillator's position port takes both its dial and the mod envelope. The envelope's
        // range is 0 to 0.4.
        def.Wires.Add(Wire(modEnv.Id, "out", oscA.Id, "position", 0f, ModEnvPositionSway));
        def.Wires.Add(Wire(modEnv.Id, "out", oscB.Id, "position", 0f, ModEnvPositionSway));
        def.Wires.Add(Wire(voices.Id, "out", oscA.Id, "voices", VoicesMin, VoicesMax));
        def.Wires.Add(Wire(detune.Id, "out", oscA.Id, "detune", DetuneMinCents, DetuneMaxCents));
        def.Wires.Add(Wire(null, "gate", ampEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", ampEnv.Id, "trigger"));
        def.Wires.Add(Wire(null, "gate", modEnv.Id, "gate"));
        def.Wires.Add(Wire(null, "trigger", modEnv.Id, "trigger"));
        def.Wires.Add(Wire(ampA.Id, "out", ampEnv.Id, "attack", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(ampD.Id, "out", ampEnv.Id, "decay", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(ampS.Id, "out", ampEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(ampR.Id, "out", ampEnv.Id, "release", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(modA.Id, "out", modEnv.Id, "attack", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(modD.Id, "out", modEnv.Id, "decay", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(modS.Id, "out", modEnv.Id, "sustain", 0f, 1f));
        def.Wires.Add(Wire(modR.Id, "out", modEnv.Id, "release", 0f, MaxEnvSeconds));
        def.Wires.Add(Wire(lfoRate.Id, "out", lfo.Id, "rate", LfoRateMinHz, LfoRateMaxHz));
        // Osc A goes into the filter at ±0.5 and Osc B at ±0.35, which sets their relative level
        // in the mix.
        def.Wires.Add(Wire(oscA.Id, "outL", filter.Id, "inL", -0.5f, 0.5f));
        def.Wires.Add(Wire(oscA.Id, "outR", filter.Id, "inR", -0.5f, 0.5f));
        def.Wires.Add(Wire(oscB.Id, "outL", filter.Id, "inL", -0.35f, 0.35f));
        def.Wires.Add(Wire(oscB.Id, "outR", filter.Id, "inR", -0.35f, 0.35f));
        // Cutoff has three sources: the dial over 30 to 9000 Hz, the mod envelope at 0 to 3000 Hz,
        // and the LFO at ±2200 Hz.
        def.Wires.Add(Wire(cutoff.Id, "out", filter.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz));
        def.Wires.Add(Wire(modEnv.Id, "out", filter.Id, "cutoff", 0f, ModEnvCutoffSweepHz));
        def.Wires.Add(Wire(lfo.Id, "out", filter.Id, "cutoff", -LfoCutoffWobbleHz, LfoCutoffWobbleHz));
        def.Wires.Add(Wire(resonance.Id, "out", filter.Id, "resonance", FilterResMin, FilterResMax));
        def.Wires.Add(Wire(drive.Id, "out", filter.Id, "drive", 0f, 1f));
        def.Wires.Add(Wire(filter.Id, "outL", saturator.Id, "inL"));
        def.Wires.Add(Wire(filter.Id, "outR", saturator.Id, "inR"));
        def.Wires.Add(Wire(sat.Id, "out", saturator.Id, "drive", 0f, 1f));
        // The saturator output goes to input a and the amp envelope to input b, so the envelope
        // acts as a gain on each channel.
        def.Wires.Add(Wire(saturator.Id, "outL", gainL.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", gainL.Id, "b"));
        def.Wires.Add(Wire(saturator.Id, "outR", gainR.Id, "a"));
        def.Wires.Add(Wire(ampEnv.Id, "out", gainR.Id, "b"));
        def.Wires.Add(Wire(gainL.Id, "out", levelL.Id, "a"));
        // One Output Level dial drives both channels' b inputs over 0 to 1, keeping left and right
        // at equal gain.
        def.Wires.Add(Wire(level.Id, "out", levelL.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(gainR.Id, "out", levelR.Id, "a"));
        def.Wires.Add(Wire(level.Id, "out", levelR.Id, "b", 0f, 1f));
        def.Wires.Add(Wire(levelL.Id, "out", null, "outL"));
        def.Wires.Add(Wire(levelR.Id, "out", null, "outR"));

        // Performance control: glide -> pitch, velocity -> level/brightness, LFO shape,
        // phase warp, then the shared click layer and filter slope + noise.
        SynthVoiceParts.AppendGlideStage(def, 140, 490, 0f, 40f);
        SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, 140, 560, 1200, 320);
        SynthVoiceParts.AppendLfoShapeControls(def, lfo, 140, 630, 70);
        SynthVoiceParts.AppendWarpControls(def, [oscA, oscB], 140, 770, 70);
        SynthVoiceParts.AppendClickLayer(def, 140, 910, 70, 1400, 520);
        // Two-step selector starting at 0. Its wire to the filter's poles carries no scale range.
        var slope = Selector("Filter Slope", 0f, 2, 140, 840);
        def.Components.Add(slope);
        def.Wires.Add(Wire(slope.Id, "out", filter.Id, "poles"));
        // The noise layer feeds the filter's inL and inR, the same ports the oscillators use.
        SynthVoiceParts.AppendNoiseLayer(def, filter, "inL", "inR", 140, 980, 70, 1400, 660);
        return def;
    }

    // ---- builders ----

    static ModuleInstance Dial(string name, float value, float x, float y) =>
        new() { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    /// <summary>
    /// The step count is stored in the "count" param next to the start value.
    /// </summary>
    static ModuleInstance Selector(string name, float value, int steps, float x, float y) =>
        new() { ModuleTypeId = "ctl.selector", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value, ["count"] = steps } };

    static ModuleInstance Mul(string name, float x, float y) =>
        new() { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };

    static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release) =>
        new() { ModuleTypeId = "env.adsr", Name = name, EditorX = x, EditorY = y,
                Params = { ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain, ["release"] = release } };

    /// <summary>
    /// A null scaleMin or scaleMax leaves that wire without a range. Most audio-path wires are
    /// created this way.
    /// </summary>
    static Wire Wire(System.Guid? from, string fromPort, System.Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) =>
        new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = scaleMin, ScaleMax = scaleMax };
}
