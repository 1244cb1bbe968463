/*
 * Builds the bank of Cloudform factory presets. For each preset, BuildAll calls its local Add
 * helper, and Build then creates a fresh device with CloudformModule.BuildDevice. A lambda writes
 * parameter values into that device through the section helpers Osc, Filt, Amp, ModEnv, Tail and
 * Out, and PresetMath captures the result into a Preset. The helpers turn musical units such as
 * cents, hertz, semitones and seconds into 0..1 values with Norm, or clamp values already in 0..1.
 * Set then stores each value on the device component with the matching name. Each Id comes from
 * the order of the Add calls, so moving or inserting a preset changes the Ids of every preset
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Factory presets for Cloudform.
/// </summary>
public static class CloudformPresets
{
    /// <summary>
    /// Folder names, passed to Build as the folder argument and stored as each Preset's Category;
    /// Brass shows that the stored text can differ from the constant's name.
    /// </summary>
    private const string Basics = "Basics";
    private const string Strings = "Strings";
    private const string Choirs = "Choirs";
    private const string Pads = "Pads";
    private const string Bells = "Bells";
    private const string Drones = "Drones";
    private const string Keys = "Keys";
    private const string Brass = "Brass and reeds";
    private const string Basses = "Basses";
    private const string Textures = "Textures";
    /// <summary>
    /// Filter kind selectors. Filt writes these to "Filter Kind" exactly as given, with no
    /// normalization or clamping, unlike every other parameter in this class.
    /// </summary>
    private const float LowPass = 0f;
    private const float HighPass = 1f;
    private const float BandPass = 2f;
    private const float Notch = 3f;

    /// <summary>
    /// Returns a new list on every call. Each preset is built on its own device, so no tuning
    /// carries over from one preset to the next.
    /// </summary>
    public static List<Preset> BuildAll()
    {
        var bank = new List<Preset>();
        // The pre-increment in Add means the first preset ("Init") gets index 1 and the last
        // ("Distant Choir") gets index 60, which NextId formats as hex 3c.
        int id = 0;
        // Local helper that captures bank and id. The Ids therefore follow the order in which Add
        // is called, not the folder or the name.
        void Add(string folder, string name, Action<ChainDevice> tune)
        {
            bank.Add(Build(NextId(++id), folder, name, tune));
        }

        // ---- Basics.
        Add(Basics, "Init", d =>
        {
            // Init calls only Osc and Out, so the filter, envelope and effect components keep
            // whatever values CloudformModule.BuildDevice gave them.
            Osc(d, "A", level: 0.8f, cents: 30f, bwScale: 1.5f, tilt: 0.5f);
            // Out clamps to 0..1 and then stores the level as is, so 0.259 is saved as 0.259, not
            // rescaled.
            Out(d, 0.259f);
        });
        Add(Basics, "Pure Tone", d =>
        {
            // cents 1.00 is the bottom of the Bandwidth range: Norm(1, 1, 600) = 0. Bandwidth is
            // stored at its minimum.
            Osc(d, "A", level: 0.8f, cents: 1.00f, bwScale: 1.5f, tilt: 0.35f);
            Amp(d, attack: 0.02f, decay: 3f, sustain: 0.9f, release: 0.5f);
            Tail(d, reverbMix: 0.08f);
            Out(d, 0.338f);
        });
        Add(Basics, "One Section", d =>
        {
            Osc(d, "A", level: 0.8f, cents: 40f, bwScale: 1.5f, tilt: 0.35f);
            Amp(d, attack: 0.4f, decay: 3f, sustain: 0.9f, release: 1.4f);
            Tail(d, reverbMix: 0.2f);
            Out(d, 0.305f);
        });
        Add(Basics, "Weather", d =>
        {
            // cents 400 maps to (400 - 1) / 599 ≈ 0.666 on Bandwidth. bwScale 2.2 maps to (2.2 -
            // 0.5) / 2.5 = 0.68.
            Osc(d, "A", level: 0.8f, cents: 400f, bwScale: 2.2f, tilt: 0.4f);
            Amp(d, attack: 2f, decay: 5f, sustain: 0.9f, release: 3f);
            Tail(d, reverbSize: 0.9f, reverbMix: 0.4f);
            Out(d, 0.174f);
        });

        // ---- Strings.
        Add(Strings, "Section", d =>
        {
            // formant 4 becomes 4 / 32 = 0.125. formantWidth 3 becomes (3 - 0.5) / 15.5 ≈ 0.161.
            Osc(d, "A", level: 0.85f, cents: 35f, bwScale: 1.8f, tilt: 0.55f,
                formant: 4f, formantWidth: 3f);
            // The cutoff mapping is linear: 6500 Hz becomes (6500 - 40) / 17960 ≈ 0.360. res 0.7
            // becomes (0.7 - 0.5) / 7.5 ≈ 0.027.
            Filt(d, LowPass, 6500f, res: 0.7f, keyTrack: 0.3f);
            Amp(d, attack: 0.35f, decay: 3f, sustain: 0.9f, release: 1.2f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.3f);
            Out(d, 0.202f);
        });
        Add(Strings, "Slow Bows", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 45f, bwScale: 2.0f, tilt: 0.5f);
            Filt(d, LowPass, 5000f, res: 0.7f, keyTrack: 0.35f);
            Amp(d, attack: 1.6f, decay: 4f, sustain: 0.92f, release: 2.4f);
            Tail(d, reverbSize: 0.85f, reverbMix: 0.4f);
            Out(d, 0.151f);
        });
        Add(Strings, "Marcato", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 28f, bwScale: 1.6f, tilt: 0.65f);
            // env 0.4 sets the "Filter Env" amount. The ModEnv call on the next line writes the
            // mod envelope stages that this preset pairs with it.
            Filt(d, LowPass, 8000f, res: 0.7f, keyTrack: 0.3f, env: 0.4f);
            // Times share the 0..12 range, so attack 0.004 becomes about 0.00033 and decay 0.5
            // becomes about 0.042.
            ModEnv(d, attack: 0.004f, decay: 0.5f, sustain: 0.2f, release: 0.5f);
            Amp(d, attack: 0.02f, decay: 1.4f, sustain: 0.6f, release: 0.6f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.22f);
            Out(d, 0.568f);
        });
        Add(Strings, "Cellos", d =>
        {
            // semis -12 becomes (-12 + 24) / 48 = 0.25 on "Osc A Coarse"; 0 semitones would store
            // 0.5.
            Osc(d, "A", level: 0.85f, cents: 38f, bwScale: 1.7f, tilt: 0.4f,
                formant: 3f, formantWidth: 2f, semis: -12f);
            Filt(d, LowPass, 3200f, res: 0.7f, keyTrack: 0.35f);
            Amp(d, attack: 0.5f, decay: 3f, sustain: 0.9f, release: 1.4f);
            Tail(d, reverbSize: 0.75f, reverbMix: 0.3f);
            Out(d, 0.247f);
        });
        Add(Strings, "High Violins", d =>
        {
            // semis 12 stores 0.75 on Coarse. This preset uses a HighPass filter where most of the
            // folder uses LowPass.
            Osc(d, "A", level: 0.8f, cents: 30f, bwScale: 2.4f, tilt: 0.7f,
                semis: 12f);
            Filt(d, HighPass, 400f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 0.9f, decay: 4f, sustain: 0.9f, release: 1.8f);
            Tail(d, reverbSize: 0.9f, reverbMix: 0.42f);
            Out(d, 0.203f);
        });
        Add(Strings, "Octave Strings", d =>
        {
            // The two oscillators differ only by the "A" or "B" part of the component names, so
            // both must exist on the device or Set throws.
            Osc(d, "A", level: 0.75f, cents: 45f, bwScale: 1.8f, tilt: 0.4f,
                pan: 0.4f);
            // seed 3 becomes 3 / 15 = 0.2 on "Osc B Seed". Oscillator A keeps the default seed 0,
            // which stores 0.
            Osc(d, "B", level: 0.45f, cents: 14f, bwScale: 1.4f, tilt: 0.7f,
                seed: 3, semis: 12f, pan: 0.6f);
            Filt(d, LowPass, 7000f, res: 0.7f, keyTrack: 0.3f);
            Amp(d, attack: 0.6f, decay: 3f, sustain: 0.9f, release: 1.6f);
            Tail(d, reverbSize: 0.8f, reverbMix: 0.34f);
            Out(d, 0.14f);
        });
        Add(Strings, "Tremolo", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 60f, bwScale: 2.6f, tilt: 0.6f);
            // lfo 0.5 is clamped to 0..1 and stored as is on "Filter LFO".
            Filt(d, BandPass, 2000f, res: 2.2f, keyTrack: 0.3f, lfo: 0.5f);
            Amp(d, attack: 0.3f, decay: 3f, sustain: 0.9f, release: 1.2f);
            Tail(d, reverbSize: 0.8f, reverbMix: 0.34f);
            Out(d, 0.296f);
        });
        Add(Strings, "Sul Ponticello", d =>
        {
            Osc(d, "A", level: 0.8f, cents: 55f, bwScale: 2.8f, tilt: 0.85f,
                oddEven: 0.2f, formant: 14f, formantWidth: 6f);
            Filt(d, HighPass, 900f, res: 1.6f, keyTrack: 0.2f);
            Amp(d, attack: 0.25f, decay: 3f, sustain: 0.85f, release: 1f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.3f);
            Out(d, 0.31f);
        });

        // ---- Choirs.
        Add(Choirs, "Aah", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 42f, bwScale: 1.6f, tilt: 0.45f,
                formant: 6f, formantWidth: 4f);
            Filt(d, LowPass, 4500f, res: 0.7f, keyTrack: 0.25f);
            Amp(d, attack: 0.8f, decay: 4f, sustain: 0.92f, release: 1.8f);
            Tail(d, reverbSize: 0.85f, reverbMix: 0.4f);
            Out(d, 0.121f);
        });
        Add(Choirs, "Ooh", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 38f, bwScale: 1.5f, tilt: 0.25f,
                formant: 2f, formantWidth: 2f);
            Filt(d, LowPass, 2400f, res: 0.7f, keyTrack: 0.25f);
            Amp(d, attack: 1.2f, decay: 4f, sustain: 0.92f, release: 2f);
            Tail(d, reverbSize: 0.85f, reverbMix: 0.4f);
            Out(d, 0.108f);
        });
        Add(Choirs, "Mixed Voices", d =>
        {
            // Two voices in parallel, on either side.
            Osc(d, "A", level: 0.6f, cents: 40f, bwScale: 1.7f, tilt: 0.4f,
                formant: 5f, formantWidth: 3f, pan: 0.32f);
            // B is an octave up (Coarse 0.75) with formant 9, which stores 9 / 32 ≈ 0.281.
            Osc(d, "B", level: 0.55f, cents: 46f, bwScale: 1.9f, tilt: 0.5f,
                formant: 9f, formantWidth: 4f, seed: 5, semis: 12f, pan: 0.68f);
            Filt(d, LowPass, 5200f, res: 0.7f, keyTrack: 0.25f);
            Amp(d, attack: 1f, decay: 4f, sustain: 0.9f, release: 2f);
            Tail(d, reverbSize: 0.9f, reverbMix: 0.44f);
            Out(d, 0.113f);
        });
        Add(Choirs, "Boys Choir", d =>
        {
            Osc(d, "A", level: 0.8f, cents: 22f, bwScale: 1.4f, tilt: 0.35f,
                oddEven: 0.35f, formant: 3f, formantWidth: 2f, semis: 12f);
            Filt(d, LowPass, 5000f, res: 0.7f, keyTrack: 0.3f);
            Amp(d, attack: 0.7f, decay: 4f, sustain: 0.9f, release: 1.6f);
            Tail(d, reverbSize: 0.9f, reverbMix: 0.44f);
            Out(d, 0.057f);
        });
        Add(Choirs, "Whisper Choir", d =>
        {
            Osc(d, "A", level: 0.8f, cents: 180f, bwScale: 2.6f, tilt: 0.55f,
                formant: 8f, formantWidth: 6f);
            // BandPass writes 2 to "Filter Kind". 1600 Hz stores (1600 - 40) / 17960 ≈ 0.087.
            Filt(d, BandPass, 1600f, res: 1.4f, keyTrack: 0.2f);
            Amp(d, attack: 1.8f, decay: 5f, sustain: 0.85f, release: 2.6f);
            Tail(d, reverbSize: 0.95f, reverbMix: 0.5f);
            Out(d, 0.213f);
        });
        Add(Choirs, "Cathedral", d =>
        {
            Osc(d, "A", level: 0.8f, cents: 55f, bwScale: 1.8f, tilt: 0.35f,
                formant: 4f, formantWidth: 5f);
            Filt(d, LowPass, 3600f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 2.2f, decay: 6f, sustain: 0.92f, release: 4f);
            // delayTime is only clamped to 0..1, not normalized, so 0.42 is stored directly.
            // Passing a value above 1 would be cut to 1.
            Tail(d, delayTime: 0.42f, feedback: 0.4f, delayMix: 0.18f,
                reverbSize: 0.98f, reverbMix: 0.52f);
            Out(d, 0.093f);
        });

        // ---- Pads.
        Add(Pads, "Warm Bed", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 50f, bwScale: 1.6f, tilt: 0.3f);
            Filt(d, LowPass, 2800f, res: 0.7f, keyTrack: 0.25f);
            Amp(d, attack: 1.4f, decay: 4f, sustain: 0.9f, release: 2.4f);
            // Tail writes all six effect components on every call. Arguments left out still
            // overwrite the device values with Tail's defaults, for example delayMix 0.
            Tail(d, chorus: 0.25f,
                reverbSize: 0.8f, reverbMix: 0.36f);
            Out(d, 0.138f);
        });
        Add(Pads, "Glass Sheet", d =>
        {
            Osc(d, "A", level: 0.8f, cents: 18f, bwScale: 2.2f, tilt: 0.75f,
                oddEven: 0.7f, semis: 12f);
            Filt(d, HighPass, 500f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 2f, decay: 5f, sustain: 0.85f, release: 3.2f);
            Tail(d, reverbSize: 0.95f, reverbMix: 0.48f);
            Out(d, 0.227f);
        });
        Add(Pads, "Slow Bloom", d =>
        {
            // Brightness walking open is the whole gesture.
            Osc(d, "A", level: 0.8f, cents: 70f, bwScale: 2f, tilt: 0.5f);
            Filt(d, LowPass, 5000f, res: 1.2f, keyTrack: 0.2f, env: 0.5f);
            ModEnv(d, attack: 3f, decay: 6f, sustain: 0.5f, release: 3f);
            Amp(d, attack: 2.6f, decay: 6f, sustain: 0.9f, release: 3.4f);
            Tail(d, chorus: 0.3f,
                reverbSize: 0.9f, reverbMix: 0.44f);
            Out(d, 0.244f);
        });
        Add(Pads, "Two Halves", d =>
        {
            Osc(d, "A", level: 0.6f, cents: 90f, bwScale: 2.2f, tilt: 0.3f,
                pan: 0.25f);
            // semis 19 becomes (19 + 24) / 48 ≈ 0.896. seed 7 becomes 7 / 15 ≈ 0.467.
            Osc(d, "B", level: 0.5f, cents: 12f, bwScale: 1.2f, tilt: 0.8f,
                seed: 7, semis: 19f, pan: 0.75f);
            Filt(d, LowPass, 7000f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 1.6f, decay: 5f, sustain: 0.88f, release: 2.6f);
            Tail(d, reverbSize: 0.9f, reverbMix: 0.42f);
            Out(d, 0.131f);
        });
        Add(Pads, "Hollow", d =>
        {
            // oddEven 0 sits at the lower clamp bound and is stored as 0.
            Osc(d, "A", level: 0.85f, cents: 34f, bwScale: 1.6f, tilt: 0.5f,
                oddEven: 0f);
            Filt(d, LowPass, 4200f, res: 0.7f, keyTrack: 0.3f);
            Amp(d, attack: 1f, decay: 4f, sustain: 0.9f, release: 2f);
            Tail(d, chorus: 0.35f,
                reverbSize: 0.8f, reverbMix: 0.36f);
            Out(d, 0.161f);
        });
        Add(Pads, "Nasal", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 26f, bwScale: 1.5f, tilt: 0.6f,
                formant: 12f, formantWidth: 2f);
            Filt(d, BandPass, 1400f, res: 1.8f, keyTrack: 0.4f);
            Amp(d, attack: 0.8f, decay: 4f, sustain: 0.88f, release: 1.8f);
            Tail(d, reverbSize: 0.75f, reverbMix: 0.32f);
            Out(d, 0.356f);
        });
        Add(Pads, "Breathing", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 120f, bwScale: 2.4f, tilt: 0.45f);
            Filt(d, LowPass, 3600f, res: 1.4f, keyTrack: 0.2f, lfo: 0.6f);
            Amp(d, attack: 1.8f, decay: 5f, sustain: 0.9f, release: 2.8f);
            Tail(d, reverbSize: 0.9f, reverbMix: 0.42f);
            Out(d, 0.131f);
        });
        Add(Pads, "Deep Wash", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 260f, bwScale: 2.6f, tilt: 0.3f,
                semis: -12f);
            Filt(d, LowPass, 2000f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 2.4f, decay: 6f, sustain: 0.9f, release: 3.6f);
            Tail(d, reverbSize: 0.95f, reverbMix: 0.48f);
            Out(d, 0.154f);
        });

        // ---- Bells.
        Add(Bells, "Struck Glass", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 6f, bwScale: 1.5f, tilt: 0.8f,
                oddEven: 0.75f, formant: 11f, formantWidth: 3f);
            Filt(d, HighPass, 300f, res: 0.7f, keyTrack: 0.2f);
            // attack 0.001 becomes 0.001 / 12 ≈ 0.000083. With sustain 0, the level falls to zero
            // after the decay stage, as in the other bells here.
            Amp(d, attack: 0.001f, decay: 4f, sustain: 0f, release: 3f);
            Tail(d, reverbSize: 0.9f, reverbMix: 0.44f);
            Out(d, 0.189f);
        });
        Add(Bells, "Tubular", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 9f, bwScale: 1.2f, tilt: 0.7f,
                oddEven: 0.2f, formant: 7f, formantWidth: 2f);
            Filt(d, BandPass, 2400f, res: 1.6f, keyTrack: 0.2f);
            Amp(d, attack: 0.001f, decay: 5f, sustain: 0f, release: 4f);
            Tail(d, reverbSize: 0.92f, reverbMix: 0.46f);
            Out(d, 0.424f);
        });
        Add(Bells, "Soft Mallet", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 14f, bwScale: 1.5f, tilt: 0.45f,
                oddEven: 0.6f);
            Filt(d, LowPass, 4000f, res: 0.7f, keyTrack: 0.4f);
            Amp(d, attack: 0.004f, decay: 2.4f, sustain: 0f, release: 1.6f);
            Tail(d, reverbSize: 0.8f, reverbMix: 0.34f);
            Out(d, 0.2f);
        });
        Add(Bells, "Bowl", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 20f, bwScale: 1.1f, tilt: 0.55f,
                formant: 5f, formantWidth: 1.5f);
            Filt(d, BandPass, 1100f, res: 2.4f, keyTrack: 0.2f);
            // decay 8 stores 8 / 12 ≈ 0.667 and release 5 stores about 0.417.
            Amp(d, attack: 0.06f, decay: 8f, sustain: 0.15f, release: 5f);
            Tail(d, reverbSize: 0.95f, reverbMix: 0.5f);
            Out(d, 0.21f);
        });
        Add(Bells, "Bell Pad", d =>
        {
            Osc(d, "A", level: 0.6f, cents: 8f, bwScale: 1.5f, tilt: 0.7f,
                oddEven: 0.7f, pan: 0.35f);
            Osc(d, "B", level: 0.5f, cents: 75f, bwScale: 2f, tilt: 0.35f,
                seed: 4, semis: -12f, pan: 0.65f);
            Filt(d, LowPass, 7000f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 0.4f, decay: 5f, sustain: 0.7f, release: 3f);
            Tail(d, reverbSize: 0.92f, reverbMix: 0.46f);
            Out(d, 0.131f);
        });
        Add(Bells, "Gamelan", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 11f, bwScale: 2.6f, tilt: 0.8f,
                oddEven: 0.15f, formant: 17f, formantWidth: 4f);
            Filt(d, HighPass, 600f, res: 1.4f, keyTrack: 0.2f);
            Amp(d, attack: 0.001f, decay: 3f, sustain: 0f, release: 2f);
            Tail(d, delayTime: 0.17f, delayMix: 0.2f,
                reverbSize: 0.85f, reverbMix: 0.38f);
            Out(d, 0.278f);
        });

        // ---- Drones.
        Add(Drones, "Low Drone", d =>
        {
            // semis -24 is the bottom of the Coarse range and stores 0. Anything lower would also
            // clamp to 0.
            Osc(d, "A", level: 0.85f, cents: 200f, bwScale: 2.4f, tilt: 0.3f,
                semis: -24f);
            Filt(d, LowPass, 1200f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 3f, decay: 8f, sustain: 0.95f, release: 5f);
            Tail(d, reverbSize: 0.95f, reverbMix: 0.45f);
            Out(d, 0.196f);
        });
        Add(Drones, "Grinding", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 340f, bwScale: 2.8f, tilt: 0.6f,
                oddEven: 0.15f, semis: -12f);
            // res 2.6 stores (2.6 - 0.5) / 7.5 = 0.28.
            Filt(d, BandPass, 700f, res: 2.6f, keyTrack: 0.2f, lfo: 0.4f);
            Amp(d, attack: 2f, decay: 8f, sustain: 0.95f, release: 4f);
            Tail(d, reverbSize: 0.9f, reverbMix: 0.4f);
            Out(d, 0.242f);
        });
        Add(Drones, "Air Column", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 500f, bwScale: 2.2f, tilt: 0.5f);
            Filt(d, BandPass, 2600f, res: 1.8f, keyTrack: 0.2f);
            Amp(d, attack: 3.4f, decay: 8f, sustain: 0.95f, release: 5f);
            Tail(d, reverbSize: 0.98f, reverbMix: 0.52f);
            Out(d, 0.38f);
        });
        Add(Drones, "Two Fifths", d =>
        {
            // Fundamentals a fifth apart, widely spread.
            Osc(d, "A", level: 0.6f, cents: 220f, bwScale: 2.2f, tilt: 0.35f,
                pan: 0.2f);
            // semis 7 stores 31 / 48 ≈ 0.646 and seed 9 stores 0.6.
            Osc(d, "B", level: 0.55f, cents: 240f, bwScale: 2.4f, tilt: 0.4f,
                seed: 9, semis: 7f, pan: 0.8f);
            Filt(d, LowPass, 2600f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 3f, decay: 8f, sustain: 0.95f, release: 5f);
            Tail(d, reverbSize: 0.95f, reverbMix: 0.48f);
            Out(d, 0.205f);
        });
        Add(Drones, "Halo", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 150f, bwScale: 2.8f, tilt: 0.8f,
                semis: 12f);
            Filt(d, HighPass, 1600f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 4f, decay: 8f, sustain: 0.9f, release: 5f);
            Tail(d, delayTime: 0.36f, feedback: 0.5f, delayMix: 0.24f,
                reverbSize: 0.98f, reverbMix: 0.54f);
            Out(d, 0.528f);
        });
        Add(Drones, "Machine Room", d =>
        {
            // cents 600 and bwScale 3 are both at the top of their ranges, so Bandwidth and BW
            // Scale each store 1.
            Osc(d, "A", level: 0.85f, cents: 600f, bwScale: 3f, tilt: 0.25f,
                semis: -24f);
            Filt(d, LowPass, 900f, res: 1.6f, keyTrack: 0.2f, lfo: 0.3f);
            Amp(d, attack: 2f, decay: 8f, sustain: 0.95f, release: 4f);
            Tail(d, reverbSize: 0.85f, reverbMix: 0.34f);
            Out(d, 0.273f);
        });

        // ---- Keys.
        Add(Keys, "Glass Keys", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 10f, bwScale: 1.5f, tilt: 0.65f,
                oddEven: 0.65f);
            // keyTrack is clamped to 0..1 and stored as 0.5.
            Filt(d, LowPass, 7000f, res: 0.7f, keyTrack: 0.5f);
            Amp(d, attack: 0.004f, decay: 2.2f, sustain: 0.25f, release: 0.8f);
            Tail(d, chorus: 0.3f, reverbSize: 0.7f, reverbMix: 0.2f);
            Out(d, 0.635f);
        });
        Add(Keys, "Wide Rhodes", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 24f, bwScale: 1.4f, tilt: 0.4f,
                formant: 4f, formantWidth: 2f);
            Filt(d, LowPass, 5000f, res: 0.7f, keyTrack: 0.5f);
            Amp(d, attack: 0.004f, decay: 2.6f, sustain: 0.3f, release: 0.7f);
            Tail(d, chorus: 0.4f, reverbSize: 0.7f, reverbMix: 0.22f);
            Out(d, 0.484f);
        });
        Add(Keys, "Toy Organ", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 16f, bwScale: 1.5f, tilt: 0.7f,
                oddEven: 0.1f);
            Filt(d, LowPass, 6000f, res: 0.7f, keyTrack: 0.4f);
            Amp(d, attack: 0.02f, decay: 1f, sustain: 0.9f, release: 0.2f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.18f);
            Out(d, 0.399f);
        });
        Add(Keys, "Harmonium", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 30f, bwScale: 1.3f, tilt: 0.6f,
                oddEven: 0.3f, formant: 8f, formantWidth: 3f);
            Filt(d, LowPass, 4200f, res: 0.7f, keyTrack: 0.35f);
            Amp(d, attack: 0.12f, decay: 2f, sustain: 0.92f, release: 0.4f);
            Tail(d, chorus: 0.2f, reverbSize: 0.7f, reverbMix: 0.24f);
            Out(d, 0.319f);
        });
        Add(Keys, "Struck Air", d =>
        {
            Osc(d, "A", level: 0.55f, cents: 7f, bwScale: 1.5f, tilt: 0.75f,
                oddEven: 0.7f, pan: 0.4f);
            Osc(d, "B", level: 0.4f, cents: 160f, bwScale: 2.4f, tilt: 0.4f,
                seed: 11, pan: 0.6f);
            Filt(d, LowPass, 8000f, res: 0.7f, keyTrack: 0.4f);
            Amp(d, attack: 0.006f, decay: 3f, sustain: 0.35f, release: 1.4f);
            Tail(d, reverbSize: 0.85f, reverbMix: 0.34f);
            Out(d, 0.327f);
        });
        Add(Keys, "Celeste", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 5f, bwScale: 1.5f, tilt: 0.85f,
                oddEven: 0.8f, semis: 12f);
            Filt(d, HighPass, 700f, res: 0.7f, keyTrack: 0.2f);
            // sustain 0 with decay 1.8 (stored 0.15) and release 1.2 (stored 0.1).
            Amp(d, attack: 0.001f, decay: 1.8f, sustain: 0f, release: 1.2f);
            Tail(d, reverbSize: 0.85f, reverbMix: 0.38f);
            Out(d, 0.429f);
        });

        // ---- Brass and reeds.
        Add(Brass, "Soft Horns", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 25f, bwScale: 1.5f, tilt: 0.6f,
                formant: 6f, formantWidth: 3f);
            // A nonzero env goes with an explicit ModEnv call in the presets that use it.
            Filt(d, LowPass, 4000f, res: 0.7f, keyTrack: 0.35f, env: 0.35f);
            ModEnv(d, attack: 0.4f, decay: 1.5f, sustain: 0.6f, release: 0.8f);
            Amp(d, attack: 0.3f, decay: 2.4f, sustain: 0.88f, release: 0.7f);
            Tail(d, reverbSize: 0.75f, reverbMix: 0.3f);
            Out(d, 0.183f);
        });
        Add(Brass, "Reed Organ", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 20f, bwScale: 1.3f, tilt: 0.7f,
                oddEven: 0.15f, formant: 10f, formantWidth: 3f);
            Filt(d, BandPass, 1800f, res: 1.6f, keyTrack: 0.4f);
            Amp(d, attack: 0.15f, decay: 2f, sustain: 0.9f, release: 0.35f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.24f);
            Out(d, 0.464f);
        });
        Add(Brass, "Ensemble Brass", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 32f, bwScale: 1.9f, tilt: 0.75f,
                formant: 8f, formantWidth: 4f);
            Filt(d, LowPass, 5500f, res: 0.7f, keyTrack: 0.3f, env: 0.5f);
            ModEnv(d, attack: 0.25f, decay: 1.2f, sustain: 0.55f, release: 0.6f);
            Amp(d, attack: 0.2f, decay: 2f, sustain: 0.9f, release: 0.5f);
            Tail(d, reverbSize: 0.8f, reverbMix: 0.32f);
            Out(d, 0.382f);
        });
        Add(Brass, "Bassoon Section", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 28f, bwScale: 1.5f, tilt: 0.45f,
                oddEven: 0.25f, formant: 4f, formantWidth: 2f,
                semis: -12f);
            Filt(d, LowPass, 2600f, res: 0.7f, keyTrack: 0.35f);
            Amp(d, attack: 0.25f, decay: 2.4f, sustain: 0.9f, release: 0.6f);
            Tail(d, reverbSize: 0.75f, reverbMix: 0.3f);
            Out(d, 0.182f);
        });
        Add(Brass, "Shawm", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 18f, bwScale: 2.2f, tilt: 0.9f,
                oddEven: 0.1f, formant: 15f, formantWidth: 5f);
            Filt(d, BandPass, 2600f, res: 2.4f, keyTrack: 0.4f);
            Amp(d, attack: 0.08f, decay: 2f, sustain: 0.88f, release: 0.4f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.28f);
            Out(d, 0.279f);
        });

        // ---- Basses.
        Add(Basses, "Wide Sub", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 12f, bwScale: 1.2f, tilt: 0.2f,
                semis: -24f);
            Filt(d, LowPass, 1400f, res: 0.7f, keyTrack: 0.3f);
            Amp(d, attack: 0.02f, decay: 2f, sustain: 0.9f, release: 0.3f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.06f);
            Out(d, 0.431f);
        });
        Add(Basses, "Section Bass", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 40f, bwScale: 1.6f, tilt: 0.35f,
                semis: -12f);
            Filt(d, LowPass, 2200f, res: 0.7f, keyTrack: 0.35f);
            Amp(d, attack: 0.15f, decay: 2.4f, sustain: 0.9f, release: 0.6f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.14f);
            Out(d, 0.388f);
        });
        Add(Basses, "Growl Bass", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 260f, bwScale: 2.6f, tilt: 0.55f,
                oddEven: 0.2f, semis: -12f);
            Filt(d, LowPass, 1100f, res: 2.6f, keyTrack: 0.3f, env: 0.5f);
            // Short mod stages: attack 0.01 stores about 0.00083 and decay 0.6 stores 0.05.
            ModEnv(d, attack: 0.01f, decay: 0.6f, sustain: 0.2f, release: 0.4f);
            Amp(d, attack: 0.01f, decay: 1.6f, sustain: 0.85f, release: 0.25f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.08f);
            Out(d, 0.472f);
        });
        Add(Basses, "Bowed Bass", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 34f, bwScale: 1.8f, tilt: 0.4f,
                formant: 3f, formantWidth: 2f, semis: -12f);
            Filt(d, LowPass, 1800f, res: 0.7f, keyTrack: 0.3f);
            Amp(d, attack: 0.5f, decay: 3f, sustain: 0.92f, release: 1.2f);
            Tail(d, reverbSize: 0.7f, reverbMix: 0.2f);
            Out(d, 0.341f);
        });
        Add(Basses, "Bass And Air", d =>
        {
            // width 0 is stored as 0 on "Osc A Width"; oscillator B keeps the default width 1.
            Osc(d, "A", level: 0.7f, cents: 10f, bwScale: 1.5f, tilt: 0.22f,
                semis: -24f, width: 0f);
            Osc(d, "B", level: 0.35f, cents: 220f, bwScale: 2.4f, tilt: 0.6f,
                seed: 13);
            Filt(d, LowPass, 3000f, res: 0.7f, keyTrack: 0.3f);
            Amp(d, attack: 0.03f, decay: 2.4f, sustain: 0.88f, release: 0.5f);
            Tail(d, reverbSize: 0.6f, reverbMix: 0.16f);
            Out(d, 0.26f);
        });

        // ---- Textures.
        Add(Textures, "Formant Field", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 300f, bwScale: 2.6f, tilt: 0.5f,
                formant: 20f, formantWidth: 3f);
            Filt(d, BandPass, 3200f, res: 2.2f, keyTrack: 0.2f, lfo: 0.5f);
            Amp(d, attack: 3f, decay: 8f, sustain: 0.9f, release: 4f);
            Tail(d, delayTime: 0.44f, feedback: 0.52f, delayMix: 0.26f,
                reverbSize: 0.98f, reverbMix: 0.54f);
            Out(d, 0.312f);
        });
        Add(Textures, "Notch Field", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 240f, bwScale: 2.4f, tilt: 0.65f);
            // Notch writes 3 to "Filter Kind". res 4 stores (4 - 0.5) / 7.5 ≈ 0.467.
            Filt(d, Notch, 1400f, res: 4f, keyTrack: 0.2f, lfo: 0.7f);
            Amp(d, attack: 2.4f, decay: 6f, sustain: 0.9f, release: 3.4f);
            Tail(d, chorus: 0.4f,
                reverbSize: 0.92f, reverbMix: 0.46f);
            Out(d, 0.276f);
        });
        Add(Textures, "Two Seeds", d =>
        {
            Osc(d, "A", level: 0.6f, cents: 90f, bwScale: 2f, tilt: 0.5f,
                pan: 0.15f);
            // The same settings as A except seed 8 (stored ≈ 0.533) and the opposite pan.
            Osc(d, "B", level: 0.6f, cents: 90f, bwScale: 2f, tilt: 0.5f,
                seed: 8, pan: 0.85f);
            Filt(d, LowPass, 5000f, res: 0.7f, keyTrack: 0.2f);
            Amp(d, attack: 2f, decay: 6f, sustain: 0.9f, release: 3f);
            Tail(d, reverbSize: 0.92f, reverbMix: 0.46f);
            Out(d, 0.154f);
        });
        Add(Textures, "Metallic Cloud", d =>
        {
            // formant 24 stores 0.75 and formantWidth 8 stores 7.5 / 15.5 ≈ 0.484.
            Osc(d, "A", level: 0.85f, cents: 130f, bwScale: 3f, tilt: 0.85f,
                oddEven: 0.1f, formant: 24f, formantWidth: 8f);
            Filt(d, HighPass, 1200f, res: 1.6f, keyTrack: 0.2f);
            Amp(d, attack: 1.6f, decay: 6f, sustain: 0.85f, release: 3.4f);
            Tail(d, delayTime: 0.29f, feedback: 0.55f, delayMix: 0.3f,
                reverbSize: 0.95f, reverbMix: 0.5f);
            Out(d, 0.246f);
        });
        Add(Textures, "Underwater", d =>
        {
            // semis 0 and detune 0 equal the defaults, so Coarse and Fine each store 0.5.
            Osc(d, "A", level: 0.85f, cents: 420f, bwScale: 2.8f, tilt: 0.35f,
                semis: 0f, detune: 0f);
            Filt(d, LowPass, 1400f, res: 2.8f, keyTrack: 0.2f, lfo: 0.8f);
            Amp(d, attack: 2.6f, decay: 7f, sustain: 0.9f, release: 4f);
            Tail(d, chorus: 0.5f,
                reverbSize: 0.95f, reverbMix: 0.5f);
            Out(d, 0.248f);
        });
        Add(Textures, "Distant Choir", d =>
        {
            Osc(d, "A", level: 0.85f, cents: 95f, bwScale: 2.2f, tilt: 0.4f,
                formant: 7f, formantWidth: 6f);
            Filt(d, LowPass, 2600f, res: 1.2f, keyTrack: 0.2f);
            Amp(d, attack: 3.4f, decay: 8f, sustain: 0.88f, release: 4.4f);
            Tail(d, delayTime: 0.5f, feedback: 0.45f, delayMix: 0.2f,
                reverbSize: 0.98f, reverbMix: 0.56f);
            Out(d, 0.143f);
        });

        // The list holds the presets in the order Add was called, grouped by folder as written.
        return bank;
    }

    /// <summary>
    /// Writes twelve "Osc {which} ..." components. Pitch, bandwidth, formant and seed are rescaled
    /// from their own ranges with Norm; level, pan, tilt, odd/even and width are only clamped. Each
    /// parameter is written whether or not the caller passed it, so defaults overwrite the device's
    /// values. A which that names no oscillator on the device makes Set throw on the first write.
    /// </summary>
    internal static void Osc(ChainDevice d, string which, float level, float cents,
        float bwScale = 1.5f, float tilt = 0.5f, float oddEven = 0.5f,
        float formant = 0f, float formantWidth = 4f, int seed = 0,
        float semis = 0f, float detune = 0f, float pan = 0.5f, float width = 1f)
    {
        // The trailing space matters: the names become "Osc A Level", "Osc A BW Scale" and so on,
        // and Set matches them exactly.
        string p = $"Osc {which} ";
        Set(d, p + "Level", Math.Clamp(level, 0f, 1f));
        Set(d, p + "Pan", Math.Clamp(pan, 0f, 1f));
        // Coarse covers ±24 semitones: -24 → 0, 0 → 0.5, +24 → 1.
        Set(d, p + "Coarse", Norm(semis, -24f, 24f));
        // Fine covers ±50: detune 25 would store 0.75.
        Set(d, p + "Fine", Norm(detune, -50f, 50f));
        // Bandwidth is mapped linearly from 1..600, so 40 becomes 39 / 599 ≈ 0.065.
        Set(d, p + "Bandwidth", Norm(cents, 1f, 600f));
        Set(d, p + "BW Scale", Norm(bwScale, 0.5f, 3f));
        Set(d, p + "Tilt", Math.Clamp(tilt, 0f, 1f));
        Set(d, p + "Odd Even", Math.Clamp(oddEven, 0f, 1f));
        Set(d, p + "Formant", Norm(formant, 0f, 32f));
        Set(d, p + "Formant Width", Norm(formantWidth, 0.5f, 16f));
        // The int seed is widened to float. Seeds 0..15 map to steps of 1/15, and seeds above 15
        // clamp to 1.
        Set(d, p + "Seed", Norm(seed, 0f, 15f));
        Set(d, p + "Width", Math.Clamp(width, 0f, 1f));
    }

    /// <summary>
    /// Writes the six filter components. Only Cutoff and Resonance are rescaled; kind is stored
    /// raw, and the three modulation amounts are clamped.
    /// </summary>
    internal static void Filt(ChainDevice d, float kind, float hz,
        float res = 0.7f, float keyTrack = 0.2f, float env = 0f, float lfo = 0f)
    {
        // No clamp here, so any float passed as kind is stored unchanged.
        Set(d, "Filter Kind", kind);
        // Linear, not logarithmic: 40 Hz → 0, 18000 Hz → 1, 1400 Hz → 1360 / 17960 ≈ 0.076.
        Set(d, "Cutoff", Norm(hz, 40f, 18000f));
        // Resonance covers 0.5..8, so the common 0.7 stores about 0.027 and values below 0.5 store
        // 0.
        Set(d, "Resonance", Norm(res, 0.5f, 8f));
        Set(d, "Key Track", Math.Clamp(keyTrack, 0f, 1f));
        Set(d, "Filter Env", Math.Clamp(env, 0f, 1f));
        Set(d, "Filter LFO", Math.Clamp(lfo, 0f, 1f));
    }

    /// <summary>
    /// The amplitude envelope's attack, decay and release share a 0..12 range, so decay 2 stores 2
    /// / 12 ≈ 0.167. Sustain is a plain 0..1 level.
    /// </summary>
    internal static void Amp(ChainDevice d, float attack, float decay, float sustain, float release)
    {
        Set(d, "Amp Attack", Norm(attack, 0f, 12f));
        Set(d, "Amp Decay", Norm(decay, 0f, 12f));
        Set(d, "Amp Sustain", Math.Clamp(sustain, 0f, 1f));
        Set(d, "Amp Release", Norm(release, 0f, 12f));
    }

    /// <summary>
    /// The same mapping as Amp but for the "Mod ..." components. Presets that never call it leave
    /// those components at the device's values.
    /// </summary>
    internal static void ModEnv(ChainDevice d, float attack, float decay, float sustain, float release)
    {
        Set(d, "Mod Attack", Norm(attack, 0f, 12f));
        Set(d, "Mod Decay", Norm(decay, 0f, 12f));
        Set(d, "Mod Sustain", Math.Clamp(sustain, 0f, 1f));
        Set(d, "Mod Release", Norm(release, 0f, 12f));
    }

    /// <summary>
    /// Every argument is only clamped to 0..1. Defaults apply whenever a caller leaves an argument
    /// out, and each call writes all six components.
    /// </summary>
    internal static void Tail(ChainDevice d, float chorus = 0f,
        float delayTime = 0.24f, float feedback = 0.35f, float delayMix = 0f,
        float reverbSize = 0.7f, float reverbMix = 0.25f)
    {
        Set(d, "Chorus Mix", Math.Clamp(chorus, 0f, 1f));
        Set(d, "Delay Time", Math.Clamp(delayTime, 0f, 1f));
        Set(d, "Delay Feedback", Math.Clamp(feedback, 0f, 1f));
        Set(d, "Delay Mix", Math.Clamp(delayMix, 0f, 1f));
        Set(d, "Reverb Size", Math.Clamp(reverbSize, 0f, 1f));
        Set(d, "Reverb Mix", Math.Clamp(reverbMix, 0f, 1f));
    }

    /// <summary>
    /// The level is clamped to 0..1 and written once to "Output Level".
    /// </summary>
    internal static void Out(ChainDevice d, float level)
    {
        Set(d, "Output Level", Math.Clamp(level, 0f, 1f));
    }

    /// <summary>
    /// Looks up the first component whose Name equals component using case-sensitive string
    /// equality. First throws InvalidOperationException if no component matches, so a misspelled
    /// name fails during BuildAll. If two components share a name, only the first one is written.
    /// </summary>
    private static void Set(ChainDevice device, string component, float value)
    {
        var c = device.Components.First(m => m.Name == component);
        // The value always goes under the "value" key of the component's Params.
        c.Params["value"] = value;
    }

    /// <summary>
    /// A linear map of [min, max] onto [0, 1], clamped at both ends. For example, Norm(30, 1, 600)
    /// = 29 / 599 ≈ 0.048. Every caller here passes bounds with max greater than min, so the
    /// division is never by zero.
    /// </summary>
    private static float Norm(float value, float min, float max) =>
        Math.Clamp((value - min) / (max - min), 0f, 1f);

    /// <summary>
    /// Formats index as twelve lowercase hex digits after a fixed prefix, so index 10 gives
    /// "...-00000000000a". The same position in BuildAll always gives the same Guid.
    /// </summary>
    private static Guid NextId(int index) =>
        Guid.Parse($"4b120000-3000-4000-8000-{index:x12}");

    /// <summary>
    /// Order matters: the device is tuned before PresetMath reads it, so TargetTypeId and Values
    /// reflect the preset's settings rather than the device's starting values.
    /// </summary>
    private static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune)
    {
        // A new device for each preset, so one preset's tune lambda cannot affect another preset.
        var device = CloudformModule.BuildDevice();
        tune(device);
        return new Preset
        {
            Id = id,
            Name = name,
            Category = folder,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device)
        };
    }
}
