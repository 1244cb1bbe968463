/*
 * Builds the factory preset bank for the Laufeyson device. BuildAll calls the local P once per
 * preset, and Build then makes a fresh device from LaufeysonModule.BuildDevice, runs that preset's
 * tuning lambda on it and captures the result as a Preset. Each lambda calls small helpers that
 * convert natural units with Norm or Math.Clamp and hand the 0..1 result to Set, which writes it
 * into the named component. A component that a lambda never touches keeps whatever BuildDevice
 * gave it. Preset IDs come from a running counter, so they follow call order.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

// Factory presets for Laufeyson: two oscillators + noise -> filter -> amp,
// with a second envelope on the filter and one LFO.
public static class LaufeysonPresets
{
    /// <summary>
    /// Folder names stored verbatim as each preset's Category; this string is the only grouping
    /// Build records.
    /// </summary>
    private const string Basics = "Basics", Bass = "Bass", Lead = "Lead", Pad = "Pad", Pluck = "Pluck";
    private const string Stabs = "Stabs & Chords", SyncRing = "Sync & Ring", Keys = "Keys", Motion = "FX & Sweeps";

    /// <summary>
    /// Selector codes written straight into the wave, Filter Kind, Filter Slope and LFO Wave
    /// components without Norm, so the stored value is the raw index (0..3, or 0..4 for the LFO)
    /// and not a 0..1 fraction.
    /// </summary>
    private const float Sine = 0, Tri = 1, Square = 2, Saw = 3;
    private const float LowPass = 0, HighPass = 1, BandPass = 2, Notch = 3;
    private const float TwoPole = 0, FourPole = 1;
    private const float LfoSine = 0, LfoTriangle = 1, LfoSaw = 2, LfoSquare = 3, LfoSampleHold = 4;

    public static List<Preset> BuildAll()
    {
        // Presets are appended in call order and returned in that order; nothing sorts them or
        // groups them by folder.
        var bank = new List<Preset>();
        // Counter shared with P through the closure. P pre-increments it, so Init gets index 1 and
        // each later call gets the next integer.
        int id = 0;

        // Adds one preset per call. The ID depends only on how many P calls came before it, so
        // inserting, removing or reordering a preset changes the ID of every preset after it.
        void P(string folder, string name, Action<ChainDevice> tune) =>
            bank.Add(Build(NextId(++id), folder, name, tune));

        // ---- basics ---------------------------------------------------------

        P(Basics, "Init", _ => { });

        // Osc2 at -7 cents stores Osc 2 Fine as Norm(-0.07, -0.5, 0.5) = 0.43, and Osc 2 Semi as
        // Norm(0, -24, 24) = 0.5, the middle of its range.
        P(Basics, "Two Saws", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: -7f);
            Mix(d, 0.8f, 0.8f);
            // Cutoff 5000 Hz stores (5000 - 20) / 11980 ≈ 0.416, and res 0.8 stores 0.3 / 9.5 ≈
            // 0.032. There is no FilterEnv call, so the filter envelope times keep their
            // BuildDevice values, while Filter Env Amount is written as its default 0.
            Filter(d, cutoff: 5000, slope: FourPole, res: 0.8f, drive: 0.05f, track: 0.4f);
            // Attack 0.004 s over the 0..8 s span stores 0.0005, and release 0.25 s stores
            // 0.03125; sustain 1 passes through unchanged.
            AmpEnv(d, 0.004f, 0.3f, 1f, 0.25f);
            Out(d, 0.13f);
        });

        P(Basics, "Square and Sub", d =>
        {
            Osc1(d, Square);
            // semis -12 stores Osc 2 Semi as (-12 + 24) / 48 = 0.25.
            Osc2(d, Square, semis: -12f);
            Mix(d, 0.75f, 0.8f);
            Filter(d, cutoff: 3200, slope: FourPole, res: 1, drive: 0.1f, env: 0.1f, track: 0.5f);
            AmpEnv(d, 0.004f, 0.3f, 1f, 0.25f);
            Out(d, 0.13f);
        });

        // ---- bass -----------------------------------------------------------

        P(Bass, "Clean Bass", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Square, semis: -12f);
            Mix(d, 0.85f, 0.65f);
            Filter(d, cutoff: 520, slope: FourPole, res: 1.6f, drive: 0.2f, env: 0.5f, track: 0.25f);
            FilterEnv(d, 0.002f, 0.28f, 0.1f, 0.15f);
            AmpEnv(d, 0.002f, 0.5f, 0.85f, 0.14f);
            Out(d, 0.13f);
        });

        P(Bass, "Acid Bass", d =>
        {
            Osc1(d, Saw);
            // Osc2 is never called here, so Osc 2 Wave, Semi and Fine keep their BuildDevice
            // values. Mix writes Osc 2 Level as 0, and it also writes Ring Level as 0 because
            // every Mix call sets all three levels.
            Mix(d, 0.95f, 0);
            // Resonance 5.5 stores (5.5 - 0.5) / 9.5 ≈ 0.526; cutoff 250 Hz stores 230 / 11980 ≈
            // 0.019.
            Filter(d, cutoff: 250, slope: FourPole, res: 5.5f, drive: 0.35f, env: 0.75f, track: 0.6f);
            FilterEnv(d, 0.001f, 0.2f, 0f, 0.12f);
            AmpEnv(d, 0.002f, 0.5f, 0.8f, 0.1f);
            // Glide 0.06 s over the 0..2 s range stores 0.03. Presets that never call Glide leave
            // it at the BuildDevice value.
            Glide(d, 0.06f);
            Out(d, 0.055f);
        });

        P(Bass, "FM Bass", d =>
        {
            Osc1(d, Sine);
            Osc2(d, Sine, semis: 12f);
            // FM amount only passes through Math.Clamp, so 0.55 is stored as is; anything outside
            // 0..1 would be pinned to the nearer edge.
            OscFm(d, 0.55f);
            Mix(d, 0.95f, 0);
            Filter(d, cutoff: 900, slope: FourPole, res: 1, drive: 0.3f, env: 0.3f, track: 0.2f);
            FilterEnv(d, 0.001f, 0.25f, 0.2f, 0.15f);
            AmpEnv(d, 0.002f, 0.5f, 0.85f, 0.15f);
            Out(d, 0.2f);
        });

        P(Bass, "Sub Sine", d =>
        {
            Osc1(d, Sine);
            Mix(d, 1f, 0);
            Filter(d, cutoff: 400, slope: FourPole, res: 0.5f, drive: 0.15f, track: 0.1f);
            AmpEnv(d, 0.006f, 0.6f, 0.95f, 0.2f);
            Out(d, 0.2f);
        });

        P(Bass, "Reese", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 18f);
            Mix(d, 0.85f, 0.85f);
            Filter(d, cutoff: 700, slope: FourPole, res: 1.4f, drive: 0.45f, env: 0.1f, track: 0.15f);
            FilterEnv(d, 0.02f, 0.8f, 0.6f, 0.3f);
            AmpEnv(d, 0.008f, 0.8f, 0.95f, 0.3f);
            Out(d, 0.12f);
        });

        P(Bass, "Hoover Bass", d =>
        {
            // Every Osc1 call writes Sync, with a default of 0. Presets that omit sync therefore
            // store 0 rather than keeping the BuildDevice value; here 0.45 is stored.
            Osc1(d, Saw, sync: 0.45f);
            Osc2(d, Saw, semis: -12f, cents: 22f);
            Mix(d, 0.85f, 0.8f);
            // slope is omitted, so Filter writes its TwoPole default (0) to Filter Slope, unlike
            // the neighbouring presets that pass FourPole.
            Filter(d, cutoff: 1100, res: 3f, drive: 0.6f, env: 0.3f, track: 0.3f);
            FilterEnv(d, 0.004f, 0.5f, 0.4f, 0.2f);
            AmpEnv(d, 0.004f, 0.6f, 0.9f, 0.2f);
            // LFO Rate 5.5 Hz stores (5.5 - 0.05) / 19.95 ≈ 0.273. Lfo also writes 0 to LFO to
            // Wave, LFO to Filter and LFO to Amp, because every destination parameter has a
            // default.
            Lfo(d, 5.5f, LfoTriangle, toPitch: 0.12f);
            Out(d, 0.13f);
        });

        P(Bass, "Wobble", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Square, semis: -12f);
            Mix(d, 0.85f, 0.7f);
            Filter(d, cutoff: 400, slope: FourPole, res: 4.5f, drive: 0.5f, env: 0.1f, track: 0.2f);
            FilterEnv(d, 0.01f, 0.5f, 0.7f, 0.2f);
            AmpEnv(d, 0.004f, 0.6f, 0.95f, 0.2f);
            // Only LFO to Filter is non-zero; rate 3.2 Hz stores 3.15 / 19.95 ≈ 0.158.
            Lfo(d, 3.2f, LfoSine, toFilter: 0.85f);
            Out(d, 0.05f);
        });

        // ---- lead -----------------------------------------------------------

        P(Lead, "Clean Lead", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 9f);
            Mix(d, 0.85f, 0.6f);
            Filter(d, cutoff: 2400, slope: FourPole, res: 2, drive: 0.25f, env: 0.3f, track: 0.6f);
            FilterEnv(d, 0.006f, 0.4f, 0.6f, 0.25f);
            AmpEnv(d, 0.004f, 0.3f, 0.95f, 0.2f);
            Glide(d, 0.04f);
            Out(d, 0.15f);
        });

        P(Lead, "Unison Lead", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 12f);
            Mix(d, 0.8f, 0.7f);
            // Seven voices is the top of the 1..7 range, so Unison Voices stores 1. Detune 22
            // cents stores 22 / 50 = 0.44, and width falls back to 1.
            Unison(d, voices: 7, detuneCents: 22f);
            Filter(d, cutoff: 2800, slope: FourPole, res: 1.4f, drive: 0.2f, env: 0.25f, track: 0.6f);
            FilterEnv(d, 0.008f, 0.4f, 0.6f, 0.25f);
            AmpEnv(d, 0.006f, 0.3f, 0.95f, 0.25f);
            Out(d, 0.1f);
        });

        P(Lead, "Square Lead", d =>
        {
            Osc1(d, Square);
            Osc2(d, Square, semis: -12f, cents: 5f);
            Mix(d, 0.85f, 0.55f);
            // Kind and slope are named explicitly but equal Filter's defaults, so the stored
            // values match a call that omits them.
            Filter(d, cutoff: 3000, res: 1.2f, kind: LowPass, slope: TwoPole, drive: 0.2f, env: 0.2f, track: 0.6f);
            FilterEnv(d, 0.004f, 0.35f, 0.7f, 0.2f);
            AmpEnv(d, 0.004f, 0.3f, 0.95f, 0.18f);
            Out(d, 0.19f);
        });

        P(Lead, "Vibrato Lead", d =>
        {
            Osc1(d, Tri);
            Osc2(d, Saw, cents: 6f);
            Mix(d, 0.9f, 0.35f);
            Filter(d, cutoff: 2000, slope: FourPole, res: 1.6f, drive: 0.15f, env: 0.25f, track: 0.6f);
            FilterEnv(d, 0.03f, 0.5f, 0.7f, 0.3f);
            AmpEnv(d, 0.05f, 0.3f, 0.95f, 0.3f);
            // LFO to Pitch 0.28 is stored unscaled; rate 5.6 Hz stores 5.55 / 19.95 ≈ 0.278.
            Lfo(d, 5.6f, LfoSine, toPitch: 0.28f);
            Out(d, 0.21f);
        });

        P(Lead, "Fifths Lead", d =>
        {
            Osc1(d, Saw);
            // Seven semitones up stores (7 + 24) / 48 ≈ 0.646.
            Osc2(d, Saw, semis: 7f);
            Mix(d, 0.75f, 0.7f);
            Filter(d, cutoff: 2600, slope: FourPole, res: 1.8f, drive: 0.3f, env: 0.25f, track: 0.6f);
            FilterEnv(d, 0.006f, 0.4f, 0.65f, 0.25f);
            AmpEnv(d, 0.005f, 0.3f, 0.95f, 0.2f);
            Out(d, 0.13f);
        });

        P(Lead, "Screech", d =>
        {
            Osc1(d, Saw, sync: 0.85f);
            Mix(d, 0.95f, 0);
            Filter(d, cutoff: 3600, res: 4.5f, drive: 0.7f, env: 0.2f, track: 0.5f);
            FilterEnv(d, 0.004f, 0.35f, 0.7f, 0.2f);
            AmpEnv(d, 0.004f, 0.3f, 0.95f, 0.18f);
            Out(d, 0.07f);
        });

        P(Lead, "Soft Lead", d =>
        {
            Osc1(d, Tri);
            Osc2(d, Sine, semis: 12f);
            Mix(d, 0.9f, 0.35f);
            Filter(d, cutoff: 1600, slope: FourPole, res: 0.7f, drive: 0.05f, env: 0.2f, track: 0.55f);
            FilterEnv(d, 0.08f, 0.5f, 0.7f, 0.4f);
            AmpEnv(d, 0.09f, 0.35f, 0.95f, 0.4f);
            Out(d, 0.24f);
        });

        // ---- pad ------------------------------------------------------------

        P(Pad, "Clean Pad", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 11f);
            Mix(d, 0.75f, 0.75f);
            Filter(d, cutoff: 1500, slope: FourPole, res: 0.8f, drive: 0.05f, env: 0.2f, track: 0.45f);
            // Pad times still fit the 0..8 s span: attack 1.2 s stores 0.15, and decay and release
            // of 2.4 s each store 0.3.
            FilterEnv(d, 1.2f, 2.4f, 0.6f, 2.4f);
            AmpEnv(d, 1.0f, 1.6f, 0.95f, 2.2f);
            Out(d, 0.13f);
        });

        P(Pad, "Wide Pad", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 14f);
            Mix(d, 0.7f, 0.7f);
            Unison(d, voices: 5, detuneCents: 26f);
            Filter(d, cutoff: 1800, slope: FourPole, res: 0.7f, drive: 0.05f, env: 0.2f, track: 0.45f);
            FilterEnv(d, 1.4f, 2.6f, 0.6f, 2.6f);
            AmpEnv(d, 1.2f, 1.8f, 0.95f, 2.6f);
            Out(d, 0.08f);
        });

        P(Pad, "Glass Pad", d =>
        {
            Osc1(d, Sine);
            // Osc 2 Semi stores (19 + 24) / 48 ≈ 0.896.
            Osc2(d, Sine, semis: 19f);                 // fifth + octave
            OscFm(d, 0.2f);
            Mix(d, 0.85f, 0.35f);
            // drive and slope are omitted, so Drive is written as 0 and Filter Slope as TwoPole.
            Filter(d, cutoff: 4000, res: 0.7f, env: 0.15f, track: 0.6f);
            FilterEnv(d, 1.0f, 2.2f, 0.7f, 2.2f);
            AmpEnv(d, 0.8f, 1.6f, 0.9f, 2.4f);
            Out(d, 0.17f);
        });

        P(Pad, "Dark Pad", d =>
        {
            Osc1(d, Tri);
            Osc2(d, Saw, semis: -12f, cents: 9f);
            Mix(d, 0.8f, 0.75f);
            Filter(d, cutoff: 460, slope: FourPole, res: 1, drive: 0.2f, env: 0.15f, track: 0.2f);
            FilterEnv(d, 1.8f, 3.0f, 0.5f, 3.0f);
            AmpEnv(d, 1.6f, 2.0f, 0.95f, 3.2f);
            Out(d, 0.16f);
        });

        P(Pad, "Sweep Pad", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Square, cents: 13f);
            Mix(d, 0.75f, 0.65f);
            Filter(d, cutoff: 900, res: 3, drive: 0.15f, env: 0.1f, track: 0.3f);
            FilterEnv(d, 1.0f, 2.0f, 0.6f, 2.0f);
            AmpEnv(d, 0.7f, 1.4f, 0.95f, 2.0f);
            // Rate 0.26 Hz sits near the bottom of the 0.05..20 Hz range and stores 0.21 / 19.95 ≈
            // 0.011.
            Lfo(d, 0.26f, LfoTriangle, toFilter: 0.7f);
            Out(d, 0.12f);
        });

        P(Pad, "Morph Pad", d =>
        {
            Osc1(d, Square);
            Osc2(d, Square, cents: 10f);
            Mix(d, 0.75f, 0.7f);
            Filter(d, cutoff: 2000, slope: FourPole, res: 0.8f, drive: 0.05f, env: 0.15f, track: 0.5f);
            FilterEnv(d, 1.2f, 2.4f, 0.7f, 2.4f);
            AmpEnv(d, 0.9f, 1.6f, 0.95f, 2.2f);
            // Only LFO to Wave is non-zero; Lfo writes the other three destination amounts as 0.
            Lfo(d, 0.4f, LfoSine, toWave: 0.8f);
            Out(d, 0.13f);
        });

        // ---- pluck ----------------------------------------------------------

        P(Pluck, "Clean Pluck", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 8f);
            Mix(d, 0.85f, 0.55f);
            // Three voices stores (3 - 1) / 6 ≈ 0.333, detune 14 cents stores 0.28, and width 0.7
            // replaces the default of 1.
            Unison(d, voices: 3, detuneCents: 14f, width: 0.7f);
            Filter(d, cutoff: 900, slope: FourPole, res: 2, drive: 0.15f, env: 0.6f, track: 0.5f);
            FilterEnv(d, 0.001f, 0.55f, 0f, 0.45f);
            AmpEnv(d, 0.002f, 0.7f, 0f, 0.55f);
            Out(d, 0.15f);
        });

        P(Pluck, "Square Pluck", d =>
        {
            Osc1(d, Square);
            Osc2(d, Square, semis: 12f, cents: 5f);
            Mix(d, 0.85f, 0.45f);
            // Cutoff 2600 Hz stores 2580 / 11980 ≈ 0.215; Key Track 0.9 is stored unscaled.
            Filter(d, cutoff: 2600, res: 3.2f, drive: 0.2f, env: 0.5f, track: 0.9f);
            FilterEnv(d, 0.001f, 0.11f, 0f, 0.09f);
            AmpEnv(d, 0.001f, 0.13f, 0f, 0.1f);
            Out(d, 0.11f);
        });

        P(Pluck, "Bell Pluck", d =>
        {
            Osc1(d, Sine);
            Osc2(d, Sine, semis: 19f);
            OscFm(d, 0.65f);
            // Osc2 wave and tuning are still written above even though Mix stores Osc 2 Level as
            // 0.
            Mix(d, 0.9f, 0);
            Filter(d, cutoff: 5000, res: 0.7f, env: 0.2f, track: 0.7f);
            FilterEnv(d, 0.001f, 0.5f, 0f, 0.4f);
            AmpEnv(d, 0.001f, 0.6f, 0f, 0.45f);
            Out(d, 0.22f);
        });

        P(Pluck, "Wide Pluck", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 16f);
            Mix(d, 0.8f, 0.7f);
            Unison(d, voices: 5, detuneCents: 28f);
            Filter(d, cutoff: 1300, slope: FourPole, res: 1.8f, drive: 0.2f, env: 0.55f, track: 0.55f);
            FilterEnv(d, 0.002f, 0.38f, 0f, 0.30f);
            AmpEnv(d, 0.003f, 0.42f, 0f, 0.34f);
            Out(d, 0.10f);
        });

        P(Pluck, "Muted Pluck", d =>
        {
            Osc1(d, Tri);
            Osc2(d, Saw, semis: -12f);
            Mix(d, 0.9f, 0.5f);
            Filter(d, cutoff: 600, slope: FourPole, res: 1, drive: 0.25f, env: 0.35f, track: 0.3f);
            FilterEnv(d, 0.001f, 0.13f, 0f, 0.1f);
            AmpEnv(d, 0.001f, 0.15f, 0f, 0.12f);
            Out(d, 0.22f);
        });

        P(Pluck, "Noise Pluck", d =>
        {
            Osc1(d, Square);
            Mix(d, 0.6f, 0);
            // Noise writes both Noise Level and Noise Type; pink is omitted, so Type stores 0.
            // Presets that never call Noise keep the BuildDevice noise values.
            Noise(d, 0.55f);
            // BandPass stores Filter Kind 2.
            Filter(d, cutoff: 2200, kind: BandPass, res: 3, drive: 0.2f, env: 0.5f, track: 0.6f);
            FilterEnv(d, 0.001f, 0.14f, 0f, 0.10f);
            AmpEnv(d, 0.001f, 0.16f, 0f, 0.12f);
            Out(d, 0.09f);
        });

        // ---- stabs & chords -------------------------------------------------

        P(Stabs, "Clean Stab", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 12f);
            Mix(d, 0.85f, 0.8f);
            Filter(d, cutoff: 1400, slope: FourPole, res: 1.8f, drive: 0.3f, env: 0.55f, track: 0.5f);
            FilterEnv(d, 0.006f, 0.22f, 0f, 0.13f);
            AmpEnv(d, 0.005f, 0.26f, 0f, 0.12f);
            Out(d, 0.15f);
        });

        P(Stabs, "Organ Stab", d =>
        {
            Osc1(d, Square);
            Osc2(d, Square, semis: 12f);
            Mix(d, 0.8f, 0.6f);
            Filter(d, cutoff: 2600, res: 0.7f, drive: 0.15f, track: 0.6f);
            // There is no FilterEnv or Lfo call, so those components keep their BuildDevice
            // values; Filter still writes Filter Env Amount as 0.
            AmpEnv(d, 0.002f, 0.10f, 1f, 0.04f);
            Out(d, 0.16f);
        });

        P(Stabs, "Rave Stab", d =>
        {
            Osc1(d, Saw, sync: 0.35f);
            Osc2(d, Saw, semis: 7f, cents: 15f);
            Mix(d, 0.85f, 0.75f);
            Filter(d, cutoff: 1900, res: 3.5f, drive: 0.55f, env: 0.45f, track: 0.5f);
            FilterEnv(d, 0.003f, 0.2f, 0f, 0.12f);
            AmpEnv(d, 0.003f, 0.24f, 0f, 0.11f);
            Out(d, 0.12f);
        });

        P(Stabs, "Notch Stab", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Square, cents: 11f);
            Mix(d, 0.9f, 0.7f);
            Unison(d, voices: 3, detuneCents: 18f, width: 0.9f);
            // Notch stores Filter Kind 3; res 4.5 stores 4 / 9.5 ≈ 0.421.
            Filter(d, cutoff: 1200, res: 4.5f, kind: Notch, slope: TwoPole, drive: 0.3f, env: 0.5f, track: 0.5f);
            FilterEnv(d, 0.003f, 0.4f, 0.35f, 0.3f);
            AmpEnv(d, 0.003f, 0.5f, 0.55f, 0.28f);
            Out(d, 0.13f);
        });

        P(Stabs, "Wide Stab", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 20f);
            Mix(d, 0.8f, 0.8f);
            // Detune 30 cents stores 0.6; the explicit width of 1 equals the default.
            Unison(d, voices: 7, detuneCents: 30f, width: 1f);
            Filter(d, cutoff: 1700, slope: FourPole, res: 1.6f, drive: 0.25f, env: 0.5f, track: 0.5f);
            FilterEnv(d, 0.005f, 0.26f, 0f, 0.15f);
            AmpEnv(d, 0.005f, 0.3f, 0f, 0.13f);
            Out(d, 0.08f);
        });

        P(Stabs, "High Pass Stab", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 14f);
            Mix(d, 0.9f, 0.8f);
            // HighPass stores Filter Kind 1 with slope TwoPole (0).
            Filter(d, cutoff: 900, res: 2.5f, kind: HighPass, slope: TwoPole, drive: 0.3f, env: 0.3f, track: 0.4f);
            FilterEnv(d, 0.003f, 0.22f, 0f, 0.13f);
            AmpEnv(d, 0.003f, 0.26f, 0f, 0.12f);
            Out(d, 0.155f);
        });

        // ---- sync & ring ----------------------------------------------------

        P(SyncRing, "Sync Sweep", d =>
        {
            Osc1(d, Saw, sync: 0.55f);
            Mix(d, 0.95f, 0);
            Unison(d, voices: 5, detuneCents: 24f);
            Filter(d, cutoff: 5000, res: 1, drive: 0.2f, track: 0.5f);
            AmpEnv(d, 0.9f, 1.5f, 0.9f, 1.8f);
            Lfo(d, 0.22f, LfoTriangle, toFilter: 0.7f);
            Out(d, 0.10f);
        });

        P(SyncRing, "Hard Sync Lead", d =>
        {
            Osc1(d, Square, sync: 0.95f);
            Osc2(d, Square, semis: -12f, cents: 8f);
            Mix(d, 0.8f, 0.6f);
            Unison(d, voices: 5, detuneCents: 20f);
            Filter(d, cutoff: 4200, slope: FourPole, res: 1.6f, drive: 0.3f, env: 0.25f, track: 0.6f);
            FilterEnv(d, 0.06f, 0.6f, 0.7f, 0.35f);
            AmpEnv(d, 0.05f, 0.4f, 0.95f, 0.35f);
            Out(d, 0.09f);
        });

        P(SyncRing, "Ring Bell", d =>
        {
            Osc1(d, Sine);
            Osc2(d, Sine, semis: 17f);
            // Ring Level is the third Mix argument. Here 0.85 is stored while Osc 2 Level is 0 and
            // Osc 1 Level is 0.15.
            Mix(d, 0.15f, 0, ringLevel: 0.85f);
            Filter(d, cutoff: 6000, res: 0.7f, env: 0.2f, track: 0.7f);
            FilterEnv(d, 0.001f, 0.8f, 0f, 0.6f);
            AmpEnv(d, 0.001f, 1.2f, 0f, 0.9f);
            Out(d, 0.20f);
        });

        P(SyncRing, "Ring Drone", d =>
        {
            Osc1(d, Tri);
            Osc2(d, Tri, semis: 5f, cents: 6f);
            // Osc 2 Semi for +5 semitones is (5 + 24) / 48 ≈ 0.604.
            Mix(d, 0.35f, 0.2f, ringLevel: 0.75f);
            Filter(d, cutoff: 1400, slope: FourPole, res: 1.4f, drive: 0.2f, env: 0.1f, track: 0.3f);
            FilterEnv(d, 1.5f, 2.5f, 0.7f, 2.5f);
            AmpEnv(d, 1.2f, 2.0f, 0.95f, 3.0f);
            Out(d, 0.16f);
        });

        P(SyncRing, "Metal Ring", d =>
        {
            Osc1(d, Square);
            Osc2(d, Saw, semis: 13f, cents: 20f);
            Mix(d, 0.25f, 0.15f, ringLevel: 0.9f);
            Filter(d, cutoff: 2600, kind: BandPass, res: 3.5f, drive: 0.35f, env: 0.3f, track: 0.5f);
            FilterEnv(d, 0.002f, 0.5f, 0.2f, 0.4f);
            AmpEnv(d, 0.002f, 0.7f, 0.3f, 0.5f);
            // 0.1305 lies inside 0..1, so Clamp leaves it unchanged; output levels are never
            // rescaled.
            Out(d, 0.1305f);
        });

        P(SyncRing, "FM Clang", d =>
        {
            Osc1(d, Sine);
            // semis 13 stores 37 / 48 ≈ 0.771, and 30 cents stores Fine as 0.3 + 0.5 = 0.8.
            Osc2(d, Sine, semis: 13f, cents: 30f);
            OscFm(d, 0.9f);
            Mix(d, 0.9f, 0);
            Filter(d, cutoff: 5000, res: 1, drive: 0.1f, env: 0.2f, track: 0.6f);
            FilterEnv(d, 0.001f, 0.9f, 0.1f, 0.6f);
            AmpEnv(d, 0.001f, 1.3f, 0.15f, 0.8f);
            Out(d, 0.17f);
        });

        P(SyncRing, "Everything At Once", d =>
        {
            Osc1(d, Saw, sync: 0.5f);
            Osc2(d, Square, semis: 7f, cents: 12f);
            OscFm(d, 0.4f);
            // No two helpers write the same component name, so the order of calls inside a lambda
            // does not change the captured values; this preset uses sync, FM and ring together
            // without conflict.
            Mix(d, 0.6f, 0.3f, ringLevel: 0.5f);
            Filter(d, cutoff: 2200, res: 3, drive: 0.5f, env: 0.35f, track: 0.5f);
            FilterEnv(d, 0.006f, 0.45f, 0.35f, 0.3f);
            AmpEnv(d, 0.006f, 0.5f, 0.85f, 0.3f);
            Out(d, 0.10f);
        });

        // ---- keys -----------------------------------------------------------

        P(Keys, "Clav", d =>
        {
            Osc1(d, Square);
            Osc2(d, Saw, cents: 6f);
            Mix(d, 0.8f, 0.5f);
            // Key Track 1 is the maximum; res 4 stores 3.5 / 9.5 ≈ 0.368.
            Filter(d, cutoff: 1800, res: 4, drive: 0.3f, env: 0.5f, track: 1f);
            FilterEnv(d, 0.001f, 0.26f, 0.1f, 0.16f);
            AmpEnv(d, 0.001f, 0.5f, 0.3f, 0.14f);
            Out(d, 0.15f);
        });

        P(Keys, "Electric Piano", d =>
        {
            Osc1(d, Sine);
            // +24 semitones is the top of the Semi range and stores 1; a larger interval would
            // also clamp to 1.
            Osc2(d, Sine, semis: 24f);
            OscFm(d, 0.4f);
            Mix(d, 0.9f, 0);
            Filter(d, cutoff: 2400, slope: FourPole, res: 0.7f, drive: 0.1f, env: 0.35f, track: 0.7f);
            FilterEnv(d, 0.001f, 0.8f, 0f, 0.4f);
            // Decay 2.0 s stores 0.25, and release 0.6 s stores 0.075.
            AmpEnv(d, 0.002f, 2.0f, 0f, 0.6f);
            Out(d, 0.22f);
        });

        P(Keys, "Organ", d =>
        {
            Osc1(d, Square);
            Osc2(d, Square, semis: 19f);
            Mix(d, 0.85f, 0.4f);
            Filter(d, cutoff: 3200, res: 0.6f, drive: 0.1f, track: 0.6f);
            AmpEnv(d, 0.002f, 0.06f, 1f, 0.03f);
            Out(d, 0.17f);
        });

        P(Keys, "Vibes", d =>
        {
            Osc1(d, Sine);
            Osc2(d, Sine, semis: 12f);
            Mix(d, 0.85f, 0.25f);
            Filter(d, cutoff: 4000, res: 0.6f, env: 0.15f, track: 0.7f);
            FilterEnv(d, 0.001f, 1.5f, 0f, 1f);
            // Decay 2.6 s stores 0.325 and release 1.6 s stores 0.2.
            AmpEnv(d, 0.002f, 2.6f, 0f, 1.6f);
            // LFO to Amp 0.4 is stored unscaled; rate 5 Hz stores 4.95 / 19.95 ≈ 0.248.
            Lfo(d, 5f, LfoSine, toAmp: 0.4f);
            Out(d, 0.21f);
        });

        P(Keys, "Harpsi", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, semis: 12f, cents: 7f);
            Mix(d, 0.8f, 0.55f);
            // Cutoff 300 Hz stores 280 / 11980 ≈ 0.023, and HighPass stores Filter Kind 1.
            Filter(d, cutoff: 300, kind: HighPass, slope: TwoPole, res: 1, drive: 0.2f, env: 0.2f, track: 0.6f);
            FilterEnv(d, 0.001f, 0.6f, 0f, 0.3f);
            AmpEnv(d, 0.001f, 1.4f, 0f, 0.3f);
            Out(d, 0.136f);
        });

        // ---- fx & sweeps ----------------------------------------------------

        P(Motion, "Slow Sweep", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Saw, cents: 15f);
            Mix(d, 0.8f, 0.8f);
            Filter(d, cutoff: 500, slope: FourPole, res: 3.5f, drive: 0.2f, env: 0.1f, track: 0.2f);
            FilterEnv(d, 1.0f, 2.0f, 0.6f, 2.0f);
            AmpEnv(d, 0.3f, 1.0f, 0.95f, 1.5f);
            // Rate 0.14 Hz stores 0.09 / 19.95 ≈ 0.0045, and LFO to Filter 1 is the maximum.
            Lfo(d, 0.14f, LfoTriangle, toFilter: 1f);
            Out(d, 0.05f);
        });

        P(Motion, "Riser", d =>
        {
            Osc1(d, Saw, sync: 0.3f);
            Osc2(d, Saw, cents: 25f);
            Mix(d, 0.8f, 0.8f);
            Filter(d, cutoff: 200, res: 2.5f, drive: 0.3f, env: 0.95f, track: 0.2f);
            // Filter attack 3.0 s stores 0.375, and sustain 1 is stored as is.
            FilterEnv(d, 3.0f, 3.0f, 1.0f, 1.5f);
            // Amp attack 2.4 s stores 0.3.
            AmpEnv(d, 2.4f, 2.0f, 1.0f, 1.5f);
            Out(d, 0.12f);
        });

        P(Motion, "Sample and Hold", d =>
        {
            Osc1(d, Saw);
            Osc2(d, Square, cents: 12f);
            Mix(d, 0.85f, 0.6f);
            Filter(d, cutoff: 1600, kind: BandPass, res: 5, drive: 0.25f, env: 0.1f, track: 0.3f);
            FilterEnv(d, 0.01f, 0.5f, 0.8f, 0.4f);
            AmpEnv(d, 0.01f, 0.4f, 0.95f, 0.35f);
            // LfoSampleHold stores LFO Wave 4, the highest code; rate 9 Hz stores 8.95 / 19.95 ≈
            // 0.449.
            Lfo(d, 9f, LfoSampleHold, toFilter: 0.8f);
            Out(d, 0.126f);
        });

        P(Motion, "Tremolo Bed", d =>
        {
            Osc1(d, Tri);
            Osc2(d, Tri, cents: 10f);
            Mix(d, 0.8f, 0.75f);
            Filter(d, cutoff: 1400, slope: FourPole, res: 0.8f, drive: 0.05f, env: 0.1f, track: 0.4f);
            FilterEnv(d, 1.0f, 2.0f, 0.7f, 2.0f);
            AmpEnv(d, 0.6f, 1.4f, 0.95f, 1.8f);
            // LfoSquare stores LFO Wave 3; rate 7 Hz stores 6.95 / 19.95 ≈ 0.348.
            Lfo(d, 7f, LfoSquare, toAmp: 0.85f);
            Out(d, 0.16f);
        });

        P(Motion, "Noise Wash", d =>
        {
            Osc1(d, Tri);
            Mix(d, 0.15f, 0);
            // pink: true stores Noise Type 1.
            Noise(d, 0.8f, pink: true);
            Filter(d, cutoff: 1400, kind: BandPass, slope: FourPole, res: 3, drive: 0.1f, env: 0.3f, track: 0.2f);
            FilterEnv(d, 1.5f, 2.5f, 0.7f, 2f);
            AmpEnv(d, 1.0f, 1.5f, 0.9f, 2f);
            Lfo(d, 0.3f, LfoSine, toFilter: 0.6f);
            Out(d, 0.07f);
        });

        P(Motion, "Siren", d =>
        {
            Osc1(d, Saw);
            Mix(d, 0.9f, 0f);
            Filter(d, cutoff: 2600, res: 2, drive: 0.2f, track: 0.5f);
            AmpEnv(d, 0.02f, 0.4f, 0.95f, 0.3f);
            // LFO to Pitch 1 is the clamp ceiling. Without Osc2 or FilterEnv calls, those
            // components keep their BuildDevice values.
            Lfo(d, 0.7f, LfoTriangle, toPitch: 1f);
            Out(d, 0.17f);
        });

        return bank;
    }

    /// <summary>
    /// The index is formatted as twelve lowercase, zero-padded hex digits in the last GUID group,
    /// so index 1 gives …-000000000001 and index 26 gives …-00000000001a. The first four groups are
    /// fixed.
    /// </summary>
    private static Guid NextId(int index) => Guid.Parse($"1a0fe250-3000-4000-8000-{index:x12}");

    private static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune)
    {
        // A new device for every preset, so one preset's tuning never leaks into the next.
        var device = LaufeysonModule.BuildDevice();
        // Tuning runs before the two PresetMath calls, so the captured type id and values reflect
        // the tuned device.
        tune(device);
        return new Preset
        {
            Id = id,
            Name = name,
            Category = folder,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
        };
    }

    // ---- internals ----------------------------------------------------------

    private static void Set(ChainDevice device, string component, float value) =>
        device.Components.First(c => c.Name == component).Params["value"] = value;

    /// <summary>
    /// Linear map in which min goes to 0 and max goes to 1, clamped at both ends. For example,
    /// Norm(-12, -24, 24) = 0.25, and -30 would also store 0. Every caller passes min &lt; max, so
    /// the divisor is never zero.
    /// </summary>
    private static float Norm(float value, float min, float max) =>
        Math.Clamp((value - min) / (max - min), 0f, 1f);

    // The helpers take natural units (Hz, seconds, semitones, cents) and
    // store them as normalised 0..1 control values.

    private static void Osc1(ChainDevice d, float wave, float sync = 0f)
    {
        // Set writes to the first component whose Name matches exactly. LINQ First throws
        // InvalidOperationException if BuildDevice made no such component, which would stop
        // BuildAll. The wave code is stored raw.
        Set(d, "Osc 1 Wave", wave);
        Set(d, "Sync", Math.Clamp(sync, 0f, 1f));
    }

    private static void Osc2(ChainDevice d, float wave, float semis = 0f, float cents = 0f)
    {
        Set(d, "Osc 2 Wave", wave);
        Set(d, "Osc 2 Semi", Norm(semis, -24f, 24f));
        // Cents are first turned into a fraction of a semitone and then mapped over ±0.5, so ±50
        // cents are the ends. For example, 18 cents stores 0.68 and 60 cents clamps to 1.
        Set(d, "Osc 2 Fine", Norm(cents / 100f, -0.5f, 0.5f));
    }

    private static void OscFm(ChainDevice d, float amount) =>
        Set(d, "Osc FM", Math.Clamp(amount, 0f, 1f));

    private static void Mix(ChainDevice d, float osc1, float osc2, float ringLevel = 0f)
    {
        Set(d, "Osc 1 Level", Math.Clamp(osc1, 0f, 1f));
        Set(d, "Osc 2 Level", Math.Clamp(osc2, 0f, 1f));
        Set(d, "Ring Level", Math.Clamp(ringLevel, 0f, 1f));
    }

    private static void Noise(ChainDevice d, float level, bool pink = false)
    {
        Set(d, "Noise Level", Math.Clamp(level, 0f, 1f));
        // Noise Type is only ever written as 0 or 1.
        Set(d, "Noise Type", pink ? 1f : 0f);
    }

    private static void Unison(ChainDevice d, int voices, float detuneCents, float width = 1f)
    {
        // Voices map over 1..7, so 1 stores 0 and 5 stores 4 / 6 ≈ 0.667; counts above 7 clamp to
        // 1. Detune spans 0..50 cents.
        Set(d, "Unison Voices", Norm(voices, 1f, 7f));
        Set(d, "Unison Detune", Norm(detuneCents, 0f, 50f));
        Set(d, "Unison Width", Math.Clamp(width, 0f, 1f));
    }

    private static void Filter(ChainDevice d, float cutoff, float kind = LowPass, float slope = TwoPole,
                               float res = 0.5f, float drive = 0f, float env = 0f, float track = 0f)
    {
        Set(d, "Filter Kind", kind);
        Set(d, "Filter Slope", slope);
        // Cutoff spans 20..12000 Hz, so 20 Hz or lower stores 0 and 12000 Hz or higher stores 1.
        Set(d, "Cutoff", Norm(cutoff, 20f, 12000f));
        // Resonance spans 0.5..10, so the default res of 0.5 stores 0.
        Set(d, "Resonance", Norm(res, 0.5f, 10f));
        Set(d, "Drive", Math.Clamp(drive, 0f, 1f));
        Set(d, "Filter Env Amount", Math.Clamp(env, 0f, 1f));
        Set(d, "Key Track", Math.Clamp(track, 0f, 1f));
    }

    private static void FilterEnv(ChainDevice d, float a, float dec, float s, float r)
    {
        // All envelope times share a 0..8 s span, so one second stores 0.125 and times over 8 s
        // clamp to 1. Sustain is already a 0..1 level and is only clamped.
        Set(d, "Filter Attack", Norm(a, 0f, 8f));
        Set(d, "Filter Decay", Norm(dec, 0f, 8f));
        Set(d, "Filter Sustain", Math.Clamp(s, 0f, 1f));
        Set(d, "Filter Release", Norm(r, 0f, 8f));
    }

    private static void AmpEnv(ChainDevice d, float a, float dec, float s, float r)
    {
        Set(d, "Amp Attack", Norm(a, 0f, 8f));
        Set(d, "Amp Decay", Norm(dec, 0f, 8f));
        Set(d, "Amp Sustain", Math.Clamp(s, 0f, 1f));
        Set(d, "Amp Release", Norm(r, 0f, 8f));
    }

    private static void Lfo(ChainDevice d, float hz, float wave,
                            float toPitch = 0f, float toWave = 0f, float toFilter = 0f, float toAmp = 0f)
    {
        // Rate spans 0.05..20 Hz, so 0.05 Hz stores 0 and 20 Hz stores 1.
        Set(d, "LFO Rate", Norm(hz, 0.05f, 20f));
        Set(d, "LFO Wave", wave);
        Set(d, "LFO to Pitch", Math.Clamp(toPitch, 0f, 1f));
        Set(d, "LFO to Wave", Math.Clamp(toWave, 0f, 1f));
        Set(d, "LFO to Filter", Math.Clamp(toFilter, 0f, 1f));
        Set(d, "LFO to Amp", Math.Clamp(toAmp, 0f, 1f));
    }

    /// <summary>
    /// A 1 s glide over the 0..2 s span stores 0.5.
    /// </summary>
    private static void Glide(ChainDevice d, float seconds) =>
        Set(d, "Glide", Norm(seconds, 0f, 2f));

    /// <summary>
    /// The output level is clamped to 0..1 but not otherwise scaled.
    /// </summary>
    private static void Out(ChainDevice d, float level) =>
        Set(d, "Output Level", Math.Clamp(level, 0f, 1f));
}
