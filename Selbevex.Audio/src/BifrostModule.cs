/*
 * Builds Bifrost's module definition as a graph of components and wires. Local helpers place
 * controls down columns in 50-unit rows and link ports, with an optional scale range on each wire.
 * The oscillators, sub, two filters, envelopes, effect chain, output gain and modulation sources
 * are laid down in that order, and the shared glide, velocity and noise stages are added last.
 * BuildDevice turns the definition into a chain device. EnsureSamplePlayer later patches such a
 * device with a wave-bank player feeding filter 1, and CarriesSample checks whether a preset holds
 * values for one.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Bifrost: a three-oscillator wavetable synth. Oscillators A, B and C (each a table, position,
/// warp, coarse and fine tune, unison, level and pan), a sub an octave or two down and a noise
/// layer feed filter 1 — swept by the mod envelope and key tracking — then filter 2 blended in by
/// its mix, the amp envelope and an effects chain (drive, three-band EQ, phaser, flanger, chorus,
/// delay, reverb, compressor) to the output level. Four LFOs, the mod envelope, envelope 3 and
/// four macros are the mod matrix's sources (<see cref="ModMatrixMath"/>); the presets route them.
/// </summary>
public static class BifrostModule
{
    public const string Name = "Bifrost";
    /// <summary>
    /// A fixed id; BuildDevice copies it into the device's SourceDefinitionId.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("b1f205f0-1000-4000-8000-000000000001");
    public const int DefaultVoices = 8;
    /// <summary>
    /// Cutoff and resonance ranges that the filter dials' wires scale into; the dials themselves
    /// store 0..1 positions.
    /// </summary>
    public const float CutoffMinHz = 20f, CutoffMaxHz = 12000f, ResonanceMin = 0.5f, ResonanceMax = 10f;
    /// <summary>
    /// Envelope dials store times as fractions of MaxEnvSeconds. The two sweep values bound the
    /// mod-envelope and key-track wires into filter 1's cutoff on each side of zero.
    /// </summary>
    public const float MaxEnvSeconds = 10f, FilterEnvSweepHz = 8000f, KeyTrackSweepHz = 6000f;
    public const float VelocityDepthDefault = 0.7f;
    /// <summary>The sample player <see cref="EnsureSamplePlayer"/> adds, by type.</summary>
    public const string SamplePlayerName = "Sample";

    /// <summary>
    /// Builds a fresh definition on each call, then sets the device's definition id and the default
    /// voice count.
    /// </summary>
    public static ChainDevice BuildDevice()
    {
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    public static ModuleDefinition Build()
    {
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };
        var column = 0;
        var row = 0f;
        // Adds a control in the current column at the current row, then moves the row down 50
        // units. For example, column 2 at row 100 lands at (420, 120). count is set only for
        // selectors.
        ModuleInstance Control(string typeId, string name, float value, int count = 0, string[]? choices = null)
        {
            var control = new ModuleInstance { ModuleTypeId = typeId, Name = name, EditorX = 20f + column * 200f, EditorY = 20f + row, Params = { ["value"] = value } };
            if (count > 0) control.Params["count"] = count;
            if (choices is not null) control.DisplayChoices.AddRange(choices);
            row += 50f;
            def.Components.Add(control);
            return control;
        }
        ModuleInstance Dial(string name, float value) => Control(GraphPrimitives.DialTypeId, name, value);
        // A selector's count is its number of choices, and its starting value is a whole number,
        // such as 1 for "24 dB".
        ModuleInstance Choice(string name, float value, string[] choices) => Control(GraphPrimitives.SelectorTypeId, name, value, choices.Length, choices);
        // Controls made after this start at the top of the next 200-unit column; units keep the
        // positions given to them.
        void NextColumn() { column++; row = 0f; }
        ModuleInstance Unit(string typeId, string name, float x, float y)
        {
            var unit = new ModuleInstance { ModuleTypeId = typeId, Name = name, EditorX = x, EditorY = y };
            def.Components.Add(unit);
            return unit;
        }
        // A null module stands for the device's own ports, such as note pitch, gate and the
        // outputs. min and max become the wire's scale range. Several wires may end at one port,
        // as pitch and cutoff do below.
        void Link(ModuleInstance? from, string fromPort, ModuleInstance? to, string toPort, float? min = null, float? max = null) =>
            def.Wires.Add(new Wire { FromModuleId = from?.Id, FromPortId = fromPort, ToModuleId = to?.Id, ToPortId = toPort, ScaleMin = min, ScaleMax = max });
        // Makes an envelope gated and triggered by the notes, with four dials named after the
        // prefix. Times are stored divided by MaxEnvSeconds and sustain is stored as it is, so the
        // amp's 0.4 s decay dial holds 0.04.
        ModuleInstance Adsr(string name, string prefix, float a, float d, float s, float r, float x, float y)
        {
            var env = Unit(GraphPrimitives.AdsrTypeId, name, x, y);
            var dials = new[] { Dial(prefix + " Attack", a / MaxEnvSeconds), Dial(prefix + " Decay", d / MaxEnvSeconds),
                Dial(prefix + " Sustain", s), Dial(prefix + " Release", r / MaxEnvSeconds) };
            Link(null, ChainMath.NotesGatePort, env, "gate");
            Link(null, ChainMath.NotesTriggerPort, env, "trigger");
            Link(dials[0], "out", env, "attack", 0f, MaxEnvSeconds);
            Link(dials[1], "out", env, "decay", 0f, MaxEnvSeconds);
            Link(dials[2], "out", env, "sustain", 0f, 1f);
            Link(dials[3], "out", env, "release", 0f, MaxEnvSeconds);
            return env;
        }

        // The filters are created first because each oscillator, the sub and the noise layer are
        // wired into filter 1.
        var filter = Unit("fx.multifilter", "Filter", 1000f, 20f);
        var filter2 = Unit("fx.multifilter", "Filter 2", 1160f, 20f);
        string[] warps = ["Off", "Bend", "Sync", "Fold", "Mirror", "Squeeze", "Formant", "Quantize", "Pulse", "Asym", "Flip"];
        var oscs = new List<ModuleInstance>();
        // Only oscillator A starts audible, at level 0.85 with table 4; B and C start at level 0.
        // Each oscillator sits 300 units below the previous one and takes its own control column.
        foreach (var (which, table, startLevel) in new[] { ("A", 4f, 0.85f), ("B", 12f, 0f), ("C", 0f, 0f) })
        {
            var y = 20f + oscs.Count * 300f;
            var osc = Unit(WavetableModules.WavetableTypeId, "Osc " + which, 600f, y);
            var pan = Unit(GraphPrimitives.EqualPowerTypeId, $"Osc {which} Pan Law", 760f, y);
            Link(null, ChainMath.NotesPitchPort, osc, "pitch");
            Link(Choice($"Osc {which} Table", table, WavetableBank.Names), "out", osc, "table");
            Link(Dial($"Osc {which} Position", 0f), "out", osc, "position");
            Link(Choice($"Osc {which} Warp", 0f, warps), "out", osc, "warp");
            Link(Dial($"Osc {which} Warp Amount", 0f), "out", osc, "warpAmount");
            // Coarse and fine land on the same pitch port as the note; their 0.5 starting values
            // are the centres of the -24..24 and -0.5..0.5 ranges.
            Link(Dial($"Osc {which} Coarse", 0.5f), "out", osc, "pitch", -24f, 24f);
            Link(Dial($"Osc {which} Fine", 0.5f), "out", osc, "pitch", -0.5f, 0.5f);
            Link(Dial($"Osc {which} Unison", 0f), "out", osc, "voices", 1f, 7f);
            // Unison 0 is the bottom of the 1..7 voice range. Detune 12/50 = 0.24 is 12 on the
            // 0..50 scale.
            Link(Dial($"Osc {which} Detune", 12f / 50f), "out", osc, "detune", 0f, 50f);
            var oscLevel = Dial($"Osc {which} Level", startLevel);
            Link(Dial($"Osc {which} Pan", 0.5f), "out", pan, "in");
            // For each side, the oscillator output is multiplied by the level and then by the
            // equal-power pan gain (outA for left, outB for right). The result feeds the matching
            // filter 1 input.
            foreach (var side in new[] { "L", "R" })
            {
                var gain = Unit(GraphPrimitives.MultiplierTypeId, $"Osc {which} Level {side}", 760f, y + (side == "L" ? 70f : 140f));
                var panned = Unit(GraphPrimitives.MultiplierTypeId, $"Osc {which} Pan {side}", 920f, y + (side == "L" ? 70f : 140f));
                Link(osc, "out" + side, gain, "a");
                Link(oscLevel, "out", gain, "b");
                Link(gain, "out", panned, "a");
                Link(pan, side == "L" ? "outA" : "outB", panned, "b");
                Link(panned, "out", filter, "in" + side);
            }
            oscs.Add(osc);
            NextColumn();
        }

        // The sub: a sine one or two octaves under the note.
        var sub = Unit(WavetableModules.WavetableTypeId, "Sub", 600f, 920f);
        var subGain = Unit(GraphPrimitives.MultiplierTypeId, "Sub Gain", 760f, 920f);
        Link(null, ChainMath.NotesPitchPort, sub, "pitch");
        // The selector's wire range runs from -12 to -24 and lands on the sub's pitch port beside
        // the note pitch.
        Link(Choice("Sub Octave", 0f, ["-1 oct", "-2 oct"]), "out", sub, "pitch", -12f, -24f);
        Link(sub, "out", subGain, "a");
        Link(Dial("Sub Level", 0f), "out", subGain, "b");
        // The sub's single output feeds both filter 1 inputs; its level dial starts at 0.
        Link(subGain, "out", filter, "inL");
        Link(subGain, "out", filter, "inR");

        // Filter 1, swept by the mod envelope and the key; filter 2 after it, blended by its mix.
        var modEnv = Adsr("Mod Env", "Mod", 0.01f, 0.5f, 0.3f, 0.4f, 1000f, 300f);
        var envGain = Unit(GraphPrimitives.MultiplierTypeId, "Filter Env Gain", 1160f, 300f);
        var keyGain = Unit(GraphPrimitives.MultiplierTypeId, "Key Track Gain", 1160f, 370f);
        Link(Choice("Filter Kind", 0f, ["LP", "HP", "BP", "Notch"]), "out", filter, "kind");
        Link(Choice("Filter Slope", 1f, ["12 dB", "24 dB"]), "out", filter, "poles");
        // Cutoff starts at the top of its range, 12 kHz. The envelope and key-track wires below
        // also end at this port.
        Link(Dial("Cutoff", 1f), "out", filter, "cutoff", CutoffMinHz, CutoffMaxHz);
        // (0.7 - 0.5) / (10 - 0.5) ≈ 0.021, the dial position that the 0.5..10 range maps back to
        // a resonance of 0.7.
        Link(Dial("Resonance", (0.7f - ResonanceMin) / (ResonanceMax - ResonanceMin)), "out", filter, "resonance", ResonanceMin, ResonanceMax);
        Link(Dial("Filter Drive", 0f), "out", filter, "drive");
        Link(modEnv, "out", envGain, "a");
        Link(Dial("Filter Env Amount", 0f), "out", envGain, "b");
        // The mod envelope times its amount, scaled into -8000..8000 Hz; the amount starts at 0.
        Link(envGain, "out", filter, "cutoff", -FilterEnvSweepHz, FilterEnvSweepHz);
        // Note pitch is scaled to 0..1 before the Key Track dial, starting at 0.35, multiplies it.
        Link(null, ChainMath.NotesPitchPort, keyGain, "a", 0f, 1f);
        Link(Dial("Key Track", 0.35f), "out", keyGain, "b");
        Link(keyGain, "out", filter, "cutoff", -KeyTrackSweepHz, KeyTrackSweepHz);
        // Filter 2 takes filter 1's output. Its kind starts at the second choice with cutoff at 20
        // Hz and mix 0.
        Link(filter, "outL", filter2, "inL");
        Link(filter, "outR", filter2, "inR");
        Link(Choice("Filter 2 Kind", 1f, ["LP", "HP", "BP", "Notch"]), "out", filter2, "kind");
        Link(Choice("Filter 2 Slope", 0f, ["12 dB", "24 dB"]), "out", filter2, "poles");
        Link(Dial("Filter 2 Cutoff", 0f), "out", filter2, "cutoff", CutoffMinHz, CutoffMaxHz);
        Link(Dial("Filter 2 Resonance", (0.7f - ResonanceMin) / (ResonanceMax - ResonanceMin)), "out", filter2, "resonance", ResonanceMin, ResonanceMax);
        Link(Dial("Filter 2 Drive", 0f), "out", filter2, "drive");
        Link(Dial("Filter 2 Mix", 0f), "out", filter2, "mix");
        NextColumn();

        // Amp envelope, then the effects in series.
        var ampEnv = Adsr("Amp Env", "Amp", 0.004f, 0.4f, 0.9f, 0.35f, 1320f, 300f);
        // Env 3's result is discarded: nothing in this method reads it, and the mod matrix sources
        // in presets route it.
        Adsr("Env 3", "Env 3", 0.01f, 0.4f, 0.2f, 0.4f, 1320f, 400f);
        // Filter 2's output is multiplied by the amp envelope on each side before the effects.
        var ampL = Unit(GraphPrimitives.MultiplierTypeId, "Amp L", 1320f, 20f);
        var ampR = Unit(GraphPrimitives.MultiplierTypeId, "Amp R", 1320f, 90f);
        Link(filter2, "outL", ampL, "a");
        Link(filter2, "outR", ampR, "a");
        Link(ampEnv, "out", ampL, "b");
        Link(ampEnv, "out", ampR, "b");
        NextColumn();
        var drive = Unit("fx.saturator", "Drive Stage", 1480f, 20f);
        Link(Dial("Drive", 0f), "out", drive, "drive");
        Link(Dial("Drive Mix", 1f), "out", drive, "mix");
        var eq = Unit(Eq3Module.TypeId, "EQ", 1640f, 20f);
        Link(Dial("EQ Low", 0.5f), "out", eq, "lowGain", -18f, 18f);
        Link(Dial("EQ Mid", 0.5f), "out", eq, "midGain", -18f, 18f);
        // (1000 - 150) / (8000 - 150) ≈ 0.108, which is 1 kHz in the 150..8000 range.
        Link(Dial("EQ Mid Freq", (1000f - 150f) / (8000f - 150f)), "out", eq, "midFreq", 150f, 8000f);
        Link(Dial("EQ High", 0.5f), "out", eq, "highGain", -18f, 18f);
        var phaser = Unit("fx.phaser", "Phaser", 1800f, 20f);
        // (0.6 - 0.05) / (8 - 0.05) ≈ 0.069 sets 0.6 Hz; the feedback dial 0.3 / 0.95 sets 0.3 in
        // its 0..0.95 range.
        Link(Dial("Phaser Rate", (0.6f - 0.05f) / (8f - 0.05f)), "out", phaser, "rate", 0.05f, 8f);
        Link(Dial("Phaser Depth", 0f), "out", phaser, "depth");
        Link(Dial("Phaser Feedback", 0.3f / 0.95f), "out", phaser, "feedback", 0f, 0.95f);
        var flanger = Unit("fx.flanger", "Flanger", 1960f, 20f);
        Link(Dial("Flanger Mix", 0f), "out", flanger, "mix");
        var chorus = Unit("fx.chorus", "Chorus", 2120f, 20f);
        Link(Dial("Chorus Mix", 0f), "out", chorus, "mix");
        NextColumn();
        var delay = Unit("fx.delay", "Delay", 2280f, 20f);
        // (0.375 - 0.001) / (2 - 0.001) ≈ 0.187 sets a 0.375 s delay; every effect mix starts at
        // 0.
        Link(Dial("Delay Time", (0.375f - 0.001f) / (2f - 0.001f)), "out", delay, "time", 0.001f, 2f);
        Link(Dial("Delay Feedback", 0.35f / 0.95f), "out", delay, "feedback", 0f, 0.95f);
        Link(Dial("Delay Mix", 0f), "out", delay, "mix");
        var reverb = Unit("fx.reverb2", "Reverb", 2440f, 20f);
        Link(Dial("Reverb Size", 0.5f), "out", reverb, "size");
        Link(Dial("Reverb Mix", 0f), "out", reverb, "mix");
        var comp = Unit("fx.compressor", "Compressor", 2600f, 20f);
        // The threshold range is given as 0 to -40, so the dial's 0 start is the 0 end.
        Link(Dial("Comp Amount", 0f), "out", comp, "threshold", 0f, -40f);
        Link(Dial("Comp Makeup", 0f), "out", comp, "makeupDb", 0f, 12f);
        // The amp multipliers have a single "out" port while each effect has outL and outR, so the
        // first stage reads ampL and ampR and each later stage reads the stage before it.
        ModuleInstance previous = ampL;
        var first = true;
        foreach (var stage in new[] { drive, eq, phaser, flanger, chorus, delay, reverb, comp })
        {
            Link(first ? ampL : previous, first ? "out" : "outL", stage, "inL");
            Link(first ? ampR : previous, first ? "out" : "outR", stage, "inR");
            previous = stage;
            first = false;
        }
        // One dial, starting at 0.25, scales both sides. Each gain feeds the device's own outL or
        // outR through a null-module wire.
        var level = Dial("Output Level", 0.25f);
        foreach (var side in new[] { "L", "R" })
        {
            var gain = Unit(GraphPrimitives.MultiplierTypeId, "Output Gain " + side, 2760f, side == "L" ? 20f : 90f);
            Link(comp, "out" + side, gain, "a");
            Link(level, "out", gain, "b");
            Link(gain, "out", null, "out" + side);
        }
        // Moves to a fresh control column for the LFO shape, glide, velocity and noise controls
        // placed below.
        NextColumn();

        // The modulation sources: four LFOs and four macros (the envelopes are above).
        foreach (var (index, rate) in new[] { (1, 2f), (2, 0.5f), (3, 4f), (4, 0.25f) })
        {
            var lfo = Unit("mod.lfo", $"LFO {index}", 2920f, 20f + index * 70f);
            lfo.Params["rate"] = rate;
            lfo.Params["wave"] = 0f;
            if (index == 1) SynthVoiceParts.AppendLfoShapeControls(def, lfo, 20f + column * 200f, 20f, 50f);
        }
        // Four macro controls start at 0 and stack in the same column from the current row.
        for (var index = 1; index <= 4; index++) Control(GraphPrimitives.MacroTypeId, $"Macro {index}", 0f);

        // Glide, velocity and noise controls sit at rows 400, 450 and 500 of the current column.
        // The noise layer feeds filter 1's inL and inR.
        SynthVoiceParts.AppendGlideStage(def, 20f + column * 200f, 400f, 3080f, 20f);
        SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, 20f + column * 200f, 450f, 3080f, 120f);
        SynthVoiceParts.AppendNoiseLayer(def, filter, "inL", "inR", 20f + column * 200f, 500f, 50f, 600f, 1000f);
        StoreModuleFaces.Mark(def);
        return def;
    }

    /// <summary>True when the preset holds values for a sample player (a wave-bank slot it plays).</summary>
    public static bool CarriesSample(Preset preset) =>
        preset.Values.Keys.Any(k => k.StartsWith(WaveBankPlayerModule.TypeId + "#", StringComparison.Ordinal));

    /// <summary>
    /// Gives the device a sample player into filter 1, one shot per note from the wave bank's slot
    /// it names, at "Sample Level". False when the device has one already.
    /// </summary>
    public static bool EnsureSamplePlayer(ChainDevice device)
    {
        // Any existing wave-bank player counts, whatever its name, so repeated calls add only one.
        if (device.Components.Exists(c => c.ModuleTypeId == WaveBankPlayerModule.TypeId)) return false;
        // First throws when the device has no component named "Filter".
        var filter = device.Components.First(c => c.Name == "Filter");
        var player = new ModuleInstance
        {
            ModuleTypeId = WaveBankPlayerModule.TypeId, Name = SamplePlayerName, EditorX = 600f, EditorY = 1060f,
            Params = { ["oneShot"] = 1f },
        };
        // An unscaled level dial starting at 0.7; both sides' gains read it.
        var level = new ModuleInstance { ModuleTypeId = GraphPrimitives.DialTypeId, Name = "Sample Level", EditorX = 420f, EditorY = 1060f, Params = { ["value"] = 0.7f } };
        device.Components.Add(player);
        device.Components.Add(level);
        device.Wires.Add(new Wire { FromPortId = ChainMath.NotesGatePort, ToModuleId = player.Id, ToPortId = "gate" });
        device.Wires.Add(new Wire { FromPortId = ChainMath.NotesTriggerPort, ToModuleId = player.Id, ToPortId = "trigger" });
        // Like the oscillators, each side's player output is multiplied by the level and fed into
        // filter 1's matching input.
        foreach (var side in new[] { "L", "R" })
        {
            var gain = new ModuleInstance { ModuleTypeId = GraphPrimitives.MultiplierTypeId, Name = "Sample Gain " + side, EditorX = 760f, EditorY = 1060f };
            device.Components.Add(gain);
            device.Wires.Add(new Wire { FromModuleId = player.Id, FromPortId = "out" + side, ToModuleId = gain.Id, ToPortId = "a" });
            device.Wires.Add(new Wire { FromModuleId = level.Id, FromPortId = "out", ToModuleId = gain.Id, ToPortId = "b" });
            device.Wires.Add(new Wire { FromModuleId = gain.Id, FromPortId = "out", ToModuleId = filter.Id, ToPortId = "in" + side });
        }
        return true;
    }
}
