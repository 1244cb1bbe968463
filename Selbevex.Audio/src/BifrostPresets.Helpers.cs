using Selbevex.Core;

namespace Selbevex.Audio;

// The patch-definition helpers: each writes plain values into the named components of a Bifrost device.
public static partial class BifrostPresets
{
    /// <summary>
    /// The general bank's ids. The same index scheme as GrrowlId, but in the "3000" group.
    /// </summary>
    static Guid NextId(int index) => Guid.Parse($"b1f205f0-3000-4000-8000-{index:x12}");

    // One preset from a tuning. Built on a fresh device, so everything not set is the shipped default.
    static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune)
    {
        // Each preset starts from a new device, so no value or routing carries over from the
        // previous preset.
        ChainDevice device = BifrostModule.BuildDevice();
        // The tuning runs before Macros, so Macros can see which macros the patch has already
        // routed.
        tune(device);
        // Macros runs before capture, so the default assignments end up in the stored preset.
        Macros(device);
        var preset = new Preset
        {
            Id = id, Name = name, Category = folder,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
        };
        ModMatrixMath.Capture(device, preset);
        preset.Values = PresetMath.CaptureValues(device);
        return preset;
    }

    // The four macros' default assignments, added only where the patch has not routed that macro itself.
    static void Macros(ChainDevice device)
    {
        (string Source, string Destination, float Depth)[] assigns =
        [
            ("Macro 1", "Cutoff", .5f), ("Macro 2", "Reverb Mix", .6f),
            ("Macro 3", "Osc A Position", .6f), ("Macro 4", "Osc A Warp Amount", .7f),
        ];
        // Only the source label is checked. A patch that routes a macro anywhere drops that
        // macro's whole default, while a destination that already has another modulator still
        // receives the macro.
        foreach (var (macro, destination, depth) in assigns)
            if (!ModMatrixMath.Slots(device.Components, device.Wires).Exists(row => row.SourceLabel == macro)) Route(device, macro, destination, depth);
    }

    // The value of one parameter component, by name.
    static void Set(ChainDevice device, string component, float value)
        => device.Components.First(c => c.Name == component).Params["value"] = value;

    // A number inside a range, as the 0..1 value a parameter stores.
    static float Norm(float value, float min, float max) => Math.Clamp((value - min) / (max - min), 0, 1);

    // One oscillator: table, position 0..1, warp 0 off / 1 bend / 2 sync / 3 fold / 4 mirror,
    // semitones, cents, unison 1..7, detune cents, level and pan.
    static void A(ChainDevice d, float table, float position = 0, float warp = 0, float warpAmt = 0, float semis = 0, float cents = 0, int unison = 1, float detune = 12, float level = 0.85f, float pan = 0.5f)
        => Osc(d, "A", table, position, warp, warpAmt, semis, cents, unison, detune, level, pan);
    /// <summary>
    /// B and C differ from A only in their default level: 0.6 and 0.5 against 0.85.
    /// </summary>
    static void B(ChainDevice d, float table, float position = 0, float warp = 0, float warpAmt = 0, float semis = 0, float cents = 0, int unison = 1, float detune = 12, float level = 0.6f, float pan = 0.5f)
        => Osc(d, "B", table, position, warp, warpAmt, semis, cents, unison, detune, level, pan);
    static void C(ChainDevice d, float table, float position = 0, float warp = 0, float warpAmt = 0, float semis = 0, float cents = 0, int unison = 1, float detune = 12, float level = 0.5f, float pan = 0.5f)
        => Osc(d, "C", table, position, warp, warpAmt, semis, cents, unison, detune, level, pan);

    /// <summary>
    /// Every call writes all ten parameters, so any argument left out takes this helper's default,
    /// not the device's.
    /// </summary>
    static void Osc(ChainDevice d, string which, float table, float position, float warp, float warpAmt, float semis, float cents, int unison, float detune, float level, float pan = 0.5f)
    {
        // Table and warp are indices, written raw; everything else is clamped or scaled to 0..1.
        Set(d, $"Osc {which} Table", table);
        Set(d, $"Osc {which} Position", Math.Clamp(position, 0, 1));
        Set(d, $"Osc {which} Warp", warp);
        Set(d, $"Osc {which} Warp Amount", Math.Clamp(warpAmt, 0, 1));
        // Coarse spans ±24 semitones: 12 stores 0.75 and -12 stores 0.25; values beyond the range
        // clamp.
        Set(d, $"Osc {which} Coarse", Norm(semis, -24, 24));
        // Fine spans ±50 cents: 22 stores 0.72.
        Set(d, $"Osc {which} Fine", Norm(cents / 100, -0.5f, 0.5f));
        // Unison is linear over 1..7: 3 stores 0.333 and 1 stores 0.
        Set(d, $"Osc {which} Unison", Norm(unison, 1, 7));
        Set(d, $"Osc {which} Detune", Norm(detune, 0, 50));
        Set(d, $"Osc {which} Level", Math.Clamp(level, 0, 1));
        Set(d, $"Osc {which} Pan", Math.Clamp(pan, 0, 1));
    }

    // Sub oscillator: its octave setting and where it sits in the mix.
    static void Sub(ChainDevice d, float octave = 0, float level = 0.5f)
    {
        Set(d, "Sub Octave", octave);
        Set(d, "Sub Level", Math.Clamp(level, 0, 1));
    }

    /// <summary>
    /// pink selects Noise Type 1; white is 0.
    /// </summary>
    static void Noise(ChainDevice d, float level, bool pink = false)
    {
        Set(d, "Noise Level", Math.Clamp(level, 0, 1));
        Set(d, "Noise Type", pink ? 1 : 0);
    }

    // Filter 1: kind, slope, cutoff in Hz, resonance, drive, envelope amount and key tracking.
    static void Filt(ChainDevice d, float kind, float slope, float hz, float resonance = 0.7f, float drive = 0, float env = 0, float keyTrack = 0.35f)
    {
        Set(d, "Filter Kind", kind);
        Set(d, "Filter Slope", slope);
        // Cutoff is linear over 20..12000 Hz: 4000 stores ≈ 0.332, and anything below 20 Hz stores
        // 0.
        Set(d, "Cutoff", Norm(hz, 20, 12000));
        // Resonance spans 0.5..10: the 0.7 default stores ≈ 0.021.
        Set(d, "Resonance", Norm(resonance, 0.5f, 10));
        Set(d, "Filter Drive", Math.Clamp(drive, 0, 1));
        Set(d, "Filter Env Amount", Math.Clamp(env, 0, 1));
        Set(d, "Key Track", Math.Clamp(keyTrack, 0, 1));
    }

    // Filter 2, with its own mix.
    static void Filt2(ChainDevice d, float kind, float slope, float hz, float mix, float resonance = 0.7f, float drive = 0)
    {
        // Filt2 takes mix before resonance and has no envelope or key-tracking arguments.
        Set(d, "Filter 2 Kind", kind);
        Set(d, "Filter 2 Slope", slope);
        Set(d, "Filter 2 Cutoff", Norm(hz, 20, 12000));
        Set(d, "Filter 2 Resonance", Norm(resonance, 0.5f, 10));
        Set(d, "Filter 2 Drive", Math.Clamp(drive, 0, 1));
        Set(d, "Filter 2 Mix", Math.Clamp(mix, 0, 1));
    }

    // Amp envelope. attack/decay/release in seconds, sustain 0..1.
    static void Amp(ChainDevice d, float attack, float decay, float sustain, float release)
    {
        // Times are linear over 0..10 s: 0.004 stores 0.0004.
        Set(d, "Amp Attack", Norm(attack, 0, 10));
        Set(d, "Amp Decay", Norm(decay, 0, 10));
        Set(d, "Amp Sustain", Math.Clamp(sustain, 0, 1));
        Set(d, "Amp Release", Norm(release, 0, 10));
    }

    // Mod envelope, same units.
    static void ModEnv(ChainDevice d, float attack, float decay, float sustain, float release)
    {
        Set(d, "Mod Attack", Norm(attack, 0, 10));
        Set(d, "Mod Decay", Norm(decay, 0, 10));
        Set(d, "Mod Sustain", Math.Clamp(sustain, 0, 1));
        Set(d, "Mod Release", Norm(release, 0, 10));
    }

    // The LFOs: rate in Hz and wave shape.
    static void Lfo1(ChainDevice d, float hz, float wave = 0) { Rate(d, "LFO 1", hz); Set(d, "LFO Wave", wave); }
    /// <summary>
    /// Lfo1 always writes the separate "LFO Wave" component, using 0 when the wave is omitted. Lfo2
    /// and Lfo write the LFO's own "wave" key only when it is nonzero, and otherwise leave the
    /// device's wave.
    /// </summary>
    static void Lfo2(ChainDevice d, float hz, float wave = 0) { Rate(d, "LFO 2", hz); if (wave != 0) Comp(d, "LFO 2").Params["wave"] = wave; }
    static void Lfo(ChainDevice d, int index, float hz, float wave = 0) { Rate(d, $"LFO {index}", hz); if (wave != 0) Comp(d, $"LFO {index}").Params["wave"] = wave; }
    /// <summary>
    /// The rate is stored in Hz, unscaled.
    /// </summary>
    static void Rate(ChainDevice d, string lfo, float hz) => Comp(d, lfo).Params["rate"] = hz;

    // Envelope 3, same units as the others.
    static void Env3(ChainDevice d, float attack, float decay, float sustain, float release)
    { Set(d, "Env 3 Attack", Norm(attack, 0, 10)); Set(d, "Env 3 Decay", Norm(decay, 0, 10)); Set(d, "Env 3 Sustain", Math.Clamp(sustain, 0, 1)); Set(d, "Env 3 Release", Norm(release, 0, 10)); }

    // A component by name.
    static ModuleInstance Comp(ChainDevice d, string name) => d.Components.First(c => c.Name == name);

    // A modulation routing from a named source to a named destination.
    static void Route(ChainDevice d, string source, string destination, float depth)
    {
        // An unknown source throws instead of being skipped, so one bad label stops the whole bank
        // build.
        ModMatrixMath.Source src = ModMatrixMath.Sources(d.Components).FirstOrDefault(s => s.Label == source)
            ?? throw new InvalidOperationException($"Bifrost has no modulation source \"{source}\".");
        ModuleInstance dst = Comp(d, destination);
        // Depth is clamped to -1..1. Attach returning null means no wire was added, and that is
        // treated as an error.
        if (ModMatrixMath.Attach(d.Components, d.Wires, src, dst, null!, Math.Clamp(depth, -1f, 1f)) is null)
            throw new InvalidOperationException($"\"{destination}\" drives nothing, so there is nothing for \"{source}\" to modulate.");
    }

    // One macro knob's value, by index.
    static void Macro(ChainDevice d, int index, float value)
        => Set(d, $"Macro {index}", Math.Clamp(value, 0, 1));

    /// <summary>
    /// Fx writes all eight effect parameters, so calling it for one effect resets the others to
    /// these defaults.
    /// </summary>
    static void Fx(ChainDevice d, float drive = 0, float driveMix = 1, float chorus = 0,
        float delayTime = 0.375f, float delayFeedback = 0.35f, float delayMix = 0,
        float reverbSize = 0.5f, float reverbMix = 0)
    {
        Set(d, "Drive", Math.Clamp(drive, 0, 1));
        Set(d, "Drive Mix", Math.Clamp(driveMix, 0, 1));
        Set(d, "Chorus Mix", Math.Clamp(chorus, 0, 1));
        // Delay time spans 0.001..2 s: the 0.375 default stores ≈ 0.187.
        Set(d, "Delay Time", Norm(delayTime, 0.001f, 2));
        // Feedback is capped at 0.95: 0.55 stores ≈ 0.579.
        Set(d, "Delay Feedback", Norm(delayFeedback, 0, 0.95f));
        Set(d, "Delay Mix", Math.Clamp(delayMix, 0, 1));
        Set(d, "Reverb Size", Math.Clamp(reverbSize, 0, 1));
        Set(d, "Reverb Mix", Math.Clamp(reverbMix, 0, 1));
    }

    // The rest of the effect chain: phaser, flanger, compressor.
    static void Tail(ChainDevice d, float phaserDepth = 0, float phaserRate = 0.6f, float phaserFeedback = 0.3f,
        float flangerMix = 0, float comp = 0, float makeup = 0)
    {
        // Phaser rate spans 0.05..8 Hz: 0.6 stores ≈ 0.069.
        Set(d, "Phaser Rate", Norm(phaserRate, 0.05f, 8));
        Set(d, "Phaser Depth", Math.Clamp(phaserDepth, 0, 1));
        Set(d, "Phaser Feedback", Norm(phaserFeedback, 0, 0.95f));
        Set(d, "Flanger Mix", Math.Clamp(flangerMix, 0, 1));
        Set(d, "Comp Amount", Math.Clamp(comp, 0, 1));
        Set(d, "Comp Makeup", Math.Clamp(makeup, 0, 1));
    }

    // Three-band EQ: gains in dB, the mid at its frequency in Hz.
    static void Tone(ChainDevice d, float low = 0, float mid = 0, float high = 0, float mfrq = 1000)
    {
        // Gains span ±18 dB: -12 stores 0.167 and 0 stores 0.5.
        Set(d, "EQ Low", Norm(low, -18, 18));
        Set(d, "EQ Mid", Norm(mid, -18, 18));
        // Mid frequency spans 150..8000 Hz: 1000 stores ≈ 0.108.
        Set(d, "EQ Mid Freq", Norm(mfrq, 150, 8000));
        Set(d, "EQ High", Norm(high, -18, 18));
    }

    static void Out(ChainDevice d, float level) => Set(d, "Output Level", Math.Clamp(level, 0, 1));
}
