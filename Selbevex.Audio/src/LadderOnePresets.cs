/*
 * Builds the LadderOne factory bank. For each preset it makes a fresh default device, runs one
 * tune method that turns dials, and snapshots the result into a Preset. The unit helpers convert
 * seconds, hertz, semitones and voice counts into dial positions by linear scaling. Every helper
 * funnels into Dial, which finds a component by name and writes its "value" parameter. Build must
 * run the tune before capturing, because the capture reads the device as it stands. Any dial a
 * tune leaves alone keeps its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Factory bank for LadderOne: basses, leads, swells and plucks. Each is authored the way a
/// user would — a handful of dials turned from the default patch.
///
/// Osc 2 Coarse is a SEMITONE offset spanning -24..24, so the dial's zero sits two octaves down.
/// </summary>
public static class LadderOnePresets
{
    /// <summary>
    /// Returns a new list on every call. The fourteen Ids are fixed literals, so a given preset
    /// gets the same Id on every build. The Init entry captures the untouched default patch, since
    /// its tune does nothing.
    /// </summary>
    public static List<Preset> BuildAll() => new()
    {
        Build(new("1adde100-3000-4000-8000-000000000001"), "Init",               TuneInit),
        Build(new("1adde100-3000-4000-8000-000000000002"), "Fat Bass",           TuneFatBass),
        Build(new("1adde100-3000-4000-8000-000000000003"), "Screaming Lead",     TuneScreamingLead),
        Build(new("1adde100-3000-4000-8000-000000000004"), "Sub Bass",           TuneSubBass),
        Build(new("1adde100-3000-4000-8000-000000000005"), "Analog Pluck",       TuneAnalogPluck),
        Build(new("1adde100-3000-4000-8000-000000000006"), "Deep sub",           TuneDeepSub),
        Build(new("1adde100-3000-4000-8000-000000000007"), "Warm swell",         TuneWarmSwell),
        Build(new("1adde100-3000-4000-8000-000000000008"), "Bounce bass",        TuneBounceBass),
        Build(new("1adde100-3000-4000-8000-000000000009"), "Starlight lead",     TuneStarlightLead),
        Build(new("1adde100-3000-4000-8000-00000000000a"), "Sub swell",          TuneSubSwell),
        Build(new("1adde100-3000-4000-8000-00000000000b"), "Sub reese",          TuneSubReese),
        Build(new("1adde100-3000-4000-8000-00000000000c"), "Sub layer",          TuneSubLayer),
        Build(new("1adde100-3000-4000-8000-00000000000d"), "Three piece reese",  TuneThreePiece),
        Build(new("1adde100-3000-4000-8000-00000000000e"), "Noise drive pluck",  TuneNoiseDrivePluck),
    };

    /// <summary>
    /// A fresh device per preset keeps one tune's changes out of the next. Both the type id and the
    /// value snapshot are taken only after tune has run.
    /// </summary>
    private static Preset Build(Guid id, string name, Action<ChainDevice> tune)
    {
        ChainDevice d = LadderOneModule.BuildDevice();
        tune(d);
        return new Preset
        {
            Id = id,
            Name = name,
            TargetTypeId = PresetMath.ResolveTargetTypeId(d),
            Values = PresetMath.CaptureValues(d),
        };
    }

    /// <summary>
    /// Matches the exact, case-sensitive name. First throws InvalidOperationException when nothing
    /// matches, so a misspelt name in any tune makes BuildAll throw. If two components share a
    /// name, the earlier one wins.
    /// </summary>
    private static ModuleInstance C(ChainDevice d, string name) => d.Components.First(c => c.Name == name);

    /// <summary>
    /// Stores the number as given, with no clamping. A helper fed a value outside its range lands
    /// outside 0..1: for example, Osc2Coarse with 30 semitones stores 54 / 48 = 1.125.
    /// </summary>
    private static void Dial(ChainDevice d, string name, float v) => C(d, name).Params["value"] = v;

    /// <summary>Semitones, -24..24, so the dial is (value + 24) / 48.</summary>
    private static void Osc2Coarse(ChainDevice d, float semitones) => Dial(d, "Osc 2 Coarse", (semitones + 24f) / 48f);

    /// <summary>Voices, 1..7, so the dial is (value - 1) / 6.</summary>
    private static void UnisonVoices(ChainDevice d, float voices) => Dial(d, "Unison Voices", (voices - 1f) / 6f);

    /// <summary>
    /// Unlike the range helpers, this stores the choice index itself rather than a fraction: table
    /// 2 is written as 2.0.
    /// </summary>
    private static void Osc2Table(ChainDevice d, int choice) => Dial(d, "Osc 2 Table", choice);

    /// <summary>Attack, decay and release come in seconds over an 8 s dial; sustain is a level.</summary>
    private static void FilterEnv(ChainDevice d, float a, float dec, float sus, float r)
    {
        // Times share one linear 0..8 s scale, so a 0.18 s decay becomes 0.18 / 8 = 0.0225.
        // Sustain alone passes through unscaled.
        Dial(d, "Filter Attack", a / 8f);
        Dial(d, "Filter Decay", dec / 8f);
        Dial(d, "Filter Sustain", sus);
        Dial(d, "Filter Release", r / 8f);
    }

    /// <summary>
    /// Same scaling as FilterEnv, applied to the Amp components. An 8 s release lands exactly on 1.
    /// </summary>
    private static void AmpEnv(ChainDevice d, float a, float dec, float sus, float r)
    {
        Dial(d, "Amp Attack", a / 8f);
        Dial(d, "Amp Decay", dec / 8f);
        Dial(d, "Amp Sustain", sus);
        Dial(d, "Amp Release", r / 8f);
    }

    /// <summary>20..12000 Hz → 0..1, so the dial is (hz - 20) / 11980.</summary>
    private static void Cutoff(ChainDevice d, float hz) => Dial(d, "Cutoff", (hz - 20f) / 11980f);

    /// <summary>
    /// The dial spans 0..2 s of glide.
    /// </summary>
    private static void Glide(ChainDevice d, float seconds) => Dial(d, "Glide", seconds / 2f);

    /// <summary>
    /// Level is stored as given. Tone maps 200..6000 Hz onto 0..1, so 200 Hz stores 0.
    /// </summary>
    private static void Click(ChainDevice d, float level, float toneHz)
    {
        Dial(d, "Click Level", level);
        Dial(d, "Click Tone", (toneHz - 200f) / 5800f);
    }

    // ----- the tunes ----------------------------------------------------------------

    private static void TuneInit(ChainDevice d) { }

    private static void TuneFatBass(ChainDevice d)
    {
        // Six voices give (6 − 1) / 6 ≈ 0.833 on the dial.
        UnisonVoices(d, 6);
        Dial(d, "Unison Detune", 0.35f);
        Dial(d, "Unison Width", 0.7f);
        Osc2Table(d, 2);
        // −12 semitones gives (−12 + 24) / 48 = 0.25, one octave below a zero offset.
        Osc2Coarse(d, -12f);
        Dial(d, "Osc 1 Level", 0.9f);
        Dial(d, "Osc 2 Level", 0.75f);

        Dial(d, "Cutoff", 0.32f);              // about 3.9 kHz
        Dial(d, "Resonance", 0.25f);
        Dial(d, "Drive", 0.4f);
        Dial(d, "Filter Env Amount", 0.55f);
        // The 0.18 s decay and 0.15 s release store 0.0225 and 0.01875. The sustain of 0.15 is
        // stored as is.
        FilterEnv(d, 0.001f, 0.18f, 0.15f, 0.15f);

        AmpEnv(d, 0.002f, 0.15f, 0.85f, 0.2f);
        Dial(d, "Output Level", 0.55f);
    }

    private static void TuneScreamingLead(ChainDevice d)
    {
        // Two voices give (2 − 1) / 6 ≈ 0.167.
        UnisonVoices(d, 2);
        Dial(d, "Unison Detune", 0.15f);
        Dial(d, "Unison Width", 0.3f);
        Osc2Table(d, 1);
        // Zero semitones sits at the dial's centre, (0 + 24) / 48 = 0.5.
        Osc2Coarse(d, 0f);
        Dial(d, "Osc 1 Level", 0.85f);
        Dial(d, "Osc 2 Level", 0.5f);

        Dial(d, "Cutoff", 0.5f);               // ~6 kHz
        Dial(d, "Resonance", 0.8f);
        Dial(d, "Drive", 0.75f);
        Dial(d, "Filter Env Amount", 0.7f);
        FilterEnv(d, 0.005f, 0.4f, 0.35f, 0.3f);

        AmpEnv(d, 0.003f, 0.3f, 0.75f, 0.25f);
        Dial(d, "Output Level", 0.42f);
    }

    private static void TuneSubBass(ChainDevice d)
    {
        // One voice stores dial 0.
        UnisonVoices(d, 1);
        Dial(d, "Unison Detune", 0.1f);
        Dial(d, "Unison Width", 0.1f);
        Osc2Table(d, 2);
        Osc2Coarse(d, -12f);
        Dial(d, "Osc 1 Level", 0.6f);
        Dial(d, "Osc 2 Level", 0.95f);

        // Written as a raw dial. Through the Cutoff helper's mapping, 0.28 corresponds to 20 +
        // 0.28 × 11980 ≈ 3374 Hz.
        Dial(d, "Cutoff", 0.28f);
        Dial(d, "Resonance", 0.1f);
        Dial(d, "Drive", 0.2f);
        Dial(d, "Filter Env Amount", 0.1f);
        FilterEnv(d, 0.01f, 0.3f, 0.9f, 0.3f);

        AmpEnv(d, 0.005f, 0.1f, 0.9f, 0.25f);
        Dial(d, "Output Level", 0.625f);
    }

    /// <summary>
    /// A sharp stab rather than a bass: the filter envelope carries most of the character and
    /// the amp envelope is low-sustain, so it reads as a percussive pluck. Osc 2 up a fifth (+7).
    /// </summary>
    private static void TuneAnalogPluck(ChainDevice d)
    {
        UnisonVoices(d, 3);
        Dial(d, "Unison Detune", 0.3f);
        Dial(d, "Unison Width", 0.5f);
        Osc2Table(d, 0);
        // +7 semitones gives 31 / 48 ≈ 0.646.
        Osc2Coarse(d, 7f);
        Dial(d, "Osc 1 Level", 0.8f);
        Dial(d, "Osc 2 Level", 0.4f);

        Dial(d, "Cutoff", 0.45f);
        Dial(d, "Resonance", 0.55f);
        Dial(d, "Drive", 0.3f);
        Dial(d, "Filter Env Amount", 0.65f);
        // Filter sustain is 0, and the 0.1 s decay stores 0.0125.
        FilterEnv(d, 0.001f, 0.1f, 0f, 0.15f);

        // Amp sustain is only 0.1, and the 0.35 s decay stores 0.04375.
        AmpEnv(d, 0.001f, 0.35f, 0.1f, 0.2f);
        Dial(d, "Output Level", 0.55f);
    }

    private static void TuneDeepSub(ChainDevice d)
    {
        UnisonVoices(d, 1);
        Osc2Table(d, 1);
        Osc2Coarse(d, -12f);
        Dial(d, "Osc 1 Level", 0.3f);
        Dial(d, "Osc 2 Level", 0.95f);
        // 200 Hz maps to (200 − 20) / 11980 ≈ 0.015, near the bottom of the cutoff range.
        Cutoff(d, 200f);
        Dial(d, "Resonance", 0.15f);
        Dial(d, "Drive", 0.2f);
        Dial(d, "Filter Env Amount", 0.1f);
        FilterEnv(d, 0.2f, 0.4f, 0.9f, 0.3f);
        // Attack 0.2 s stores 0.025, decay 0.6 s stores 0.075, and sustain is full.
        AmpEnv(d, 0.2f, 0.6f, 1f, 0.35f);
        Dial(d, "Velocity", 0.35f);
        Dial(d, "Output Level", 0.836f);
    }

    /// <summary>
    /// Only Osc 1 is heard, since Osc 2 Level is 0, and the filter env amount is 0. FilterEnv is
    /// never called, so the filter envelope dials keep their defaults.
    /// </summary>
    private static void TuneWarmSwell(ChainDevice d)
    {
        UnisonVoices(d, 1);
        Dial(d, "Osc 1 Level", 0.95f);
        Dial(d, "Osc 2 Level", 0f);
        // 170 Hz maps to 150 / 11980 ≈ 0.0125.
        Cutoff(d, 170f);
        Dial(d, "Resonance", 0.1f);
        Dial(d, "Drive", 0.15f);
        Dial(d, "Filter Env Amount", 0f);
        // A 0.7 s attack stores 0.0875 and a 1 s decay stores 0.125.
        AmpEnv(d, 0.7f, 1f, 1f, 0.6f);
        Dial(d, "Velocity", 0.3f);
        Dial(d, "Output Level", 0.55f);
    }

    private static void TuneBounceBass(ChainDevice d)
    {
        UnisonVoices(d, 2);
        Dial(d, "Unison Detune", 0.12f);
        Dial(d, "Unison Width", 0.25f);
        Osc2Table(d, 2);
        Osc2Coarse(d, -12f);
        Dial(d, "Osc 1 Level", 0.9f);
        Dial(d, "Osc 2 Level", 0.45f);
        // 1800 Hz maps to 1780 / 11980 ≈ 0.149.
        Cutoff(d, 1800f);
        Dial(d, "Resonance", 0.3f);
        Dial(d, "Drive", 0.4f);
        Dial(d, "Filter Env Amount", 0.5f);
        FilterEnv(d, 0.001f, 0.12f, 0.1f, 0.1f);
        AmpEnv(d, 0.002f, 0.25f, 0.2f, 0.1f);
        // A 2400 Hz tone gives (2400 − 200) / 5800 ≈ 0.379.
        Click(d, 0.3f, 2400f);
        Dial(d, "Velocity", 0.7f);
        Dial(d, "Output Level", 0.5f);
    }

    private static void TuneStarlightLead(ChainDevice d)
    {
        UnisonVoices(d, 2);
        Dial(d, "Unison Detune", 0.1f);
        Dial(d, "Unison Width", 0.4f);
        Osc2Table(d, 2);
        Osc2Coarse(d, 0f);
        Dial(d, "Osc 1 Level", 0.8f);
        Dial(d, "Osc 2 Level", 0.6f);
        Cutoff(d, 800f);
        Dial(d, "Resonance", 0.35f);
        Dial(d, "Drive", 0.3f);
        Dial(d, "Filter Env Amount", 0.4f);
        FilterEnv(d, 0.001f, 0.4f, 0f, 0.3f);
        // With amp sustain at 0, the level heads to zero over the 0.65 s decay (dial 0.08125). The
        // 0.386 s release stores 0.04825.
        AmpEnv(d, 0.001f, 0.65f, 0f, 0.386f);
        Dial(d, "Velocity", 0.75f);
        Dial(d, "Output Level", 0.14f);
    }

    private static void TuneSubSwell(ChainDevice d)
    {
        UnisonVoices(d, 1);
        Osc2Table(d, 2);
        Osc2Coarse(d, -12f);
        Dial(d, "Osc 1 Level", 0.15f);
        Dial(d, "Osc 2 Level", 1f);
        // 120 Hz maps to 100 / 11980 ≈ 0.0083.
        Cutoff(d, 120f);
        Dial(d, "Resonance", 0.1f);
        Dial(d, "Drive", 0.1f);
        Dial(d, "Filter Env Amount", 0f);
        // Attack 1.2 s stores 0.15, decay 2 s stores 0.25 and release 1 s stores 0.125.
        AmpEnv(d, 1.2f, 2f, 1f, 1f);
        // 0.12 s of glide stores 0.12 / 2 = 0.06.
        Glide(d, 0.12f);
        Dial(d, "Velocity", 0.25f);
        Dial(d, "Output Level", 0.6f);
    }

    private static void TuneSubReese(ChainDevice d)
    {
        UnisonVoices(d, 3);
        Dial(d, "Unison Detune", 0.12f);
        Dial(d, "Unison Width", 0.5f);
        Osc2Table(d, 2);
        Osc2Coarse(d, 0f);
        Dial(d, "Osc 1 Level", 0.85f);
        Dial(d, "Osc 2 Level", 0.5f);
        Cutoff(d, 230f);
        Dial(d, "Resonance", 0.05f);
        Dial(d, "Drive", 0.3f);
        Dial(d, "Filter Env Amount", 0f);
        // Filter Slope takes a raw 1, in the same way Osc 2 Table takes an index. The panel shows
        // it as a selector.
        Dial(d, "Filter Slope", 1f);
        FilterEnv(d, 0.01f, 0.2f, 1f, 0.2f);
        // An 8 s release is the top of the 0..8 s scale, so it stores exactly 1.
        AmpEnv(d, 0.012f, 0.15f, 1f, 8f);
        // 0.27 s of glide stores 0.135.
        Glide(d, 0.27f);
        Dial(d, "Velocity", 0.3f);
        Dial(d, "Output Level", 0.42f);
    }

    private static void TuneSubLayer(ChainDevice d)
    {
        UnisonVoices(d, 1);
        Osc2Table(d, 2);
        Osc2Coarse(d, 0f);
        Dial(d, "Osc 1 Level", 0.55f);
        Dial(d, "Osc 2 Level", 0.85f);
        Cutoff(d, 140f);
        Dial(d, "Resonance", 0.05f);
        Dial(d, "Drive", 0.1f);
        Dial(d, "Filter Env Amount", 0f);
        Dial(d, "Filter Slope", 0f);
        // Attack 0.26 s stores 0.0325 and release 0.06 s stores 0.0075.
        AmpEnv(d, 0.26f, 1f, 1f, 0.06f);
        Dial(d, "Velocity", 0.25f);
        Dial(d, "Output Level", 0.42f);
    }

    private static void TuneThreePiece(ChainDevice d)
    {
        // Six voices store ≈ 0.833, and the detune here is the bank's widest at 0.8.
        UnisonVoices(d, 6);
        Dial(d, "Unison Detune", 0.8f);
        Dial(d, "Unison Width", 0.4f);
        Osc2Table(d, 0);
        Osc2Coarse(d, 0f);
        Dial(d, "Osc 1 Level", 0.8f);
        Dial(d, "Osc 2 Level", 0.5f);
        // 300 Hz maps to 280 / 11980 ≈ 0.0234.
        Cutoff(d, 300f);
        Dial(d, "Resonance", 0.12f);
        Dial(d, "Drive", 0.35f);
        Dial(d, "Filter Env Amount", 0f);
        Dial(d, "Filter Slope", 1f);
        AmpEnv(d, 0.6f, 0.3f, 1f, 0.4f);
        // 0.08 s of glide stores 0.04.
        Glide(d, 0.08f);
        Dial(d, "Velocity", 0.3f);
        Dial(d, "Output Level", 0.2f);
    }

    private static void TuneNoiseDrivePluck(ChainDevice d)
    {
        UnisonVoices(d, 1);
        Osc2Table(d, 1);
        Osc2Coarse(d, 0f);
        Dial(d, "Osc 1 Level", 1f);
        Dial(d, "Osc 2 Level", 0.8f);
        Dial(d, "Noise Level", 0.14f);
        // Like the other selector-style dials, the type is written as a raw number.
        Dial(d, "Noise Type", 0f);
        Cutoff(d, 720f);
        Dial(d, "Resonance", 0.3f);
        Dial(d, "Drive", 0.5f);
        Dial(d, "Filter Env Amount", 0.08f);
        // Decay 0.08 s stores 0.01 and release 0.05 s stores 0.00625, with sustain 0.
        FilterEnv(d, 0.001f, 0.08f, 0f, 0.05f);
        AmpEnv(d, 0.001f, 0.12f, 0f, 0.06f);
        // A 1200 Hz tone gives 1000 / 5800 ≈ 0.172.
        Click(d, 0.04f, 1200f);
        Dial(d, "Velocity", 0.6f);
        Dial(d, "Output Level", 0.45f);
    }
}
