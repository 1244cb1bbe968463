/*
 * Builds the fixed list of factory presets for the device that PXL4Module.BuildDevice creates. For
 * each preset a new device is built, a tuning routine writes chosen settings into its named
 * components, and the device's target type and parameter values are then captured into a Preset
 * with a fixed Id. The routines give their settings in musical units (semitones, hertz, envelope
 * values at four times dial scale). Small helpers convert these onto the 0..1 values the
 * components store, so changing one helper's formula changes every preset that calls it. Anything
 * a routine leaves alone keeps the value BuildDevice gave it.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Only BuildAll is public. The helpers hold no state and write only into the device passed to
/// them, so within one routine a later write to the same dial replaces an earlier one.
/// </summary>
public static class PXL4Presets
{
    /// <summary>
    /// Each call returns a new list and builds eleven new devices, so callers get fresh Preset
    /// objects every time, while the Ids stay the same from call to call.
    /// </summary>
    public static List<Preset> BuildAll() => new()
    {
        Build("00000001", "Init — Four Corners", TuneInit),
        Build("00000002", "Bass — Sub Circuit", TuneSubCircuit),
        Build("00000003", "Lead — Neon Katana", TuneNeonKatana),
        Build("00000004", "Keys — Cartridge Rhodes", TuneCartridgeRhodes),
        Build("00000005", "Pad — Dust Bank", TuneDustBank),
        Build("00000006", "Pluck — Solder Pluck", TuneSolderPluck),
        Build("00000007", "Percussion — Bit Kit", TuneBitKit),
        Build("00000008", "Sequence — Arcade Sixteen", TuneArcadeSixteen),
        Build("00000009", "Texture — Static Bloom", TuneStaticBloom),
        Build("0000000a", "Lead — Ninja Saw", TuneNinjaSaw),
        Build("0000000b", "Bass — Quad Growl", TuneQuadGrowl),
    };

    // Each preset is captured from a freshly built and tuned device:
    // its target type together with every parameter value.
    private static Preset Build(string suffix, string name, Action<ChainDevice> tune)
    {
        // Building first and tuning after is what lets a routine set only the dials that differ
        // from the defaults. The Init routine sets nothing and so captures the defaults as they
        // stand.
        var device = PXL4Module.BuildDevice();
        tune(device);
        // The suffix fills the last eight hex digits of the Guid's final 12-digit group, so it
        // must be exactly eight hex characters or Guid.Parse throws FormatException. For example,
        // "0000000a" yields an Id ending in 00000000000a. Because the Id depends only on the
        // suffix, two entries given the same suffix would share one Id.
        return new Preset
        {
            Id = Guid.Parse($"9c4b4000-0004-4000-8000-0000{suffix}"),
            Name = name,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
        };
    }

    /// <summary>
    /// Looks up a component by exact, case-sensitive name. First throws InvalidOperationException
    /// when nothing matches, so a part name the device lacks makes BuildAll fail instead of
    /// skipping the write. If names repeat, only the first match in Components order is set.
    /// </summary>
    private static ModuleInstance Part(ChainDevice device, string name) =>
        device.Components.First(c => c.Name == name);

    /// <summary>
    /// Single-setting components keep their setting under the "value" key. Every helper below
    /// except Blend ends in this write.
    /// </summary>
    private static void D(ChainDevice device, string name, float value) =>
        Part(device, name).Params["value"] = value;

    /// <summary>
    /// The Chip Blend part carries two settings, x and y, and both are written as given with no
    /// scaling.
    /// </summary>
    private static void Blend(ChainDevice device, float x, float y)
    {
        var blend = Part(device, "Chip Blend");
        blend.Params["x"] = x;
        blend.Params["y"] = y;
    }

    /// <summary>
    /// A switch is stored as 1 for on and 0 for off under the same "value" key.
    /// </summary>
    private static void Enable(ChainDevice device, string letter, bool on) =>
        D(device, $"{letter} Enable", on ? 1f : 0f);

    /// <summary>
    /// Arguments run in N, M, A, C order and are written unchanged.
    /// </summary>
    private static void Levels(ChainDevice device, float n, float m, float a, float c)
    {
        D(device, "N Level", n);
        D(device, "M Level", m);
        D(device, "A Level", a);
        D(device, "C Level", c);
    }

    /// <summary>
    /// Uses the same N, M, A, C order as Levels, with values written raw.
    /// </summary>
    private static void Pans(ChainDevice device, float n, float m, float a, float c)
    {
        D(device, "N Pan", n);
        D(device, "M Pan", m);
        D(device, "A Pan", a);
        D(device, "C Pan", c);
    }

    /// <summary>
    /// Writes the four macro dials raw, in the order Tone, Motion, Bite, Age.
    /// </summary>
    private static void Macros(ChainDevice device, float tone, float motion, float bite, float age)
    {
        D(device, "Tone", tone);
        D(device, "Motion", motion);
        D(device, "Bite", bite);
        D(device, "Age", age);
    }

    /// <summary>
    /// Attack, decay and release are divided by 4 here, so the dial's 0..1 covers 0..4 in the
    /// routines' units. Sustain is already a 0..1 level and is written as is. For example, Dust
    /// Bank's N decay of 1.2 becomes 0.3.
    /// </summary>
    private static void Env(ChainDevice device, string letter, float a, float d, float s, float r)
    {
        D(device, $"{letter} Attack", a / 4f);
        D(device, $"{letter} Decay", d / 4f);
        D(device, $"{letter} Sustain", s);
        D(device, $"{letter} Release", r / 4f);
    }

    // Semitones (-24..+24) onto the 0..1 dial.
    private static void Transpose(ChainDevice device, string letter, float semitones) =>
        D(device, $"{letter} Transpose", 0.5f + semitones / 48f);

    /// <summary>
    /// Here 24 spans half the dial, unlike Transpose's 48, so -12..+12 semitones map onto 0..1 with
    /// 0 at 0.5. For example, +7 gives 0.5 + 7/24 ≈ 0.7917, and 12 gives exactly 1.0. Nothing here
    /// clamps the result.
    /// </summary>
    private static void Detune(ChainDevice device, string dial, float semitones) =>
        D(device, dial, 0.5f + semitones / 24f);

    /// <summary>
    /// Maps 80 Hz to 0 and 9000 Hz (80 + 8920) to 1 in a straight line. For example, 420 Hz gives
    /// 340 / 8920 ≈ 0.0381, and 3600 Hz gives 3520 / 8920 ≈ 0.3946.
    /// </summary>
    private static void Cutoff(ChainDevice device, float hz) =>
        D(device, "C Cutoff", (hz - 80f) / 8920f);

    /// <summary>
    /// Writes the five output-stage dials raw, in the order of the arguments.
    /// </summary>
    private static void Output(ChainDevice device, float drive, float chorus, float delay, float reverb, float level)
    {
        D(device, "Drive", drive);
        D(device, "Chorus", chorus);
        D(device, "Delay", delay);
        D(device, "Reverb", reverb);
        D(device, "Output Level", level);
    }

    // 00000001 — Init: defaults.
    private static void TuneInit(ChainDevice _) { }

    // 00000002 — Sub Circuit: N, M and C an octave down, A muted, thick low-mids.
    private static void TuneSubCircuit(ChainDevice device)
    {
        // A is both switched off and given level 0. Its transpose is not set, so it keeps the
        // built default.
        Blend(device, 0.3f, 0.34f);
        Enable(device, "A", false);
        Levels(device, 0.85f, 0.8f, 0f, 0.6f);
        Pans(device, 0.5f, 0.5f, 0.5f, 0.5f);
        // Transposing by -12 writes 0.5 - 12/48 = 0.25 to each of the three transpose dials.
        Transpose(device, "N", -12f);
        Transpose(device, "M", -12f);
        Transpose(device, "C", -12f);

        D(device, "N Duty", 0.5f);
        D(device, "N Pulse 2 Level", 0.12f);
        D(device, "N Triangle Level", 0.85f);
        D(device, "N Noise Level", 0f);
        Env(device, "N", 0.002f, 0.40f, 0.85f, 0.08f);

        D(device, "M FM Depth", 0.24f);
        // Zero semitones writes 0.5, the middle of the N Pulse 2 detune dial.
        Detune(device, "N Pulse 2 Detune", 0f);
        D(device, "M FM Ratio", 0.4f);
        D(device, "M Feedback", 0.06f);
        D(device, "M PSG Mix", 0.10f);
        Env(device, "M", 0.003f, 0.5f, 0.80f, 0.1f);

        D(device, "C Saw Mix", 0.55f);
        D(device, "C Ring Amount", 0f);
        Cutoff(device, 420f);
        D(device, "C Resonance", 0.42f);
        D(device, "C Filter Env", 0.35f);
        Env(device, "C", 0.002f, 0.35f, 0.70f, 0.09f);

        Macros(device, 0f, 0f, 0.25f, 0.05f);
        Output(device, 0.32f, 0.05f, 0f, 0.04f, 0.5f);
    }

    // 00000003 — Neon Katana: bright lead, N an octave up, A muted.
    private static void TuneNeonKatana(ChainDevice device)
    {
        // A is switched off with level 0, and none of its dials are touched.
        Blend(device, 0.72f, 0.5f);
        Enable(device, "A", false);
        Levels(device, 0.45f, 0.9f, 0f, 0.7f);
        Pans(device, 0.38f, 0.5f, 0.5f, 0.62f);

        D(device, "N Duty", 0.28f);
        D(device, "N Pulse 2 Level", 0.30f);
        D(device, "N Triangle Level", 0f);
        D(device, "N Noise Level", 0f);
        // Transposing by +12 writes 0.75.
        Transpose(device, "N", +12f);
        Env(device, "N", 0.004f, 0.30f, 0.55f, 0.12f);

        D(device, "M FM Depth", 0.52f);
        D(device, "M FM Ratio", 0.6333333f);
        D(device, "M Feedback", 0.22f);
        D(device, "M PSG Mix", 0.34f);
        Env(device, "M", 0.004f, 0.55f, 0.68f, 0.16f);

        D(device, "C Pulse Width", 0.30f);
        // A detune of 0.08 semitones writes 0.5 + 0.08/24 ≈ 0.50333, a very small offset from the
        // centre.
        Detune(device, "C Detune", 0.08f);
        D(device, "C Saw Mix", 0.20f);
        Cutoff(device, 3600f);
        D(device, "C Resonance", 0.30f);
        D(device, "C Filter Env", 0.30f);
        Env(device, "C", 0.004f, 0.40f, 0.60f, 0.14f);

        Macros(device, 0.35f, 0.20f, 0.30f, 0.08f);
        Output(device, 0.30f, 0.28f, 0.18f, 0.18f, 0.40f);
    }

    // 00000004 — Cartridge Rhodes: warm plugged-in electric piano. A muted.
    private static void TuneCartridgeRhodes(ChainDevice device)
    {
        Blend(device, 0.66f, 0.62f);
        Enable(device, "A", false);
        Levels(device, 0.30f, 0.9f, 0f, 0.55f);
        Pans(device, 0.42f, 0.5f, 0.5f, 0.58f);

        D(device, "N Triangle Level", 0.5f);
        D(device, "N Pulse 2 Level", 0f);
        D(device, "N Noise Level", 0.03f);
        D(device, "N Noise Decay", 0.02f);
        // Sustain is 0 and decay 0.12 goes onto the dial as 0.03.
        Env(device, "N", 0.001f, 0.12f, 0f, 0.1f);

        D(device, "M FM Depth", 0.42f);
        D(device, "M FM Ratio", 0.6f);
        D(device, "M Feedback", 0.05f);
        D(device, "M PSG Mix", 0.06f);
        Env(device, "M", 0.003f, 1.10f, 0.28f, 0.4f);

        D(device, "C Pulse Width", 0.46f);
        D(device, "C Saw Mix", 0.30f);
        Cutoff(device, 2100f);
        D(device, "C Resonance", 0.18f);
        D(device, "C Filter Env", 0.42f);
        Env(device, "C", 0.004f, 0.9f, 0.3f, 0.35f);

        Macros(device, 0.18f, 0.1f, 0f, 0.12f);
        Output(device, 0.14f, 0.34f, 0.16f, 0.26f, 0.52f);
    }

    // 00000005 — Dust Bank: atmospheric unison pad. ADSR envelopes do real shaping here.
    private static void TuneDustBank(ChainDevice device)
    {
        // No Enable call is made, so each source's switch keeps whatever BuildDevice set, and all
        // four get a nonzero level.
        Blend(device, 0.5f, 0.5f);
        Levels(device, 0.6f, 0.55f, 0.3f, 0.75f);
        Pans(device, 0.2f, 0.8f, 0.32f, 0.68f);

        D(device, "N Duty", 0.44f);
        D(device, "N Pulse 2 Level", 0.4f);
        // Detuning by +7 writes about 0.7917, and A's +12 transpose below writes 0.75.
        Detune(device, "N Pulse 2 Detune", +7f);
        D(device, "N Triangle Level", 0.4f);
        D(device, "N Noise Level", 0.03f);
        Env(device, "N", 0.9f, 1.2f, 0.75f, 1.4f);

        D(device, "M FM Depth", 0.20f);
        D(device, "M FM Ratio", 0.51666665f);
        D(device, "M PSG Mix", 0.12f);
        Env(device, "M", 1.1f, 1.4f, 0.70f, 1.6f);

        Transpose(device, "A", +12f);
        D(device, "A Distortion", 0.20f);
        D(device, "A Clock", 0.30f);
        D(device, "A Tone 2 Level", 0.35f);
        D(device, "A Noise Mix", 0.04f);
        // These longer stages still fit the dial: release 1.8 becomes 0.45.
        Env(device, "A", 1.4f, 1.5f, 0.60f, 1.8f);

        D(device, "C Pulse Width", 0.36f);
        Detune(device, "C Detune", -0.12f);
        D(device, "C Saw Mix", 0.50f);
        Cutoff(device, 1200f);
        D(device, "C Resonance", 0.22f);
        D(device, "C Filter Env", 0.5f);
        Env(device, "C", 1.0f, 1.6f, 0.7f, 1.8f);

        Macros(device, 0.2f, 0.35f, 0f, 0.6f);
        Output(device, 0.10f, 0.50f, 0.24f, 0.42f, 0.26f);
    }

    // 00000006 — Solder Pluck: physical not digital. Zero sustain = felt as a stroke.
    private static void TuneSolderPluck(ChainDevice device)
    {
        // M is switched off with level 0, so none of its dials are set.
        Blend(device, 0.55f, 0.85f);
        Enable(device, "M", false);
        Levels(device, 0.25f, 0f, 0.55f, 0.95f);
        Pans(device, 0.5f, 0.5f, 0.36f, 0.6f);

        D(device, "N Triangle Level", 0.30f);
        D(device, "N Pulse 2 Level", 0f);
        D(device, "N Noise Level", 0f);
        Env(device, "N", 0.001f, 0.16f, 0f, 0.08f);

        Transpose(device, "A", +12f);
        // Written directly as 0.5, the same value Detune with 0 semitones would produce.
        D(device, "A Detune", 0.5f);
        D(device, "A Tone 2 Level", 0.30f);
        D(device, "A Distortion", 0.45f);
        D(device, "A Clock", 0.30f);
        D(device, "A Noise Mix", 0.12f);
        Env(device, "A", 0.001f, 0.06f, 0f, 0.04f);

        D(device, "C Pulse Width", 0.24f);
        Detune(device, "C Detune", 0.06f);
        D(device, "C Saw Mix", 0.42f);
        D(device, "C Ring Amount", 0.12f);
        Cutoff(device, 900f);
        D(device, "C Resonance", 0.5f);
        D(device, "C Filter Env", 0.62f);
        Env(device, "C", 0.001f, 0.28f, 0.12f, 0.14f);

        Macros(device, 0.15f, 0f, 0.30f, 0.1f);
        Output(device, 0.2f, 0.16f, 0.22f, 0.2f, 0.68f);
    }

    // 00000007 — Bit Kit: "tuned" drums. Noise IS the instrument, M and C muted.
    private static void TuneBitKit(ChainDevice device)
    {
        // M and C are both switched off with level 0, so only N and A dials follow.
        Blend(device, 0.18f, 0.78f);
        Enable(device, "M", false);
        Enable(device, "C", false);
        Levels(device, 0.95f, 0f, 0.7f, 0f);
        Pans(device, 0.5f, 0.5f, 0.5f, 0.5f);

        D(device, "N Duty", 0.20f);
        D(device, "N Pulse 2 Level", 0.10f);
        D(device, "N Triangle Level", 0.35f);
        D(device, "N Noise Level", 0.75f);
        D(device, "N Noise Decay", 0f);
        // An attack of 0.0005 lands on the dial as 0.000125.
        Env(device, "N", 0.0005f, 0.13f, 0f, 0.06f);

        Transpose(device, "A", -12f);
        D(device, "A Tone 2 Level", 0.60f);
        // Detuning by -5 semitones writes 0.5 - 5/24 ≈ 0.2917.
        Detune(device, "A Detune", -5f);
        D(device, "A Distortion", 0.60f);
        D(device, "A Clock", 0.42f);
        D(device, "A Noise Mix", 0.35f);
        Env(device, "A", 0.0005f, 0.10f, 0f, 0.05f);

        Macros(device, 0f, 0f, 0.40f, 0.25f);
        Output(device, 0.35f, 0f, 0.06f, 0.10f, 0.66f);
    }

    // 00000008 — Arcade Sixteen: short chip sequence, C muted.
    private static void TuneArcadeSixteen(ChainDevice device)
    {
        // C is switched off with level 0, so its dials keep their built defaults.
        Blend(device, 0.30f, 0.55f);
        Enable(device, "C", false);
        Levels(device, 0.9f, 0.5f, 0.55f, 0f);
        Pans(device, 0.34f, 0.66f, 0.5f, 0.5f);

        D(device, "N Duty", 0.32f);
        Detune(device, "N Pulse 2 Detune", +7f);
        D(device, "N Pulse 2 Level", 0.55f);
        D(device, "N Triangle Level", 0.2f);
        D(device, "N Noise Level", 0.02f);
        Env(device, "N", 0.001f, 0.14f, 0.25f, 0.05f);

        // Transposing by +12 writes 0.75 here and again for A below.
        Transpose(device, "M", +12f);
        D(device, "M FM Depth", 0.30f);
        D(device, "M FM Ratio", 0.71666664f);
        D(device, "M PSG Mix", 0.5f);
        Env(device, "M", 0.001f, 0.12f, 0.20f, 0.05f);

        Transpose(device, "A", +12f);
        D(device, "A Tone 2 Level", 0.25f);
        D(device, "A Distortion", 0.30f);
        D(device, "A Clock", 0.20f);
        Env(device, "A", 0.001f, 0.09f, 0.10f, 0.04f);

        Macros(device, 0.2f, 0.55f, 0.2f, 0f);
        Output(device, 0.22f, 0.12f, 0.30f, 0.14f, 0.74f);
    }

    // 00000009 — Static Bloom: N and M muted, A and C stacked as atmospherics.
    private static void TuneStaticBloom(ChainDevice device)
    {
        // N and M are switched off with zero levels, and the routine sets only A and C dials.
        Blend(device, 0.55f, 0.92f);
        Enable(device, "N", false);
        Enable(device, "M", false);
        Levels(device, 0f, 0f, 0.30f, 0.38f);
        Pans(device, 0.5f, 0.5f, 0.28f, 0.72f);

        D(device, "A Tone 2 Level", 0.5f);
        // Six semitones writes 0.75, a quarter of the dial above its centre.
        Detune(device, "A Detune", 6f);
        D(device, "A Distortion", 0.40f);
        D(device, "A Clock", 0.55f);
        D(device, "A Noise Mix", 0.45f);
        Env(device, "A", 0.9f, 1.8f, 0.5f, 2.2f);

        D(device, "C Pulse Width", 0.18f);
        Detune(device, "C Detune", +5f);
        D(device, "C Saw Mix", 0.25f);
        D(device, "C Ring Amount", 0.6f);
        Cutoff(device, 1500f);
        D(device, "C Resonance", 0.3f);
        D(device, "C Filter Env", 0.45f);
        // Decay 2.2 becomes 0.55 on the dial and release 2.4 becomes 0.6.
        Env(device, "C", 0.6f, 2.2f, 0.45f, 2.4f);

        Macros(device, 0.25f, 0.7f, 0.10f, 0.75f);
        Output(device, 0.16f, 0.6f, 0.3f, 0.55f, 0.22f);
    }

    // 0000000a — Ninja Saw: N and M muted; A and C carry the lead.
    private static void TuneNinjaSaw(ChainDevice device)
    {
        // N and M are switched off as in Static Bloom. A's transpose below writes 0.25, an octave
        // down.
        Blend(device, 0.78f, 0.72f);
        Enable(device, "N", false);
        Enable(device, "M", false);
        Levels(device, 0f, 0f, 0.4f, 0.95f);
        Pans(device, 0.5f, 0.5f, 0.4f, 0.55f);

        Transpose(device, "A", -12f);
        D(device, "A Tone 2 Level", 0.65f);
        Detune(device, "A Detune", 0f);
        D(device, "A Distortion", 0.25f);
        D(device, "A Clock", 0.12f);
        D(device, "A Noise Mix", 0.02f);
        Env(device, "A", 0.006f, 0.30f, 0.6f, 0.12f);

        D(device, "C Pulse Width", 0.34f);
        // A detune of -0.10 semitones writes 0.5 - 0.10/24 ≈ 0.49583.
        Detune(device, "C Detune", -0.10f);
        D(device, "C Saw Mix", 0.85f);
        D(device, "C Ring Amount", 0.18f);
        Cutoff(device, 2600f);
        D(device, "C Resonance", 0.44f);
        D(device, "C Filter Env", 0.4f);
        Env(device, "C", 0.005f, 0.40f, 0.72f, 0.14f);

        Macros(device, 0.4f, 0.25f, 0.45f, 0.10f);
        Output(device, 0.40f, 0.20f, 0.24f, 0.16f, 0.36f);
    }

    // 0000000b — Quad Growl: all four chips live, each an octave down,
    // blended at the centre.
    private static void TuneQuadGrowl(ChainDevice device)
    {
        // No Enable call is made, so each switch keeps its built value.
        Blend(device, 0.5f, 0.5f);
        Levels(device, 0.7f, 0.85f, 0.6f, 0.8f);
        Pans(device, 0.3f, 0.7f, 0.4f, 0.6f);

        // Each of the four transpose dials gets 0.25.
        Transpose(device, "N", -12f);
        Transpose(device, "M", -12f);
        Transpose(device, "A", -12f);
        Transpose(device, "C", -12f);

        D(device, "N Duty", 0.38f);
        D(device, "N Pulse 2 Level", 0.25f);
        D(device, "N Triangle Level", 0.55f);
        D(device, "N Noise Level", 0.04f);
        Env(device, "N", 0.001f, 0.30f, 0.70f, 0.08f);

        D(device, "M FM Depth", 0.46f);
        D(device, "M FM Ratio", 0.51666665f);
        D(device, "M Feedback", 0.30f);
        D(device, "M PSG Mix", 0.20f);
        Env(device, "M", 0.002f, 0.34f, 0.62f, 0.10f);

        D(device, "A Tone 2 Level", 0.40f);
        Detune(device, "A Detune", 12f);         // widest pull of the dial
        D(device, "A Distortion", 0.40f);
        D(device, "A Clock", 0.28f);
        Env(device, "A", 0.001f, 0.28f, 0.50f, 0.07f);

        D(device, "C Pulse Width", 0.40f);
        D(device, "C Saw Mix", 0.60f);
        // 700 Hz gives 620 / 8920 ≈ 0.0695 on the cutoff dial.
        Cutoff(device, 700f);
        D(device, "C Resonance", 0.50f);
        D(device, "C Filter Env", 0.55f);
        Env(device, "C", 0.001f, 0.32f, 0.68f, 0.09f);

        Macros(device, 0.10f, 0.15f, 0.60f, 0.2f);
        // Output is last, as in the other routines. It writes dials that no earlier call touches,
        // so moving it would not change the captured values.
        Output(device, 0.45f, 0.10f, 0.10f, 0.10f, 0.36f);
    }
}
