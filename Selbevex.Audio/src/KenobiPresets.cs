/*
 * Builds the fixed preset bank for one synth device. BuildAll runs each preset's tuning lambda
 * against a freshly built default device, and Build snapshots the tuned device into a Preset
 * carrying a deterministic Guid, a folder, the resolved target type and the captured values. The
 * tuning lambdas call small helpers that turn musical units (hertz, seconds, semitones, cents,
 * voice counts) into 0 to 1 values through Norm, or clamp values that are already 0 to 1. They
 * write each value through Set, which finds a component by its name. Ids come from the order of
 * the Add calls, so the bank's order and its ids are tied together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

public static class KenobiPresets
{
    // ENGINE KNOWLEDGE, encoded once. Every enum the preset builder needs, so
    // no value here is a bare number anyone has to decode later.
    private const string Basics = "Basics";
    /// <summary>
    /// Each string is the folder a preset is filed under, so a typo here creates a separate folder
    /// rather than failing.
    /// </summary>
    private const string Bass = "Bass";
    private const string Brass = "Brass";
    private const string Pad = "Pad";
    private const string Strings = "Strings";
    private const string Keys = "Keys";
    private const string Lead = "Lead";
    private const string Pluck = "Pluck";
    private const string Stab = "Stab";
    /// <summary>
    /// The identifier differs from the folder text, so the browser shows "Sweeps &amp; FX" for
    /// presets added with Motion.
    /// </summary>
    private const string Motion = "Sweeps & FX";

    /// <summary>
    /// These enum values are written to the device as they are, not through Norm, so the device
    /// reads them as discrete choices rather than positions in a range.
    /// </summary>
    private const float Saw = 0, Pulse = 1, Tri = 2;
    private const float LowPass = 0, HighPass = 1, BandPass = 2, Notch = 3;
    private const float TwoPole = 0, FourPole = 1;
    private const float LfoSine = 0, LfoTriangle = 1, LfoSaw = 2, LfoSquare = 3, LfoSampleHold = 4;
    private const float WarpOff = 0, WarpBend = 1, WarpSync = 2, WarpFold = 3;

    /// <summary>
    /// CATEGORIES are FOLDERS in the browser, not flags: one Preset.Category per
    /// tree level, so a preset belongs to exactly one folder.
    ///
    /// Each builder is seeded from Init, the engine's default device, so a
    /// parameter a build never overrides ships exactly as the engine sounds by default.
    /// </summary>
    public static List<Preset> BuildAll()
    {
        // The list is filled in the order of the Add calls below and returned in that order.
        var bank = new List<Preset>();
        var id = 0;
        // id is captured by the local function and pre-incremented, so the first preset gets index
        // 1 and the 57 presets here get 1 through 57. Inserting a preset in the middle shifts the
        // id of every preset after it.
        void Add(string folder, string name, Action<ChainDevice> tune) => bank.Add(Build(NextId(++id), folder, name, tune));

        // Init is the engine's own default.
        Add(Basics, "Init", _ => { });
        Add(Basics, "Two Saws", d =>
        {
            // Positional Osc2 arguments are pulseWidth 0.5, coarse 0, detune -8 cents, level 0.8.
            // The detune becomes -0.08, and Norm over -0.5 to 0.5 gives 0.42.
            Osc1(d, Saw); Osc2(d, Saw, 0.5f, 0, -8, 0.8f);
            // Cutoff 4200 Hz normalises to (4200 - 20) / 11980 ≈ 0.349. Resonance 0.9 becomes (0.9
            // - 0.5) / 9.5 ≈ 0.042.
            Filter(d, LowPass, TwoPole, 4200, 0.9f, 0.1f, 0, keyTrack: 0.4f);
            AmpEnv(d, 0.01f, 0.3f, 0.9f, 0.35f);
        });
        Add(Basics, "Pulse and Saw", d =>
        {
            // Osc1 is called with only pulseWidth, but its default level of 0.8 is still written.
            // The helper defaults therefore replace the device default for every parameter the
            // helper touches. Coarse +12 maps to 36 / 48 = 0.75.
            Osc1(d, Pulse, pulseWidth: 0.3f); Osc2(d, Saw, coarseSemis: 12, detuneCents: 5, level: 0.5f);
            // Positional arguments after resonance are drive 0.15, env amount 0.15 and key track
            // 0.5.
            Filter(d, LowPass, TwoPole, 3200, 1.2f, 0.15f, 0.15f, 0.5f);
            AmpEnv(d, 0.01f, 0.35f, 0.85f, 0.3f);
        });

        Add(Bass, "Analog Bass", d =>
        {
            // Coarse -12 semitones maps to (-12 + 24) / 48 = 0.25, which puts Osc 2 one octave
            // under Osc 1.
            Osc1(d, Saw, level: 0.9f); Osc2(d, Saw, coarseSemis: -12, detuneCents: 6, level: 0.7f);
            Filter(d, LowPass, FourPole, 620, 2.4f, 0.3f, 0.55f, 0.25f);
            FilterEnv(d, 0.004f, 0.32f, 0.15f, 0.2f);
            AmpEnv(d, 0.004f, decay: 0.5f, sustain: 0.75f, release: 0.18f);
            // 4 cents of voice detune becomes 0.04 / 0.35 ≈ 0.114, and 0.15 Hz of drift becomes
            // 0.15 / 2 = 0.075.
            Analog(d, 4, 0.15f);
        });
        Add(Bass, "Fat Sub", d =>
        {
            Osc1(d, Tri, level: 0.95f); Osc2(d, Saw, coarseSemis: -12, detuneCents: 0, level: 0.85f);
            Filter(d, LowPass, FourPole, 330, 0.8f, 0.5f, 0.2f, 0.15f);
            FilterEnv(d, 0.002f, 0.5f, 0.4f, 0.2f);
            AmpEnv(d, 0.006f, 0.7f, 0.9f, 0.22f);
            // Analog is the only call that sets Voice Detune and Drift Rate. Presets that skip it
            // keep the device defaults for both.
            Analog(d, 2, 0.1f);   // fat does not rattle
            // Output Level is only clamped, so 0.20 is written as 0.20.
            Out(d, 0.20f);
        });
        Add(Bass, "Rubber Bass", d =>
        {
            Osc1(d, Pulse, pulseWidth: 0.2f, level: 0.9f); Osc2(d, Pulse, pulseWidth: 0.35f, coarseSemis: -12, detuneCents: 12, level: 0.6f);
            Filter(d, LowPass, FourPole, 260, 5.5f, 0.25f, 0.7f, 0.5f);
            FilterEnv(d, 0.002f, 0.16f, 0.05f, 0.15f);
            AmpEnv(d, 0.003f, 0.4f, 0.7f, 0.15f);
            Out(d, 0.165f);
        });
        Add(Bass, "Cross Mod Bass", d =>
        {
            Osc1(d, Saw, level: 0.85f); Osc2(d, Tri, coarseSemis: 7, level: 0.5f);
            CrossMod(d, 0.55f);
            Filter(d, LowPass, TwoPole, 780, 1.6f, 0.55f, 0.35f, 0.2f);
            FilterEnv(d, 0.002f, 0.25f, 0.2f, 0.2f);
            AmpEnv(d, 0.004f, 0.45f, 0.8f, 0.2f);
        });
        Add(Bass, "Glide Bass", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Saw, coarseSemis: -12, detuneCents: -6, level: 0.75f);
            Filter(d, LowPass, FourPole, 700, 2f, 0.35f, 0.3f, 0.3f);
            FilterEnv(d, 0.01f, 0.4f, 0.3f, 0.25f);
            AmpEnv(d, 0.01f, 0.6f, 0.9f, 0.3f);
            // Glide of 0.14 s over a 0 to 2 s range writes 0.07.
            Glide(d, 0.14f);
            Out(d, 0.12f);
        });
        Add(Bass, "Notch Bass", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Pulse, pulseWidth: 0.4f, coarseSemis: -12, detuneCents: 9, level: 0.7f);
            // Notch is passed as the raw value 3, like every filter kind.
            Filter(d, Notch, TwoPole, 520, 3.2f, 0.4f, 0.45f, 0.3f);
            FilterEnv(d, 0.003f, 0.3f, 0.25f, 0.2f);
            AmpEnv(d, 0.004f, 0.5f, 0.8f, 0.2f);
        });

        Add(Brass, "OB Brass", d =>
        {
            Osc1(d, Saw, level: 0.85f); Osc2(d, Saw, detuneCents: 11, level: 0.8f);
            Filter(d, LowPass, TwoPole, 900, 1.4f, 0.2f, 0.6f, 0.45f);
            FilterEnv(d, 0.07f, 0.6f, 0.45f, 0.5f);
            AmpEnv(d, 0.06f, 0.4f, 0.85f, 0.4f);
            Analog(d, 11, 0.3f);
        });
        Add(Brass, "Soft Horns", d =>
        {
            Osc1(d, Saw); Osc2(d, Tri, detuneCents: 7, level: 0.7f);
            Filter(d, LowPass, FourPole, 620, 0.8f, 0.1f, 0.35f, 0.5f);
            FilterEnv(d, 0.2f, 0.9f, 0.5f, 0.7f);
            AmpEnv(d, 0.19f, 0.6f, 0.9f, 0.7f);
            Analog(d, 9, 0.25f);
        });
        Add(Brass, "Brass Section", d =>
        {
            Osc1(d, Saw); Osc2(d, Saw, detuneCents: 14, level: 0.8f);
            // Three voices map to (3 - 1) / 6 ≈ 0.333. 16 cents of unison detune maps to 16 / 50 =
            // 0.32.
            Unison(d, 3, 16, 0.7f);
            Filter(d, LowPass, TwoPole, 1100, 1.2f, 0.25f, 0.5f, 0.45f);
            FilterEnv(d, 0.08f, 0.5f, 0.5f, 0.45f);
            AmpEnv(d, 0.07f, 0.4f, 0.85f, 0.4f);
            Analog(d, 13, 0.35f);
            // Output Level is set lower here than in the other brass presets that set it.
            Out(d, 0.11f); // 3 voice unison sums hot
        });
        Add(Brass, "Aggressive Brass", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Saw, detuneCents: 18, level: 0.85f);
            CrossMod(d, 0.22f);
            Filter(d, LowPass, TwoPole, 1500, 3.6f, 0.75f, 0.6f, 0.5f);
            FilterEnv(d, 0.03f, 0.4f, 0.4f, 0.35f);
            AmpEnv(d, 0.02f, 0.3f, 0.85f, 0.3f);
            Out(d, 0.12f);
        });
        Add(Brass, "Muted Brass", d =>
        {
            Osc1(d, Saw, level: 0.85f); Osc2(d, Pulse, pulseWidth: 0.35f, detuneCents: 9, level: 0.6f);
            // BandPass is written as the raw value 2.
            Filter(d, BandPass, TwoPole, 1000, 2.6f, 0.3f, 0.5f, 0.6f); // closed mute = band pass
            FilterEnv(d, 0.05f, 0.45f, 0.35f, 0.4f);
            AmpEnv(d, 0.04f, 0.35f, 0.8f, 0.35f);
        });
        Add(Brass, "Octave Brass", d =>
        {
            Osc1(d, Saw); Osc2(d, Saw, coarseSemis: 12, detuneCents: -9, level: 0.65f);
            Filter(d, LowPass, TwoPole, 1300, 1.1f, 0.2f, 0.5f, 0.85f);
            FilterEnv(d, 0.06f, 0.55f, 0.5f, 0.45f);
            AmpEnv(d, 0.05f, 0.4f, 0.85f, 0.4f);
            Analog(d, 10, 0.3f);
        });

        Add(Pad, "Warm Pad", d =>
        {
            Osc1(d, Saw, level: 0.75f); Osc2(d, Saw, detuneCents: 16, level: 0.75f);
            Filter(d, LowPass, FourPole, 1100, 0.9f, 0.1f, 0.2f, 0.4f);
            // Envelope times are seconds over 0 to 8, so a 1.4 s attack writes 0.175 and a 2.5 s
            // decay writes 0.3125.
            FilterEnv(d, 1.4f, 2.5f, 0.6f, 2.5f);
            AmpEnv(d, 1.2f, 1.5f, 0.9f, 2.2f);
            Analog(d, 18, 0.2f);
        });
        Add(Pad, "Glass Pad", d =>
        {
            Osc1(d, Tri, level: 0.85f); Osc2(d, Tri, coarseSemis: 12, detuneCents: 4, level: 0.55f);
            CrossMod(d, 0.18f);
            Filter(d, LowPass, TwoPole, 3600, 0.8f, 0f, 0.15f, 0.6f);
            FilterEnv(d, 1f, 2f, 0.7f, 2f);
            AmpEnv(d, 0.8f, 1.6f, 0.85f, 2.4f);
            Analog(d, 13, 0.55f);
        });
        Add(Pad, "Dark Pad", d =>
        {
            Osc1(d, Saw, level: 0.8f); Osc2(d, Tri, coarseSemis: -12, detuneCents: 10, level: 0.8f);
            Filter(d, LowPass, FourPole, 420, 1.1f, 0.25f, 0.15f, 0.2f);
            FilterEnv(d, 2f, 3f, 0.5f, 3f);
            AmpEnv(d, 1.6f, 2f, 0.9f, 3.2f);
            Analog(d, 20, 0.15f);
        });
        Add(Pad, "Sweep Pad", d =>
        {
            Osc1(d, Saw, level: 0.75f); Osc2(d, Saw, detuneCents: 13, level: 0.75f);
            Filter(d, LowPass, TwoPole, 900, 2.8f, 0.2f, 0.1f, 0.3f);
            FilterEnv(d, 1f, 2f, 0.6f, 2f);
            AmpEnv(d, 0.7f, 1.4f, 0.9f, 2f);
            // 0.28 Hz maps to (0.28 - 0.05) / 19.95 ≈ 0.0115. Lfo also writes 0 to LFO to Pitch
            // and LFO to PW, because their parameters default to 0.
            Lfo(d, 0.28f, LfoTriangle, toFilter: 0.7f);
            Analog(d, 14, 0.2f);
            Out(d, 0.12f);
        });
        Add(Pad, "Choir Pad", d =>
        {
            Osc1(d, Pulse, level: 0.8f); Osc2(d, Pulse, pulseWidth: 0.45f, detuneCents: 12, level: 0.7f);
            Filter(d, LowPass, TwoPole, 1800, 0.9f, 0.05f, 0.15f, 0.5f);
            FilterEnv(d, 1f, 2f, 0.7f, 2f);
            AmpEnv(d, 0.9f, 1.5f, 0.9f, 2.4f);
            // Only the pulse width depth is non-zero. Both oscillators are Pulse, so the
            // modulation has a pulse to act on.
            Lfo(d, 0.55f, LfoSine, toPulseWidth: 0.6f);
            Analog(d, 12, 0.25f);
            Out(d, 0.168f);
        });
        Add(Pad, "Wide Pad", d =>
        {
            Osc1(d, Saw, level: 0.7f); Osc2(d, Saw, detuneCents: 20, level: 0.7f);
            // Five voices map to 4 / 6 ≈ 0.667 and 24 cents to 0.48. Width 1 is already at the top
            // of its clamp.
            Unison(d, 5, 24, 1f);
            Filter(d, LowPass, TwoPole, 1600, 0.8f, 0.1f, 0.2f, 0.45f);
            FilterEnv(d, 1.2f, 2.2f, 0.65f, 2.2f);
            AmpEnv(d, 1f, 1.6f, 0.9f, 2.6f);
            Out(d, 0.09f);
        });
        Add(Pad, "Drifting Pad", d =>
        {
            Osc1(d, Saw, level: 0.75f); Osc2(d, Tri, detuneCents: 24, level: 0.75f);
            // 34 cents is 0.34 / 0.35 ≈ 0.971 of the voice detune range, and 1.4 Hz drift writes
            // 0.7. Helper calls set disjoint parameters, so calling Analog before Filter changes
            // nothing.
            Analog(d, 34, 1.4f); // this is the pad
            Filter(d, LowPass, TwoPole, 1400, 1f, 0.1f, 0.15f, 0.4f);
            FilterEnv(d, 1.5f, 2.5f, 0.6f, 2.5f);
            AmpEnv(d, 1.3f, 1.8f, 0.9f, 3f);
        });

        Add(Strings, "OB Strings", d =>
        {
            Osc1(d, Saw); Osc2(d, Saw, detuneCents: 13, level: 0.8f);
            Filter(d, LowPass, TwoPole, 1900, 1f, 0.1f, 0.25f, 0.55f);
            FilterEnv(d, 0.4f, 1.2f, 0.6f, 1.2f);
            AmpEnv(d, 0.34f, 0.9f, 0.9f, 1.4f);
            Analog(d, 15, 0.4f);
        });
        Add(Strings, "Cello Section", d =>
        {
            Osc1(d, Saw, level: 0.85f); Osc2(d, Saw, coarseSemis: -12, detuneCents: 11, level: 0.7f);
            Filter(d, LowPass, FourPole, 700, 1.2f, 0.2f, 0.3f, 0.35f);
            FilterEnv(d, 0.55f, 1.4f, 0.55f, 1.4f);
            AmpEnv(d, 0.5f, 1f, 0.9f, 1.6f);
            Analog(d, 16, 0.3f);
        });
        Add(Strings, "Bright Violins", d =>
        {
            Osc1(d, Saw); Osc2(d, Saw, coarseSemis: 12, detuneCents: 9, level: 0.55f);
            Filter(d, LowPass, TwoPole, 3800, 1.4f, 0.1f, 0.2f, 0.75f);
            FilterEnv(d, 0.25f, 1f, 0.7f, 1f);
            AmpEnv(d, 0.2f, 0.8f, 0.9f, 1.1f);
            Analog(d, 12, 0.5f);
        });
        Add(Strings, "Tremolo Strings", d =>
        {
            Osc1(d, Saw); Osc2(d, Saw, detuneCents: 12, level: 0.75f);
            Filter(d, LowPass, TwoPole, 1600, 1.8f, 0.1f, 0.2f, 0.5f);
            FilterEnv(d, 0.3f, 1f, 0.6f, 1f);
            AmpEnv(d, 0.26f, 0.8f, 0.9f, 1.2f);
            // 5.6 Hz maps to 5.55 / 19.95 ≈ 0.278 of the LFO rate range.
            Lfo(d, 5.6f, LfoSine, toFilter: 0.68f); // tremolo is the synths built in filter tremolo, shaped
        });
        Add(Strings, "Pizzicato", d =>
        {
            Osc1(d, Saw, level: 0.85f); Osc2(d, Saw, detuneCents: 10, level: 0.7f);
            // Noise type defaults to white, so this writes Noise Type 0.
            Noise(d, 0.3f); // the attack
            Filter(d, LowPass, TwoPole, 2800, 1.2f, 0.2f, 0.35f, 0.85f);
            // A 0.001 s attack writes 0.000125. Sustain 0 is written directly as 0.
            FilterEnv(d, 0.001f, 0.1f, 0f, 0.1f);
            AmpEnv(d, 0.001f, 0.13f, 0f, 0.11f);
        });
        Add(Strings, "Sul Tasto", d =>
        {
            Osc1(d, Tri); Osc2(d, Saw, detuneCents: 14, level: 0.5f);
            Noise(d, 0.16f); // breath of the fingerboard
            Filter(d, LowPass, FourPole, 520, 0.9f, 0.1f, 0.2f, 0.4f);
            FilterEnv(d, 0.6f, 1.4f, 0.6f, 1.4f);
            AmpEnv(d, 0.55f, 1f, 0.9f, 1.5f);
            Analog(d, 17, 0.35f);
        });

        Add(Keys, "Analog Clav", d =>
        {
            // Positional Osc1 arguments are pulseWidth 0.14 and level 0.9. Osc2's are pulseWidth
            // 0.22, coarse 0, detune +8 cents and level 0.6.
            Osc1(d, Pulse, 0.14f, 0.9f); Osc2(d, Pulse, 0.22f, 0, 8, 0.6f);
            Filter(d, LowPass, TwoPole, 1700, 4.2f, 0.3f, 0.5f, 1f);
            FilterEnv(d, 0.002f, 0.26f, 0.1f, 0.2f);
            AmpEnv(d, 0.002f, 0.5f, 0.35f, 0.18f);
        });
        Add(Keys, "Electric Grand", d =>
        {
            Osc1(d, Tri, level: 0.9f); Osc2(d, Saw, coarseSemis: 12, detuneCents: 5, level: 0.35f);
            Filter(d, LowPass, FourPole, 2000, 0.8f, 0.15f, 0.4f, 0.7f);
            FilterEnv(d, 0.003f, 0.9f, 0.15f, 0.5f); // brightness decays faster than body
            AmpEnv(d, 0.004f, 1.4f, 0.3f, 0.5f);
        });
        Add(Keys, "Bell Keys", d =>
        {
            // Coarse +19 semitones maps to 43 / 48 ≈ 0.896.
            Osc1(d, Tri, level: 0.85f); Osc2(d, Tri, coarseSemis: 19, detuneCents: 0, level: 0.5f);
            CrossMod(d, 0.78f);
            Filter(d, LowPass, TwoPole, 5000, 0.7f, 0f, 0.2f, 0.7f);
            FilterEnv(d, 0.002f, 1.2f, 0.1f, 0.8f);
            AmpEnv(d, 0.003f, 1.6f, 0.2f, 1f);
        });
        Add(Keys, "Toy Piano", d =>
        {
            // Coarse +24 semitones is the top of the range and writes exactly 1. Anything higher
            // would clamp to the same value.
            Osc1(d, Pulse, 0.42f, 0.85f); Osc2(d, Tri, coarseSemis: 24, detuneCents: 12, level: 0.4f); // double detuned = tinny
            Filter(d, LowPass, TwoPole, 3000, 2.2f, 0.35f, 0.4f, 0.8f);
            FilterEnv(d, 0.002f, 0.3f, 0.05f, 0.25f);
            AmpEnv(d, 0.002f, 0.55f, 0.1f, 0.3f);
        });
        Add(Keys, "Analog Organ", d =>
        {
            // A single positional float after the wave is the pulse width, here 0.5.
            Osc1(d, Pulse, 0.5f); Osc2(d, Pulse, coarseSemis: 12, detuneCents: 0, level: 0.6f);
            Filter(d, LowPass, TwoPole, 2600, 0.6f, 0.1f, 0f, 0.6f);
            // Sustain is written unscaled, so 1f is the maximum sustain value.
            FilterEnv(d, 0.001f, 0.1f, 1f, 0.05f); // organ sustains at full
            AmpEnv(d, 0.002f, 0.05f, 1f, 0.04f);
            Analog(d, 3, 0.1f); // organ does not drift
            Out(d, 0.175f);
        });
        Add(Keys, "Tremolo Piano", d =>
        {
            Osc1(d, Tri, level: 0.9f); Osc2(d, Tri, coarseSemis: 12, detuneCents: 7, level: 0.4f);
            CrossMod(d, 0.32f);
            Filter(d, LowPass, TwoPole, 2200, 1f, 0.2f, 0.3f, 0.65f);
            FilterEnv(d, 0.003f, 1f, 0.2f, 0.6f);
            AmpEnv(d, 0.004f, 1.8f, 0.35f, 0.7f);
            Lfo(d, 5.2f, LfoSine, toFilter: 0.28f);
        });

        Add(Lead, "OB Lead", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Saw, detuneCents: 15, level: 0.7f);
            Filter(d, LowPass, TwoPole, 1800, 3f, 0.4f, 0.4f, 0.6f);
            FilterEnv(d, 0.02f, 0.45f, 0.5f, 0.35f);
            AmpEnv(d, 0.015f, 0.3f, 0.9f, 0.3f);
            Glide(d, 0.05f);
            Out(d, 0.2f);
        });
        Add(Lead, "Cross Mod Lead", d =>
        {
            Osc1(d, Saw, level: 0.85f); Osc2(d, Saw, coarseSemis: 7, detuneCents: 3, level: 0.6f);
            CrossMod(d, 0.9f);
            Filter(d, LowPass, TwoPole, 2600, 1.6f, 0.3f, 0.3f, 0.6f);
            FilterEnv(d, 0.01f, 0.4f, 0.6f, 0.3f);
            AmpEnv(d, 0.01f, 0.3f, 0.9f, 0.25f);
            Out(d, 0.18f);
        });
        Add(Lead, "Square Lead", d =>
        {
            // Coarse -12 writes 0.25. Unison of 3 voices at 12 cents writes 0.333 and 0.24.
            Osc1(d, Pulse, 0.5f, 0.85f); Osc2(d, Pulse, coarseSemis: -12, detuneCents: 6, level: 0.6f);
            Unison(d, 3, 12, 0.5f);
            Filter(d, LowPass, TwoPole, 2400, 1.4f, 0.3f, 0.25f, 0.6f);
            FilterEnv(d, 0.01f, 0.35f, 0.6f, 0.3f);
            AmpEnv(d, 0.008f, 0.25f, 0.9f, 0.22f);
            Out(d, 0.155f);
        });
        Add(Lead, "Vibrato Lead", d =>
        {
            Osc1(d, Saw, level: 0.85f); Osc2(d, Tri, detuneCents: 8, level: 0.55f);
            Filter(d, LowPass, TwoPole, 2000, 2f, 0.25f, 0.3f, 0.6f);
            FilterEnv(d, 0.03f, 0.5f, 0.6f, 0.4f);
            AmpEnv(d, 0.04f, 0.35f, 0.9f, 0.35f);
            Lfo(d, 5.4f, LfoSine, toPitch: 0.3f);
            Out(d, 0.19f);
        });
        Add(Lead, "Screaming Lead", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Saw, detuneCents: 22, level: 0.85f);
            // Resonance 6.5 maps to 6 / 9.5 ≈ 0.632, and drive 0.9 is written as is.
            Filter(d, LowPass, TwoPole, 2300, 6.5f, 0.9f, 0.35f, 0.55f);
            FilterEnv(d, 0.008f, 0.35f, 0.65f, 0.3f);
            AmpEnv(d, 0.006f, 0.25f, 0.95f, 0.25f);
            Out(d, 0.12f);
        });
        Add(Lead, "Soft Lead", d =>
        {
            Osc1(d, Tri, level: 0.9f); Osc2(d, Saw, detuneCents: 10, level: 0.4f);
            Filter(d, LowPass, FourPole, 1400, 0.8f, 0.05f, 0.25f, 0.55f);
            FilterEnv(d, 0.12f, 0.6f, 0.6f, 0.5f);
            AmpEnv(d, 0.1f, 0.4f, 0.9f, 0.5f);
            Out(d, 0.2f);
        });

        Add(Pluck, "Analog Pluck", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Saw, detuneCents: 9, level: 0.6f);
            Filter(d, LowPass, FourPole, 750, 2.4f, 0.2f, 0.65f, 0.4f);
            // Sustain 0 on both envelopes, with decay and release times close together, gives
            // these plucks their short shape.
            FilterEnv(d, 0.002f, 0.45f, 0f, 0.4f);
            AmpEnv(d, 0.003f, 0.55f, 0f, 0.45f);
        });
        Add(Pluck, "Pulse Pluck", d =>
        {
            Osc1(d, Pulse, 0.24f, 0.9f); Osc2(d, Pulse, pulseWidth: 0.4f, coarseSemis: 12, detuneCents: 6, level: 0.45f);
            Filter(d, LowPass, TwoPole, 1600, 3.4f, 0.25f, 0.55f, 0.7f);
            FilterEnv(d, 0.002f, 0.2f, 0f, 0.18f);
            AmpEnv(d, 0.002f, 0.22f, 0f, 0.2f);
            Out(d, 0.169f);
        });
        Add(Pluck, "Bell Pluck", d =>
        {
            Osc1(d, Tri, level: 0.85f); Osc2(d, Tri, coarseSemis: 15, level: 0.5f);
            CrossMod(d, 0.62f);
            Filter(d, LowPass, TwoPole, 4400, 0.8f, 0f, 0.3f, 0.7f);
            FilterEnv(d, 0.002f, 0.55f, 0f, 0.4f);
            AmpEnv(d, 0.002f, 0.6f, 0f, 0.45f);
        });
        Add(Pluck, "Wide Pluck", d =>
        {
            // 17 cents of Osc 2 detune writes (0.17 + 0.5) / 1 = 0.67.
            Osc1(d, Saw, level: 0.8f); Osc2(d, Saw, detuneCents: 17, level: 0.7f);
            Unison(d, 5, 26, 1f);
            Filter(d, LowPass, TwoPole, 1300, 2f, 0.2f, 0.6f, 0.55f);
            FilterEnv(d, 0.003f, 0.38f, 0f, 0.3f);
            AmpEnv(d, 0.004f, 0.42f, 0f, 0.35f);
            Out(d, 0.11f);
        });
        Add(Pluck, "Muted Pluck", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Tri, coarseSemis: -12, detuneCents: 5, level: 0.7f);
            Filter(d, LowPass, FourPole, 620, 1.2f, 0.3f, 0.35f, 0.35f);
            FilterEnv(d, 0.002f, 0.14f, 0f, 0.12f);
            AmpEnv(d, 0.002f, 0.16f, 0f, 0.14f);
        });
        Add(Pluck, "Sub Pluck", d =>
        {
            Osc1(d, Tri, level: 0.95f); Osc2(d, Saw, coarseSemis: -12, detuneCents: 0, level: 0.6f);
            Filter(d, LowPass, FourPole, 420, 1.8f, 0.45f, 0.5f, 0.25f);
            FilterEnv(d, 0.002f, 0.32f, 0f, 0.26f);
            AmpEnv(d, 0.003f, 0.38f, 0f, 0.3f);
            Out(d, 0.20f);
        });

        Add(Stab, "Brass Stab", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Saw, detuneCents: 13, level: 0.85f);
            Filter(d, LowPass, TwoPole, 1200, 1.8f, 0.35f, 0.6f, 0.5f);
            FilterEnv(d, 0.012f, 0.22f, 0f, 0.14f);
            AmpEnv(d, 0.01f, 0.26f, 0f, 0.12f);
            Out(d, 0.14f);
        });
        Add(Stab, "Cross Stab", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Pulse, pulseWidth: 0.3f, coarseSemis: 5, detuneCents: 0, level: 0.6f);
            CrossMod(d, 0.48f); // stabs want the attack, i.e. FM
            Filter(d, LowPass, TwoPole, 1900, 2.2f, 0.45f, 0.45f, 0.55f);
            FilterEnv(d, 0.004f, 0.18f, 0f, 0.12f);
            AmpEnv(d, 0.004f, 0.2f, 0f, 0.1f);
            Out(d, 0.14f);
        });
        Add(Stab, "Notch Stab", d =>
        {
            Osc1(d, Saw, level: 0.9f); Osc2(d, Saw, coarseSemis: 7, detuneCents: 11, level: 0.8f);
            Filter(d, Notch, TwoPole, 1100, 4.5f, 0.35f, 0.55f, 0.5f);
            FilterEnv(d, 0.004f, 0.2f, 0f, 0.14f);
            AmpEnv(d, 0.004f, 0.24f, 0f, 0.12f);
            Out(d, 0.14f);
        });
        Add(Stab, "Hoover Stab", d =>
        {
            Osc1(d, Pulse, 0.35f, 0.9f); Osc2(d, Saw, coarseSemis: -12, detuneCents: 19, level: 0.8f);
            Filter(d, LowPass, TwoPole, 1500, 3f, 0.7f, 0.4f, 0.4f);
            FilterEnv(d, 0.006f, 0.3f, 0.1f, 0.2f);
            AmpEnv(d, 0.006f, 0.4f, 0.5f, 0.2f);
            // Two LFO depths are set at once. Pitch depth 0.14 and pulse width depth 0.55 are both
            // written, and the filter depth is written as 0.
            Lfo(d, 6.5f, LfoTriangle, toPitch: 0.14f, toPulseWidth: 0.55f);
            Out(d, 0.12f);
        });
        Add(Stab, "Wide Stab", d =>
        {
            Osc1(d, Saw, level: 0.8f); Osc2(d, Saw, detuneCents: 21, level: 0.8f);
            // Seven voices is the top of the voice range and writes 1. 30 cents writes 0.6.
            Unison(d, 7, 30, 1f);
            Filter(d, LowPass, TwoPole, 1700, 1.6f, 0.3f, 0.5f, 0.5f);
            FilterEnv(d, 0.006f, 0.26f, 0f, 0.16f);
            AmpEnv(d, 0.006f, 0.3f, 0f, 0.14f);
            Out(d, 0.09f); // 7 voices maxed is the loudest unison we ship
        });

        Add(Motion, "Slow Filter Sweep", d =>
        {
            Osc1(d, Saw); Osc2(d, Saw, detuneCents: 16, level: 0.8f);
            Filter(d, LowPass, TwoPole, 500, 4.5f, 0.2f, 0.1f, 0.2f);
            FilterEnv(d, 1f, 2f, 0.6f, 2f);
            AmpEnv(d, 0.3f, 1f, 0.95f, 1.5f);
            Lfo(d, 0.16f, LfoTriangle, toFilter: 1f); // global LFO filter sweep
            Out(d, 0.09f);
        });
        Add(Motion, "Rising Swell", d =>
        {
            Osc1(d, Saw); Osc2(d, Saw, detuneCents: 18, level: 0.8f);
            // 200 Hz maps to 180 / 11980 ≈ 0.015, so the cutoff starts low, with env amount 0.95.
            Filter(d, LowPass, TwoPole, 200, 2f, 0.2f, 0.95f, 0.2f);
            FilterEnv(d, 3f, 3f, 1f, 2f);
            AmpEnv(d, 2.6f, 2f, 1f, 2f);
            Analog(d, 20, 0.3f);
        });
        Add(Motion, "Sample and Hold", d =>
        {
            Osc1(d, Saw, level: 0.85f); Osc2(d, Pulse, pulseWidth: 0.3f, detuneCents: 12, level: 0.6f);
            Filter(d, BandPass, TwoPole, 1600, 5.5f, 0.3f, 0.1f, 0.3f);
            FilterEnv(d, 0.01f, 0.5f, 0.8f, 0.4f);
            AmpEnv(d, 0.01f, 0.4f, 0.95f, 0.4f);
            // LfoSampleHold is the raw value 4. 8.5 Hz maps to 8.45 / 19.95 ≈ 0.424.
            Lfo(d, 8.5f, LfoSampleHold, toFilter: 0.8f); // stepped is the SampleAndHold its good at
            Out(d, 0.154f);
        });
        Add(Motion, "Detune Drone", d =>
        {
            // 28 cents writes (0.28 + 0.5) = 0.78. Coarse -12 writes 0.25.
            Osc1(d, Saw); Osc2(d, Saw, coarseSemis: -12, detuneCents: 28, level: 0.8f);
            Filter(d, LowPass, FourPole, 900, 1.5f, 0.3f, 0.1f, 0.25f);
            FilterEnv(d, 2f, 3f, 0.7f, 3f);
            AmpEnv(d, 1.5f, 2f, 1f, 3.5f);
            // 35 cents and 2 Hz are both the top of their ranges, so Voice Detune and Drift Rate
            // are each written as 1.
            Analog(d, 35, 2f);
        });
        Add(Motion, "Sync Scream", d =>
        {
            Osc1(d, Saw, level: 0.85f); Osc2(d, Saw, coarseSemis: 12, detuneCents: 6, level: 0.7f);
            // WarpSync is written as the raw mode 2 with amount 0.72. No other preset calls Warp,
            // so all the others keep the device's default warp settings.
            Warp(d, WarpSync, 0.72f);          // the hard sync chirp
            Filter(d, LowPass, TwoPole, 2600, 3.5f, 0.55f, 0.5f, 0.5f);
            FilterEnv(d, 0.02f, 0.6f, 0.4f, 0.4f);
            AmpEnv(d, 0.015f, 0.5f, 0.85f, 0.35f);
            Out(d, 0.075f);
        });
        Add(Motion, "Noise Wash", d =>
        {
            Osc1(d, Tri, level: 0.25f); Osc2(d, Tri, coarseSemis: 12, detuneCents: 22, level: 0.2f);
            // pink true writes Noise Type 1. The oscillator levels are kept low, so the noise is
            // louder than the oscillators.
            Noise(d, 0.75f, pink: true); // colour is the wash
            Filter(d, BandPass, FourPole, 1200, 3f, 0.15f, 0.3f, 0.2f);
            FilterEnv(d, 1.5f, 2.5f, 0.7f, 2f);
            AmpEnv(d, 1f, 1.5f, 0.9f, 2f);
            Lfo(d, 0.35f, LfoSine, toFilter: 0.6f);
            Out(d, 0.05f);
        });

        // The caller receives the list in Add order, and folders follow from each preset's
        // Category.
        return bank;
    }

    // Ids are deterministic, so every build of the bank names the same presets.
    private static Guid NextId(int index) => Guid.Parse($"0be0be0b-3000-4000-8000-{index:x12}");

    /// <summary>
    /// Each call works on its own device, so one preset's tuning cannot leak into the next.
    /// </summary>
    private static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune)
    {
        // The device starts from the module's default build, which Init captures unchanged.
        var device = KenobiModule.BuildDevice();
        // Tuning must finish before capture, because CaptureValues reads whatever the device holds
        // at that moment.
        tune(device);
        // TargetTypeId comes from the device and nowhere else, see PresetMath.
        return new Preset
        {
            Id = id,
            Name = name,
            Category = folder,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
        };
    }

    /// <summary>
    /// Enumerable.First throws InvalidOperationException when no component has this exact name, so
    /// a misspelled parameter name fails the whole build. If names repeat, the first match is used.
    /// </summary>
    private static ModuleInstance C(ChainDevice device, string name) =>
        device.Components.First(c => c.Name == name);

    /// <summary>
    /// Every helper routes through here and writes the named component's "value" entry, so each
    /// parameter is one component holding one value.
    /// </summary>
    private static void Set(ChainDevice device, string name, float value) =>
        C(device, name).Params["value"] = value;

    /// <summary>
    /// A linear map of min to max onto 0 to 1, clamped. For example, Norm(12, -24, 24) = 36 / 48 =
    /// 0.75, and Norm(30, -24, 24) clamps to 1.
    /// </summary>
    private static float Norm(float value, float min, float max) =>
        Math.Clamp((value - min) / (max - min), 0f, 1f);

    // The engine NORMALISES EVERY VALUE. Each helper therefore takes the
    // musical unit a preset was authored in, so NO call site anywhere in the
    // bank is bare normalised number math. Move a range and exactly one helper
    // changes.
    private static void Osc1(ChainDevice d, float wave, float pulseWidth = 0.5f, float level = 0.8f)
    {
        Set(d, "Osc 1 Wave", wave);
        // Values outside 0 to 1 are clamped, so 1.2 writes 1 and -0.1 writes 0.
        Set(d, "Osc 1 PW", Math.Clamp(pulseWidth, 0, 1));   // already normalised, 0 to 1
        Set(d, "Osc 1 Level", Math.Clamp(level, 0, 1));
    }

    private static void Osc2(ChainDevice d, float wave, float pulseWidth = 0.5f, float coarseSemis = 0f, float detuneCents = 0f, float level = 0.65f)
    {
        Set(d, "Osc 2 Wave", wave);
        Set(d, "Osc 2 PW", Math.Clamp(pulseWidth, 0, 1));
        // Semitones over ±24. 0 writes 0.5, and values beyond two octaves clamp to the ends.
        Set(d, "Osc 2 Coarse", Norm(coarseSemis, -24, +24));
        // Cents are divided by 100 before Norm. 13 cents becomes 0.13, then (0.13 + 0.5) / 1 =
        // 0.63. Detune beyond ±50 cents clamps.
        Set(d, "Osc 2 Detune", Norm(detuneCents / 100f, -0.5f, +0.5f)); // +/-50 cents
        Set(d, "Osc 2 Level", Math.Clamp(level, 0, 1));
    }

    private static void CrossMod(ChainDevice d, float amount) => Set(d, "Cross Mod", Math.Clamp(amount, 0, 1));

    private static void Analog(ChainDevice d, float voiceDetuneCents, float driftHz)
    {
        // Cents are divided by 100 and compared with 0 to 0.35. 15 cents writes 0.15 / 0.35 ≈
        // 0.429, and 35 cents or more writes 1.
        Set(d, "Voice Detune", Norm(voiceDetuneCents / 100f, 0f, 0.35f)); // 0 to 35 cents
        // Drift of 1 Hz writes 0.5, and anything above 2 Hz writes 1.
        Set(d, "Drift Rate", Norm(driftHz, 0f, 2f));                       // 0 to 2 Hz
    }

    private static void Unison(ChainDevice d, int voices, float detuneCents, float width) // voices 1 to 7
    {
        // One voice writes 0 and seven write 1. Counts below 1 or above 7 clamp to those ends.
        Set(d, "Unison Voices", Norm(voices, 1f, 7f));
        // Unlike Analog, cents go into Norm directly against 0 to 50. 26 cents writes 0.52.
        Set(d, "Unison Detune", Norm(detuneCents, 0f, 50f)); // 0 to 50 cents
        Set(d, "Unison Width", Math.Clamp(width, 0, 1));
    }

    private static void Filter(ChainDevice d, float kind, float slope, float hz, float resonance, float drive, float envAmount, float keyTrack)
    {
        // Kind and slope are not clamped or normalised. They take the raw enum constants declared
        // at the top of the class.
        Set(d, "Filter Kind", kind);
        Set(d, "Filter Slope", slope);
        // The cutoff map is linear in hertz. 1100 Hz writes (1100 - 20) / 11980 ≈ 0.090, 20 Hz or
        // less writes 0, and 12000 Hz or more writes 1.
        Set(d, "Cutoff", Norm(hz, 20f, 12000f));
        // Resonance runs from 0.5 to 10. 0.8 writes 0.3 / 9.5 ≈ 0.032.
        Set(d, "Resonance", Norm(resonance, 0.5f, 10f));
        Set(d, "Drive", Math.Clamp(drive, 0, 1));
        Set(d, "Filter Env Amount", Math.Clamp(envAmount, 0, 1));
        Set(d, "Key Track", Math.Clamp(keyTrack, 0, 1));
    }

    private static void FilterEnv(ChainDevice d, float attack, float decay, float sustain, float release)
    {
        // Times are seconds over 0 to 8. A 1.2 s attack writes 0.15, and anything over 8 s writes
        // 1.
        Set(d, "Filter Attack", Norm(attack, 0f, 8f));
        Set(d, "Filter Decay", Norm(decay, 0f, 8f));
        // Sustain is a level, not a time, so it is clamped rather than scaled.
        Set(d, "Filter Sustain", Math.Clamp(sustain, 0, 1));
        Set(d, "Filter Release", Norm(release, 0f, 8f));
    }

    private static void AmpEnv(ChainDevice d, float attack, float decay, float sustain, float release)
    {
        // This uses the same 0 to 8 second scale as FilterEnv, so equal seconds give equal
        // normalised values on both envelopes.
        Set(d, "Amp Attack", Norm(attack, 0f, 8f));
        Set(d, "Amp Decay", Norm(decay, 0f, 8f));
        Set(d, "Amp Sustain", Math.Clamp(sustain, 0, 1));
        Set(d, "Amp Release", Norm(release, 0f, 8f));
    }

    private static void Lfo(ChainDevice d, float hz, float wave, float toPitch = 0, float toPulseWidth = 0, float toFilter = 0)
    {
        // Rate runs from 0.05 to 20 Hz, so 5.2 Hz writes 5.15 / 19.95 ≈ 0.258. All three depths
        // are always written, so any depth not passed is set to 0.
        Set(d, "LFO Rate", Norm(hz, 0.05f, 20f));
        // Wave is written raw, using the Lfo constants.
        Set(d, "LFO Wave", wave);
        Set(d, "LFO to Pitch", Math.Clamp(toPitch, 0, 1));
        Set(d, "LFO to PW", Math.Clamp(toPulseWidth, 0, 1));
        Set(d, "LFO to Filter", Math.Clamp(toFilter, 0, 1));
    }

    private static void Warp(ChainDevice d, float mode, float amount)
    {
        // Mode is written raw, using the Warp constants.
        Set(d, "Warp Mode", mode);
        Set(d, "Warp Amount", Math.Clamp(amount, 0, 1));
    }

    private static void Noise(ChainDevice d, float level, bool pink = false)
    {
        Set(d, "Noise Level", Math.Clamp(level, 0, 1));
        // The int result is converted to float when it is passed to Set.
        Set(d, "Noise Type", pink ? 1 : 0); // pink / white
    }

    /// <summary>
    /// Seconds over 0 to 2. 0.05 s writes 0.025.
    /// </summary>
    private static void Glide(ChainDevice d, float seconds) => Set(d, "Glide", Norm(seconds, 0f, 2f));

    /// <summary>
    /// Level is clamped only, so preset values such as 0.09 are written unchanged.
    /// </summary>
    private static void Out(ChainDevice d, float level) => Set(d, "Output Level", Math.Clamp(level, 0, 1));
}
