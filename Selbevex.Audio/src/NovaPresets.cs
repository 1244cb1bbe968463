/*
 * Builds the factory preset list for the Nova device. Each entry gets a fresh device from
 * NovaModule.BuildDevice, runs one tuning method over it, then stores the resulting parameter
 * values with the device's target type id. Tuning methods work in real units (voices, cents,
 * hertz, seconds), and small helpers map those onto the normalised value each named component
 * stores under its "value" key. Components are found by name, so every name used here must exist
 * in the built device or the build throws. Presets share no state, because each tuning changes
 * only its own device.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>Factory banks for the Nova wavetable synth.</summary>
public static class NovaPresets
{
    /// <summary>
    /// Each call returns a new list with entries in the order written here. Ids are parsed from
    /// fixed strings, so a preset keeps the same id every time the bank is rebuilt.
    /// </summary>
    public static List<Preset> BuildAll() => new()
    {
        // Neutral baseline — the instrument's own defaults.
        Build(Guid.Parse("20fa0000-3000-4000-8000-000000000001"), "Init", TuneInit),
        Build(Guid.Parse("20fa0000-3000-4000-8000-000000000002"), "Growl Bass", TuneGrowlBass),
        Build(Guid.Parse("20fa0000-3000-4000-8000-000000000003"), "Reese Lead", TuneReeseLead),
        Build(Guid.Parse("20fa0000-3000-4000-8000-000000000004"), "Hoover Stab", TuneHooverStab),
        Build(Guid.Parse("20fa0000-3000-4000-8000-000000000005"), "Wobble Bass", TuneWobbleBass),
        Build(Guid.Parse("20fa0000-3000-4000-8000-000000000006"), "Sub reese", TuneSubReese),
        Build(Guid.Parse("20fa0000-3000-4000-8000-000000000007"), "Three piece reese", TuneThreePieceReese),
        Build(Guid.Parse("20fa0000-3000-4000-8000-000000000008"), "Drop bass", TuneDropBass),
    };

    /// <summary>
    /// Order matters here: the device must be tuned before CaptureValues reads it. A fresh device
    /// per call keeps one preset's tuning out of the next. An empty tune, as Init uses, captures
    /// the device's own defaults.
    /// </summary>
    private static Preset Build(Guid id, string name, Action<ChainDevice> tune)
    {
        var device = NovaModule.BuildDevice();
        tune(device);
        return new Preset
        {
            Id = id,
            Name = name,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
        };
    }

    /// <summary>
    /// Returns the first component whose name matches exactly. First throws
    /// InvalidOperationException when none matches, so a misspelt name fails the whole bank instead
    /// of being skipped.
    /// </summary>
    private static ModuleInstance C(ChainDevice device, string name) =>
        device.Components.First(c => c.Name == name);

    /// <summary>Dials are normalised 0..1, so every tuning step converts real
    /// units back through that same mapping.</summary>
    private static void Dial(ChainDevice device, string name, float value) =>
        C(device, name).Params["value"] = value;

    /// <summary>
    /// The table step is written as the raw index (step 2 becomes 2.0), without the 0..1 scaling
    /// the other helpers apply.
    /// </summary>
    private static void TableStep(ChainDevice d, string name, int step) => Dial(d, name, step);
    /// <summary>
    /// Maps 1..7 voices onto 0..1, so 7 voices gives (7 - 1) / 6 = 1.0 and 4 voices gives 0.5.
    /// </summary>
    private static void Voices(ChainDevice d, float voices) => Dial(d, "Unison Voices", (voices - 1f) / 6f);
    /// <summary>
    /// Maps 0..45 cents onto 0..1, so 32 cents gives 32 / 45, about 0.711.
    /// </summary>
    private static void Detune(ChainDevice d, float cents) => Dial(d, "Unison Detune", (cents - 0f) / 45f);
    /// <summary>
    /// Maps 30..9000 Hz linearly onto 0..1, so 900 Hz gives 870 / 8970, about 0.097. Nothing
    /// clamps, so a value outside the range is stored outside 0..1.
    /// </summary>
    private static void Cutoff(ChainDevice d, float hz) => Dial(d, "Filter Cutoff", (hz - 30f) / 8970f);
    /// <summary>
    /// Maps 0.5..9 onto 0..1, so 3.2 gives 2.7 / 8.5, about 0.318.
    /// </summary>
    private static void Resonance(ChainDevice d, float r) => Dial(d, "Filter Resonance", (r - 0.5f) / 8.5f);
    /// <summary>
    /// Maps 0.05..9 Hz onto 0..1, so Wobble Bass's 5.5 Hz gives 5.45 / 8.95, about 0.609.
    /// </summary>
    private static void LfoRateHz(ChainDevice d, float hz) => Dial(d, "LFO Rate", (hz - 0.05f) / 8.95f);

    /// <summary>
    /// Attack, decay and release are seconds over a 0..5 s range, while sustain is already a 0..1
    /// level and is written unchanged. For example, a 0.004 s attack stores 0.0008.
    /// </summary>
    private static void AmpEnv(ChainDevice d, float a, float dc, float s, float r)
    {
        Dial(d, "Amp Attack", a / 5f); Dial(d, "Amp Decay", dc / 5f);
        Dial(d, "Amp Sustain", s); Dial(d, "Amp Release", r / 5f);
    }

    /// <summary>
    /// Same mapping as AmpEnv, applied to the mod envelope's four dials.
    /// </summary>
    private static void ModEnv(ChainDevice d, float a, float dc, float s, float r)
    {
        Dial(d, "Mod Attack", a / 5f); Dial(d, "Mod Decay", dc / 5f);
        Dial(d, "Mod Sustain", s); Dial(d, "Mod Release", r / 5f);
    }

    /// <summary>
    /// Maps 0..2 s onto 0..1, so 0.27 s gives 0.135.
    /// </summary>
    private static void Glide(ChainDevice d, float seconds) => Dial(d, "Glide", seconds / 2f);

    // Init: just the defaults — the served starting point.
    private static void TuneInit(ChainDevice d) { }

    // Growl Bass: classic unison bass, growly filter.
    private static void TuneGrowlBass(ChainDevice d)
    {
        TableStep(d, "Table A", 2); TableStep(d, "Table B", 0);
        Dial(d, "Osc A Position", 0.15f); Dial(d, "Osc B Position", 0.10f);
        Voices(d, 7); Detune(d, 32);
        Cutoff(d, 900); Resonance(d, 3.2f);
        Dial(d, "Filter Drive", 0.7f); Dial(d, "Saturator Drive", 0.6f);
        AmpEnv(d, 0.004f, 0.10f, 0.85f, 0.14f);
        ModEnv(d, 0.002f, 0.35f, 0.10f, 0.15f);
        LfoRateHz(d, 1.2f);
        Dial(d, "Output Level", 0.40f);
    }

    // Reese Lead: wide unison, singing lead.
    private static void TuneReeseLead(ChainDevice d)
    {
        TableStep(d, "Table A", 1); TableStep(d, "Table B", 1);
        Dial(d, "Osc A Position", 0.4f); Dial(d, "Osc B Position", 0.5f);
        Voices(d, 4); Detune(d, 18);
        Cutoff(d, 2600); Resonance(d, 2.0f);
        Dial(d, "Filter Drive", 0.35f); Dial(d, "Saturator Drive", 0.25f);
        AmpEnv(d, 0.020f, 0.30f, 0.75f, 0.50f);
        ModEnv(d, 0.050f, 0.60f, 0.20f, 0.40f);
        LfoRateHz(d, 0.3f);
        Dial(d, "Output Level", 0.50f);
    }

    // Hoover Stab: fast filter sweep — a short stab.
    private static void TuneHooverStab(ChainDevice d)
    {
        TableStep(d, "Table A", 3); TableStep(d, "Table B", 2);
        Dial(d, "Osc A Position", 0.05f); Dial(d, "Osc B Position", 0.05f);
        Voices(d, 6); Detune(d, 26);
        Cutoff(d, 1500); Resonance(d, 4.5f);
        Dial(d, "Filter Drive", 0.5f); Dial(d, "Saturator Drive", 0.4f);
        AmpEnv(d, 0.002f, 0.22f, 0.0f, 0.18f);
        ModEnv(d, 0.001f, 0.18f, 0.0f, 0.12f);
        LfoRateHz(d, 0.6f);
        Dial(d, "Output Level", 0.45f);
    }

    // Wobble Bass: the LFO is the point here.
    private static void TuneWobbleBass(ChainDevice d)
    {
        TableStep(d, "Table A", 2); TableStep(d, "Table B", 4);
        Dial(d, "Osc A Position", 0.5f); Dial(d, "Osc B Position", 0.35f);
        Voices(d, 5); Detune(d, 24);
        Cutoff(d, 1100); Resonance(d, 5.5f);
        Dial(d, "Filter Drive", 0.65f); Dial(d, "Saturator Drive", 0.5f);
        AmpEnv(d, 0.003f, 0.08f, 0.90f, 0.10f);
        ModEnv(d, 0.002f, 0.20f, 0.30f, 0.15f);
        LfoRateHz(d, 5.5f);
        Dial(d, "Output Level", 0.40f);
    }

    // Sub Reese: a low, dark bass with full sustain, a long release and glide
    // between notes.
    private static void TuneSubReese(ChainDevice d)
    {
        TableStep(d, "Table A", 1); TableStep(d, "Table B", 0);
        Dial(d, "Osc A Position", 0.2f); Dial(d, "Osc B Position", 0.15f);
        Voices(d, 3); Detune(d, 6);
        // 161 Hz stores (161 - 30) / 8970, about 0.0146, which sits near the bottom of the cutoff
        // range.
        Cutoff(d, 161); Resonance(d, 2.2f);
        // Filter Slope is set only in this preset, and it is written as a raw 1 with no unit
        // conversion.
        Dial(d, "Filter Slope", 1f);
        Dial(d, "Filter Drive", 0.3f); Dial(d, "Saturator Drive", 0.35f);
        // The 5 s release maps to exactly 1.0, the top of the release dial.
        AmpEnv(d, 0.012f, 0.15f, 1.00f, 5.00f);
        ModEnv(d, 0.01f, 0.3f, 0.6f, 0.5f);
        LfoRateHz(d, 0.15f);
        Glide(d, 0.27f);
        Dial(d, "Velocity", 0.3f);
        Dial(d, "Output Level", 0.55f);
    }

    // Three piece reese: wide unison, low cutoff, slow attack and a short glide.
    private static void TuneThreePieceReese(ChainDevice d)
    {
        TableStep(d, "Table A", 1); TableStep(d, "Table B", 1);
        Dial(d, "Osc A Position", 0.3f); Dial(d, "Osc B Position", 0.45f);
        Voices(d, 6); Detune(d, 40);
        Cutoff(d, 204); Resonance(d, 1.3f);
        Dial(d, "Filter Drive", 0.45f); Dial(d, "Saturator Drive", 0.4f);
        // The 0.6 s amp attack stores 0.12, the slowest attack in the bank.
        AmpEnv(d, 0.6f, 0.30f, 1.0f, 0.4f);
        ModEnv(d, 0.20f, 0.5f, 0.5f, 0.3f);
        LfoRateHz(d, 0.10f);
        Glide(d, 0.08f);
        Dial(d, "Velocity", 0.35f);
        Dial(d, "Output Level", 0.5f);
    }

    // Drop bass: narrow unison with a filter envelope that decays back.
    private static void TuneDropBass(ChainDevice d)
    {
        TableStep(d, "Table A", 1); TableStep(d, "Table B", 2);
        Dial(d, "Osc A Position", 0.35f); Dial(d, "Osc B Position", 0.1f);
        // Two voices store (2 - 1) / 6, about 0.167, and 3 cents stores about 0.067. Together
        // these keep the unison narrow.
        Voices(d, 2); Detune(d, 3);
        Cutoff(d, 2400); Resonance(d, 1.1f);
        Dial(d, "Filter Drive", 0.5f); Dial(d, "Saturator Drive", 0.6f);
        AmpEnv(d, 0.001f, 1.0f, 1.0f, 0.02f);         // sustain 1 (held-note performance)
        ModEnv(d, 0.001f, 0.4f, 0.3f, 0.1f);
        LfoRateHz(d, 0.2f);
        Dial(d, "Velocity", 0.45f);
        Dial(d, "Output Level", 0.5f);
    }
}
