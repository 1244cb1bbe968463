/*
 * Builds the Bueller String Machine's factory preset bank in code. BuildAll registers each preset
 * through a local Add helper, which numbers it, and Build then creates a fresh device from
 * BuellerModule, runs the preset's tuning lambda on it, and captures the resulting control values
 * into a Preset. The tuning lambdas call small helpers such as Registers, Strings, Contour and
 * Ensemble, which turn readable units like hertz, seconds or cents into control values and pass
 * them to Set. Set writes the "value" parameter of the component found by name. Each helper writes
 * every control it covers, using defaults for omitted arguments, so within one preset the last
 * call touching a control wins.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Factory <see cref="Preset"/>s for the Bueller String Machine.
///
/// Each preset is built as a throwaway <see cref="ChainDevice"/> around a
/// reference <see cref="BuellerModule"/>, tuned with the module's actual
/// controls, then captured with <see cref="PresetMath.CaptureValues"/> so it
/// loads and interpolates through the same code path as a user preset.
/// </summary>
public static class BuellerPresets
{
    /// <summary>
    /// Folder names become each preset's Category. Presets enter the bank in the order their Add
    /// calls run, so folders appear in the order BuildAll first uses them.
    /// </summary>
    private const string Basics       = "Basics";
    private const string StringsFolder = "Strings";
    private const string BassFolder   = "Bass";
    private const string Brass        = "Brass";
    private const string Pad          = "Pad";
    private const string Organ        = "Organ & Keys";
    private const string Cinematic    = "Cinematic";
    private const string Motion       = "Sweeps & FX";

    // Register warp mode values.
    private const float WarpOff  = 0f;
    /// <summary>
    /// Warp writes these into the "Warp Mode" control unchanged, as raw mode values that never go
    /// through Norm.
    /// </summary>
    private const float WarpBend = 1f;
    private const float WarpSync = 2f;
    private const float WarpFold = 3f;

    // Vibrato LFO wave values.
    private const float LfoSine     = 0f;
    /// <summary>
    /// Vibrato writes these into "LFO Wave" unchanged. Its wave parameter defaults to 0f, the same
    /// value as LfoSine.
    /// </summary>
    private const float LfoTriangle = 1f;
    private const float LfoSquare   = 3f;
    private const float LfoSampleHold = 4f;

    /// <summary>Every factory preset, in folder order.</summary>
    public static List<Preset> BuildAll()
    {
        // Collects presets in call order. Each BuildAll call returns a new list and rebuilds every
        // device from scratch.
        var bank = new List<Preset>();

        // The Add closure shares this counter and pre-increments it, so ids run 1, 2, 3 by
        // position. NextId writes the index as 12 lowercase hex digits in the final Guid group:
        // index 1 gives ...000000000001 and index 26 gives ...00000000001a. Inserting or
        // reordering an Add call therefore changes the Id of every preset after it.
        int id = 0;

        // Captures bank and id and builds the preset at once. A tuning lambda that throws, for
        // example because Set was given a misspelled control name, aborts the whole BuildAll.
        void Add(string folder, string name, Action<ChainDevice> tune) =>
            bank.Add(Build(NextId(++id), folder, name, tune));

        // Basics
        Add(Basics, "Init", _ => { });
        // Registers sets every register it is not given to 0, so this preset sounds only the viola
        // and violin registers.
        Add(Basics, "Dry Dividers", d =>
        {
            Registers(d, viola: 0.8f, violin: 0.6f);
            // With mix 0, Ensemble still writes rate, depth and width from its defaults of 0.6 Hz,
            // 0.7 and 0.8.
            Ensemble(d, mix: 0f);
        });
        Add(Basics, "Solina", d =>
        {
            Registers(d, viola: 0.85f, violin: 0.7f);
            Strings(d, bodyHz: 300f, toneHz: 6000f);
            Contour(d, crescendo: 0.4f, sustain: 0.8f);
            Ensemble(d, mix: 1f, depth: 0.75f, width: 0.85f);
        });
        Add(Basics, "Full Tabs", d =>
        {
            // All six register levels are set here, and each is clamped to 0..1 before it is
            // written.
            Registers(d, contrabass: 0.7f, cello: 0.6f, viola: 0.7f, violin: 0.6f,
                      horn: 0.5f, trumpet: 0.4f);
            Contour(d, crescendo: 0.25f, sustain: 0.6f);
            BrassEnv(d, attack: 0.05f, decay: 0.6f, sustain: 0.7f, release: 0.5f);
            Out(d, 0.1f);
        });

        // Strings
        Add(StringsFolder, "Violins", d =>
        {
            Registers(d, viola: 0.2f, violin: 0.9f);
            Strings(d, bodyHz: 500f, toneHz: 8000f);
            Contour(d, crescendo: 0.5f, sustain: 0.9f);
            Ensemble(d, mix: 1f, hz: 0.7f, width: 0.9f);
            Out(d, 0.132f);
        });
        Add(StringsFolder, "Violas", d =>
        {
            Registers(d, viola: 0.95f);
            Strings(d, bodyHz: 220f, toneHz: 4200f);
            Contour(d, crescendo: 0.6f, sustain: 1f);
            Ensemble(d, mix: 1f, hz: 0.55f, depth: 0.8f);
        });
        Add(StringsFolder, "Cellos", d =>
        {
            Registers(d, cello: 0.9f, viola: 0.35f);
            // Bass tone is normalized over 150..4000 Hz, and 1600 Hz lies inside that range.
            Bass(d, toneHz: 1600f);
            Strings(d, bodyHz: 200f, toneHz: 3000f);
            Contour(d, crescendo: 0.7f, sustain: 1.2f);
            Ensemble(d, mix: 1f, hz: 0.5f, depth: 0.8f, width: 0.7f);
        });
        Add(StringsFolder, "Full Section", d =>
        {
            // The arguments are named, so listing registers out of parameter order still assigns
            // each level to the right control.
            Registers(d, violin: 0.7f, viola: 0.8f, cello: 0.7f, contrabass: 0.5f);
            Bass(d, toneHz: 1200f);
            Strings(d, bodyHz: 280f, toneHz: 6500f);
            Contour(d, crescendo: 0.8f, sustain: 1.4f);
            Ensemble(d, mix: 1f, depth: 0.85f, width: 0.9f);
            Out(d, 0.11f);
        });
        Add(StringsFolder, "Chamber", d =>
        {
            Registers(d, viola: 0.7f, violin: 0.5f);
            Strings(d, bodyHz: 350f, toneHz: 5000f);
            Contour(d, crescendo: 0.15f, sustain: 0.4f);
            Ensemble(d, mix: 0.7f, hz: 0.8f, depth: 0.45f, width: 0.35f);
            Out(d, 0.18f);
        });
        Add(StringsFolder, "Tremolo Strings", d =>
        {
            Registers(d, viola: 0.8f, violin: 0.6f);
            Strings(d, bodyHz: 300f, toneHz: 5500f);
            Contour(d, crescendo: 0.05f, sustain: 0.3f);
            // LfoTriangle writes the value 1 straight into LFO Wave.
            Vibrato(d, hz: 7.5f, depth: 0.55f, wave: LfoTriangle);
            Ensemble(d, mix: 0.9f, hz: 0.6f, depth: 0.6f, width: 0.7f);
        });
        Add(StringsFolder, "Bowed Air", d =>
        {
            Registers(d, viola: 0.4f, violin: 0.6f);
            Strings(d, bodyHz: 700f, toneHz: 9000f);
            Contour(d, crescendo: 1.2f, sustain: 1.5f);
            // pink: true writes 1 to Noise Type; leaving it out would write 0.
            Noise(d, level: 0.35f, pink: true);
            Ensemble(d, mix: 1f, hz: 0.5f, depth: 0.7f, width: 0.95f);
            Out(d, 0.19f);
        });
        Add(StringsFolder, "Marcato", d =>
        {
            Registers(d, cello: 0.4f, viola: 0.9f, violin: 0.8f);
            Strings(d, bodyHz: 250f, toneHz: 7000f);
            Contour(d, crescendo: 0.01f, sustain: 0.25f);
            // Click tone is normalized over 200..6000 Hz, while the level is only clamped.
            Click(d, level: 0.25f, toneHz: 1200f);
            Ensemble(d, mix: 0.85f, hz: 0.7f, depth: 0.6f, width: 0.6f);
            Out(d, 0.1f);
        });
        Add(StringsFolder, "Detuned Section", d =>
        {
            Registers(d, violin: 0.8f, viola: 0.8f);
            Strings(d, bodyHz: 300f, toneHz: 6000f);
            Contour(d, crescendo: 0.5f, sustain: 1f);
            // Detune divides by 100, so 14 cents becomes 0.14 before Norm, inside the -0.25..0.25
            // range.
            Detune(d, cents: 14);
            Ensemble(d, mix: 1f, hz: 0.45f, depth: 0.9f, width: 0.9f);
        });
        Add(StringsFolder, "Baroque", d =>
        {
            Registers(d, viola: 0.3f, violin: 0.9f);
            Strings(d, bodyHz: 900f, toneHz: 11000f);
            Contour(d, crescendo: 0.08f, sustain: 0.35f);
            // Writes mode value 2. The clamp leaves amount 0.3 unchanged because it is already
            // inside 0..1.
            Warp(d, mode: WarpSync, amount: 0.3f);
            Ensemble(d, mix: 0.8f, hz: 0.9f, depth: 0.5f, width: 0.6f);
            Out(d, 0.17f);
        });

        // Bass
        Add(BassFolder, "Contrabass", d =>
        {
            Registers(d, contrabass: 1f, cello: 0.3f);
            Bass(d, toneHz: 600f);
            Contour(d, crescendo: 0.2f, sustain: 0.5f);
            Ensemble(d, mix: 0.6f, hz: 0.5f, depth: 0.5f, width: 0.5f);
            Out(d, 0.2f);
        });
        Add(BassFolder, "Bass Pedal", d =>
        {
            Registers(d, contrabass: 1f);
            Bass(d, toneHz: 350f);
            Contour(d, crescendo: 0.01f, sustain: 0.15f);
            Ensemble(d, mix: 0f);
            Out(d, 0.2f);
        });
        Add(BassFolder, "Cello Bass", d =>
        {
            Registers(d, contrabass: 0.4f, cello: 1f);
            Bass(d, toneHz: 2200f);
            Contour(d, crescendo: 0.1f, sustain: 0.4f);
            Ensemble(d, mix: 0.8f, hz: 0.6f, depth: 0.6f, width: 0.6f);
            Out(d, 0.18f);
        });
        Add(BassFolder, "Fuzz Bass", d =>
        {
            Registers(d, contrabass: 0.9f, cello: 0.6f);
            Bass(d, toneHz: 1200f);
            Warp(d, mode: WarpFold, amount: 0.55f);
            Contour(d, crescendo: 0.01f, sustain: 0.2f);
            Ensemble(d, mix: 0.3f, hz: 0.6f, depth: 0.4f, width: 0.3f);
            Out(d, 0.14f);
        });
        Add(BassFolder, "Glide Bass", d =>
        {
            Registers(d, contrabass: 0.8f, cello: 0.8f);
            Bass(d, toneHz: 900f);
            Contour(d, crescendo: 0.02f, sustain: 0.3f);
            // 0.18 s is normalized over the 0..2 s glide range.
            Glide(d, seconds: 0.18f);
            // No wave is given, so LFO Wave is written as 0, the LfoSine value.
            Vibrato(d, hz: 5f, depth: 0.2f);
            Ensemble(d, mix: 0.5f, hz: 0.7f, depth: 0.5f, width: 0.4f);
            Out(d, 0.2f);
        });

        // Brass
        Add(Brass, "Horns", d =>
        {
            Registers(d, horn: 0.9f);
            // Resonance 2.5 is normalized over 0.5..8, while envAmount is only clamped to 0..1.
            BrassTone(d, toneHz: 1200f, resonance: 2.5f, envAmount: 0.45f);
            BrassEnv(d, attack: 0.06f, decay: 0.5f, sustain: 0.6f, release: 0.35f);
            Ensemble(d, mix: 0.9f, hz: 0.6f, depth: 0.6f, width: 0.7f);
        });
        Add(Brass, "Trumpets", d =>
        {
            Registers(d, horn: 0.3f, trumpet: 0.9f);
            BrassTone(d, toneHz: 2400f, resonance: 3f, envAmount: 0.55f);
            BrassEnv(d, attack: 0.03f, decay: 0.35f, sustain: 0.5f, release: 0.25f);
            Ensemble(d, mix: 0.8f, hz: 0.7f, depth: 0.5f, width: 0.6f);
            Out(d, 0.132f);
        });
        Add(Brass, "Brass Stab", d =>
        {
            Registers(d, horn: 0.9f, trumpet: 0.8f);
            BrassTone(d, toneHz: 900f, resonance: 4f, envAmount: 0.85f);
            BrassEnv(d, attack: 0.005f, decay: 0.25f, sustain: 0.2f, release: 0.15f);
            Ensemble(d, mix: 0.5f, hz: 0.6f, depth: 0.5f, width: 0.5f);
            Out(d, 0.18f);
        });
        Add(Brass, "Swell Brass", d =>
        {
            Registers(d, horn: 0.8f, trumpet: 0.5f);
            BrassTone(d, toneHz: 700f, resonance: 2f, envAmount: 0.7f);
            // Attack 1.2 s and release 0.8 s fall within the 0..6 s envelope range used for all
            // three time stages.
            BrassEnv(d, attack: 1.2f, decay: 1f, sustain: 0.9f, release: 0.8f);
            Ensemble(d, mix: 1f, hz: 0.5f, depth: 0.8f);
        });
        Add(Brass, "Brass and Strings", d =>
        {
            Registers(d, viola: 0.6f, violin: 0.4f, horn: 0.7f);
            Strings(d, bodyHz: 300f, toneHz: 5000f);
            Contour(d, crescendo: 1f, sustain: 1.2f);
            BrassTone(d, toneHz: 1500f, resonance: 2f, envAmount: 0.4f);
            BrassEnv(d, attack: 0.04f, decay: 0.4f, sustain: 0.65f, release: 0.4f);
            // Only mix and width are given, so rate and depth take their defaults of 0.6 and 0.7.
            Ensemble(d, mix: 1f, width: 0.85f);
            Out(d, 0.11f);
        });
        Add(Brass, "Muted Brass", d =>
        {
            Registers(d, horn: 0.9f, trumpet: 0.4f);
            BrassTone(d, toneHz: 500f, resonance: 5.5f, envAmount: 0.3f);
            BrassEnv(d, attack: 0.02f, decay: 0.3f, sustain: 0.7f, release: 0.3f);
            Ensemble(d, mix: 0.4f, hz: 0.8f, depth: 0.4f, width: 0.3f);
        });
        Add(Brass, "Phased Brass", d =>
        {
            Registers(d, horn: 0.7f, trumpet: 0.7f);
            BrassTone(d, toneHz: 1800f, resonance: 2f, envAmount: 0.5f);
            BrassEnv(d, attack: 0.05f, decay: 0.5f, sustain: 0.6f, release: 0.4f);
            // Phaser rate is normalized over 0.05..5 Hz and feedback over 0..0.9.
            Phaser(d, hz: 0.4f, depth: 0.8f, feedback: 0.6f);
            Ensemble(d, mix: 0.9f, hz: 0.6f, depth: 0.6f, width: 0.7f);
            Out(d, 0.135f);
        });

        // Pad
        Add(Pad, "Slow Strings", d =>
        {
            Registers(d, cello: 0.5f, viola: 0.8f, violin: 0.5f);
            Bass(d, toneHz: 1000f);
            Strings(d, bodyHz: 250f, toneHz: 4500f);
            // Crescendo 2 s and sustain 3 s lie within the 0..4 s and 0..8 s contour ranges.
            Contour(d, crescendo: 2f, sustain: 3f);
            Ensemble(d, mix: 1f, hz: 0.4f, depth: 0.9f, width: 0.95f);
            Out(d, 0.12f);
        });
        Add(Pad, "Warm Pad", d =>
        {
            Registers(d, cello: 0.8f, viola: 0.6f);
            Bass(d, toneHz: 800f);
            Strings(d, bodyHz: 150f, toneHz: 2500f);
            Contour(d, crescendo: 1.5f, sustain: 2.5f);
            Ensemble(d, mix: 1f, hz: 0.35f, depth: 0.8f, width: 0.8f);
        });
        Add(Pad, "Glass Pad", d =>
        {
            Registers(d, viola: 0.2f, violin: 0.8f);
            Strings(d, bodyHz: 1200f, toneHz: 12000f);
            Contour(d, crescendo: 1.8f, sustain: 3.5f);
            Detune(d, cents: 8);
            Ensemble(d, mix: 1f, hz: 0.3f, depth: 0.6f, width: 1f);
            Out(d, 0.208f);
        });
        Add(Pad, "Phaser Pad", d =>
        {
            Registers(d, cello: 0.3f, viola: 0.8f, violin: 0.6f);
            Strings(d, bodyHz: 300f, toneHz: 6000f);
            Contour(d, crescendo: 1.2f, sustain: 2f);
            Phaser(d, hz: 0.12f, depth: 0.9f, feedback: 0.7f);
            Ensemble(d, mix: 1f, hz: 0.5f, depth: 0.7f, width: 0.9f);
        });
        Add(Pad, "Dark Pad", d =>
        {
            Registers(d, contrabass: 0.6f, cello: 0.8f, viola: 0.4f);
            Bass(d, toneHz: 450f);
            Strings(d, bodyHz: 120f, toneHz: 1500f);
            Contour(d, crescendo: 2.5f, sustain: 4f);
            Ensemble(d, mix: 1f, hz: 0.25f, depth: 0.9f, width: 0.8f);
            Out(d, 0.2f);
        });
        Add(Pad, "Breathing Pad", d =>
        {
            Registers(d, viola: 0.9f, violin: 0.4f);
            Strings(d, bodyHz: 350f, toneHz: 5000f);
            Contour(d, crescendo: 1f, sustain: 2.5f);
            Ensemble(d, mix: 1f, hz: 0.12f, depth: 1f, width: 0.9f);
            // Vibrato touches only Vibrato Rate, Vibrato Depth and LFO Wave, so calling it after
            // Ensemble leaves the ensemble settings as they were.
            Vibrato(d, hz: 0.2f, depth: 0.15f);
        });
        Add(Pad, "Bent Pad", d =>
        {
            Registers(d, viola: 0.8f, violin: 0.5f);
            Strings(d, bodyHz: 200f, toneHz: 4000f);
            Warp(d, mode: WarpBend, amount: 0.6f);
            Contour(d, crescendo: 1.5f, sustain: 2.5f);
            Ensemble(d, mix: 1f, hz: 0.5f, depth: 0.7f, width: 0.85f);
            Out(d, 0.133f);
        });
        Add(Pad, "Noise Bed", d =>
        {
            Registers(d, viola: 0.4f, violin: 0.3f);
            Strings(d, bodyHz: 600f, toneHz: 7000f);
            Noise(d, level: 0.7f, pink: true);
            Contour(d, crescendo: 1.2f, sustain: 5f);
            Ensemble(d, mix: 1f, hz: 0.3f, depth: 0.8f, width: 1f);
            Out(d, 0.22f);
        });

        // Organ & Keys
        Add(Organ, "Reed Organ", d =>
        {
            Registers(d, cello: 0.7f, viola: 0.7f, violin: 0.5f);
            Bass(d, toneHz: 2500f);
            Strings(d, bodyHz: 100f, toneHz: 5000f);
            Contour(d, crescendo: 0.01f, sustain: 0.05f);
            Ensemble(d, mix: 0f);
            Out(d, 0.12f);
        });
        Add(Organ, "Combo Organ", d =>
        {
            Registers(d, cello: 0.8f, viola: 0.8f, violin: 0.7f);
            Bass(d, toneHz: 3000f);
            Strings(d, bodyHz: 120f, toneHz: 6000f);
            Warp(d, mode: WarpSync, amount: 0.45f);
            Contour(d, crescendo: 0.005f, sustain: 0.04f);
            Vibrato(d, hz: 6.5f, depth: 0.3f);
            Ensemble(d, mix: 0f);
            Out(d, 0.0954f);
        });
        Add(Organ, "Harmonium", d =>
        {
            Registers(d, contrabass: 0.5f, cello: 0.8f, viola: 0.5f);
            Bass(d, toneHz: 700f);
            Strings(d, bodyHz: 150f, toneHz: 2000f);
            Contour(d, crescendo: 0.3f, sustain: 0.3f);
            Noise(d, level: 0.2f, pink: true);   // airy bellows
            Ensemble(d, mix: 0.3f, hz: 0.4f, depth: 0.3f, width: 0.2f);
            Out(d, 0.13f);
        });
        Add(Organ, "String Piano", d =>
        {
            Registers(d, horn: 0.9f, trumpet: 0.5f);
            BrassTone(d, toneHz: 2000f, resonance: 1f, envAmount: 0.5f);
            // Sustain is clamped rather than normalized, so 0f is written as 0.
            BrassEnv(d, attack: 0.003f, decay: 1.2f, sustain: 0f, release: 0.4f);
            Click(d, level: 0.12f, toneHz: 2500f);
            Ensemble(d, mix: 0.6f, hz: 0.6f, depth: 0.5f, width: 0.6f);
            Out(d, 0.06f);
        });
        Add(Organ, "Clavinet", d =>
        {
            Registers(d, trumpet: 0.9f, horn: 0.4f);
            BrassTone(d, toneHz: 3500f, resonance: 3.5f, envAmount: 0.3f);
            BrassEnv(d, attack: 0.002f, decay: 0.6f, sustain: 0.15f, release: 0.1f);
            Warp(d, mode: WarpFold, amount: 0.3f);
            Ensemble(d, mix: 0.2f, hz: 0.6f, depth: 0.4f, width: 0.3f);
            Out(d, 0.146f);
        });
        Add(Organ, "Church", d =>
        {
            Registers(d, contrabass: 0.8f, cello: 0.7f, viola: 0.6f, violin: 0.5f);
            Bass(d, toneHz: 1500f);
            Strings(d, bodyHz: 100f, toneHz: 4000f);
            Contour(d, crescendo: 0.05f, sustain: 2f);
            Ensemble(d, mix: 0.9f, hz: 0.3f, depth: 0.5f, width: 0.9f);
            Out(d, 0.1f);
        });

        // Cinematic
        Add(Cinematic, "Rising Strings", d =>
        {
            // A very slow crescendo into thick ensemble strings.
            Registers(d, cello: 0.5f, viola: 0.8f, violin: 0.7f);
            Strings(d, bodyHz: 250f, toneHz: 7000f);
            Contour(d, crescendo: 3.5f, sustain: 2f);
            Ensemble(d, mix: 1f, hz: 0.5f, depth: 0.8f, width: 0.9f);
            Out(d, 0.2f);
        });
        Add(Cinematic, "Low Drone", d =>
        {
            Registers(d, contrabass: 1f, cello: 0.5f);
            Bass(d, toneHz: 300f);
            // Sustain 6 s still lies within the 0..8 s Contour range.
            Contour(d, crescendo: 2f, sustain: 6f);
            Vibrato(d, hz: 0.3f, depth: 0.3f, wave: LfoSine);
            Ensemble(d, mix: 1f, hz: 0.2f, depth: 1f, width: 0.9f);
            Out(d, 0.16f);
        });
        Add(Cinematic, "Tension", d =>
        {
            Registers(d, violin: 0.8f);
            Strings(d, bodyHz: 1000f, toneHz: 10000f);
            Contour(d, crescendo: 0.3f, sustain: 1.5f);
            // LfoSampleHold writes 4 to LFO Wave.
            Vibrato(d, hz: 4f, depth: 0.5f, wave: LfoSampleHold);
            Ensemble(d, mix: 0.9f, hz: 0.8f, depth: 0.6f, width: 0.8f);
            Out(d, 0.209f);
        });
        Add(Cinematic, "Distant Horns", d =>
        {
            Registers(d, horn: 0.8f);
            BrassTone(d, toneHz: 600f, resonance: 1.5f, envAmount: 0.6f);
            BrassEnv(d, attack: 0.8f, decay: 1.5f, sustain: 0.7f, release: 1.5f);
            Phaser(d, hz: 0.08f, depth: 0.5f, feedback: 0.4f);
            Ensemble(d, mix: 1f, hz: 0.3f, depth: 0.9f, width: 1f);
        });
        Add(Cinematic, "Wide Screen", d =>
        {
            Registers(d, contrabass: 0.5f, cello: 0.6f, viola: 0.8f, violin: 0.7f, horn: 0.4f);
            Bass(d, toneHz: 900f);
            Strings(d, bodyHz: 250f, toneHz: 6000f);
            BrassTone(d, toneHz: 1000f, resonance: 1.5f, envAmount: 0.3f);
            Contour(d, crescendo: 1.5f, sustain: 3f);
            BrassEnv(d, attack: 1f, decay: 1f, sustain: 0.8f, release: 2f);
            // Detune divides by 100, so 6 cents becomes 0.06 before normalizing.
            Detune(d, cents: 6);
            Ensemble(d, mix: 1f, hz: 0.45f, depth: 0.9f, width: 1f);
            Out(d, 0.09f);
        });
        Add(Cinematic, "Glass Harmonics", d =>
        {
            Registers(d, violin: 0.7f);
            Strings(d, bodyHz: 1500f, toneHz: 12000f);
            Warp(d, mode: WarpFold, amount: 0.4f);
            Contour(d, crescendo: 2f, sustain: 4f);
            Ensemble(d, mix: 1f, hz: 0.25f, depth: 0.7f, width: 1f);
            Out(d, 0.28f);
        });

        // Sweeps & FX
        Add(Motion, "Fast Ensemble", d =>
        {
            Registers(d, cello: 0.6f, viola: 0.8f);
            Strings(d, bodyHz: 200f, toneHz: 5000f);
            Contour(d, crescendo: 0.1f, sustain: 0.4f);
            Ensemble(d, mix: 1f, hz: 2.5f, depth: 0.8f, width: 0.9f);
        });
        Add(Motion, "Phaser Sweep", d =>
        {
            Registers(d, viola: 0.7f, violin: 0.7f, horn: 0.3f);
            Strings(d, bodyHz: 300f, toneHz: 8000f);
            Contour(d, crescendo: 0.2f, sustain: 0.8f);
            // Feedback 0.85 sits just under the 0.9 top of the phaser feedback range.
            Phaser(d, hz: 1.2f, depth: 1f, feedback: 0.85f);
            Ensemble(d, mix: 0.7f, hz: 0.6f, depth: 0.5f, width: 0.6f);
            Out(d, 0.07f);
        });
        Add(Motion, "Wide Detune", d =>
        {
            Registers(d, viola: 0.8f, violin: 0.8f);
            Strings(d, bodyHz: 250f, toneHz: 6000f);
            Contour(d, crescendo: 0.3f, sustain: 1f);
            // 25 cents becomes 0.25, the upper end of the Detune range.
            Detune(d, cents: 25);
            Ensemble(d, mix: 1f, hz: 0.6f, depth: 1f, width: 1f);
        });
        Add(Motion, "Square Vibrato", d =>
        {
            Registers(d, viola: 0.4f, violin: 0.8f);
            Strings(d, bodyHz: 400f, toneHz: 7000f);
            Contour(d, crescendo: 0.05f, sustain: 0.3f);
            // LfoSquare writes 3 to LFO Wave.
            Vibrato(d, hz: 6f, depth: 0.7f, wave: LfoSquare);
            Ensemble(d, mix: 0.6f, hz: 0.6f, depth: 0.6f, width: 0.5f);
            Out(d, 0.172f);
        });
        Add(Motion, "Mono Ensemble", d =>
        {
            Registers(d, cello: 0.5f, viola: 0.8f, violin: 0.5f);
            Strings(d, bodyHz: 300f, toneHz: 5500f);
            Contour(d, crescendo: 0.4f, sustain: 0.8f);
            // Width 0 passes the clamp unchanged as 0.
            Ensemble(d, mix: 1f, hz: 0.6f, depth: 0.9f, width: 0f);
        });
        Add(Motion, "Sync Scream", d =>
        {
            Registers(d, violin: 0.9f, trumpet: 0.5f);
            Strings(d, bodyHz: 500f, toneHz: 12000f);
            BrassTone(d, toneHz: 4000f, resonance: 4f, envAmount: 0.8f);
            BrassEnv(d, attack: 0.01f, decay: 0.4f, sustain: 0.4f, release: 0.3f);
            Warp(d, mode: WarpSync, amount: 0.75f);
            Contour(d, crescendo: 0.01f, sustain: 0.3f);
            Phaser(d, hz: 0.5f, depth: 0.7f, feedback: 0.5f);
            Ensemble(d, mix: 0.8f, hz: 0.7f, depth: 0.6f, width: 0.8f);
            // Output Level is clamped to 0..1 but not normalized, so 0.0846 is stored as given.
            Out(d, 0.0846f);
        }
);

        // The list holds one preset per Add call, so the last id index used equals the count.
        return bank;
    }

    // --- building and tuning ----------------------------------------------

    private static Guid NextId(int index) =>
        Guid.Parse($"4e04e04e-3000-4000-8000-{index:x12}");

    /// <summary>
    /// Each preset gets its own device from BuellerModule.BuildDevice, so no tuning carries over
    /// between presets. tune must run before ResolveTargetTypeId and CaptureValues, because both
    /// read the device as it stands. The device is dropped once its values are captured.
    /// </summary>
    private static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune)
    {
        var device = BuellerModule.BuildDevice();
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

    /// <summary>
    /// Finds a component whose Name matches exactly, including case. LINQ First throws
    /// InvalidOperationException when nothing matches, and if names repeat only the first match is
    /// returned.
    /// </summary>
    private static ModuleInstance C(ChainDevice device, string name) =>
        device.Components.First(c => c.Name == name);

    /// <summary>
    /// Every helper below funnels through here. The value is written exactly as passed, so any
    /// clamping or normalization must happen in the caller.
    /// </summary>
    private static void Set(ChainDevice device, string name, float value) =>
        C(device, name).Params["value"] = value;

    /// <summary>
    /// Delegates to BuellerModule.Norm, so presets convert units with the module's own conversion
    /// rather than a separate copy of it.
    /// </summary>
    private static float Norm(float value, float min, float max) => BuellerModule.Norm(value, min, max);

    /// <summary>
    /// Every register parameter defaults to 0, so each call sets all six levels and silences any
    /// register it is not given. Values are clamped to 0..1, so 1.3 would be stored as 1.
    /// </summary>
    private static void Registers(ChainDevice d, float contrabass = 0f, float cello = 0f, float viola = 0f,
                                  float violin = 0f, float horn = 0f, float trumpet = 0f)
    {
        Set(d, "Contrabass", Math.Clamp(contrabass, 0f, 1f));
        Set(d, "Cello", Math.Clamp(cello, 0f, 1f));
        Set(d, "Viola", Math.Clamp(viola, 0f, 1f));
        Set(d, "Violin", Math.Clamp(violin, 0f, 1f));
        Set(d, "Horn", Math.Clamp(horn, 0f, 1f));
        Set(d, "Trumpet", Math.Clamp(trumpet, 0f, 1f));
    }

    /// <summary>
    /// Bass tone frequency is normalized over 150..4000 Hz.
    /// </summary>
    private static void Bass(ChainDevice d, float toneHz) => Set(d, "Bass Tone", Norm(toneHz, 150f, 4000f));

    /// <summary>
    /// Body is normalized over 60..1500 Hz and tone over 600..12000 Hz. Glass Harmonics uses a 1500
    /// Hz body, the top of its range.
    /// </summary>
    private static void Strings(ChainDevice d, float bodyHz, float toneHz)
    {
        Set(d, "Strings Body", Norm(bodyHz, 60f, 1500f));
        Set(d, "Strings Tone", Norm(toneHz, 600f, 12000f));
    }

    /// <summary>
    /// Tone (150..8000 Hz) and resonance (0.5..8) both go through Norm. The envelope amount is
    /// already a 0..1 level and is only clamped.
    /// </summary>
    private static void BrassTone(ChainDevice d, float toneHz, float resonance, float envAmount)
    {
        Set(d, "Brass Tone", Norm(toneHz, 150f, 8000f));
        Set(d, "Brass Resonance", Norm(resonance, 0.5f, 8f));
        Set(d, "Brass Env Amount", Math.Clamp(envAmount, 0f, 1f));
    }

    /// <summary>
    /// Attack, decay and release share a 0..6 s range. Sustain is a level, so it is only clamped.
    /// </summary>
    private static void BrassEnv(ChainDevice d, float attack, float decay, float sustain, float release)
    {
        Set(d, "Brass Attack", Norm(attack, 0f, 6f));
        Set(d, "Brass Decay", Norm(decay, 0f, 6f));
        Set(d, "Brass Sustain", Math.Clamp(sustain, 0f, 1f));
        Set(d, "Brass Release", Norm(release, 0f, 6f));
    }

    /// <summary>
    /// Crescendo is normalized over 0..4 s and sustain over 0..8 s.
    /// </summary>
    private static void Contour(ChainDevice d, float crescendo, float sustain)
    {
        Set(d, "Crescendo", Norm(crescendo, 0f, 4f));
        Set(d, "Sustain", Norm(sustain, 0f, 8f));
    }

    /// <summary>
    /// Rate is normalized over 1..10 Hz and depth is clamped. Wave is written raw and defaults to
    /// 0, the LfoSine value.
    /// </summary>
    private static void Vibrato(ChainDevice d, float hz, float depth, float wave = 0f)
    {
        Set(d, "Vibrato Rate", Norm(hz, 1f, 10f));
        Set(d, "Vibrato Depth", Math.Clamp(depth, 0f, 1f));
        Set(d, "LFO Wave", wave);
    }

    /// <summary>
    /// Cents are divided by 100 and then normalized over -0.25..0.25, so the range covers -25..25
    /// cents; 8 cents becomes 0.08.
    /// </summary>
    private static void Detune(ChainDevice d, float cents) =>
        Set(d, "Register Detune", Norm(cents / 100f, -0.25f, 0.25f));

    /// <summary>
    /// Rate is normalized over 0.05..5 Hz and feedback over 0..0.9. Depth is clamped to 0..1.
    /// </summary>
    private static void Phaser(ChainDevice d, float hz, float depth, float feedback)
    {
        Set(d, "Phaser Rate", Norm(hz, 0.05f, 5f));
        Set(d, "Phaser Depth", Math.Clamp(depth, 0f, 1f));
        Set(d, "Phaser Feedback", Norm(feedback, 0f, 0.9f));
    }

    /// <summary>
    /// Defaults apply whenever a preset leaves out an argument, so every call rewrites all four
    /// ensemble controls. Rate is normalized over 0.1..3 Hz; mix, depth and width are clamped.
    /// </summary>
    private static void Ensemble(ChainDevice d, float mix, float hz = 0.6f, float depth = 0.7f,
                                 float width = 0.8f)
    {
        Set(d, "Ensemble", Math.Clamp(mix, 0f, 1f));
        Set(d, "Ensemble Rate", Norm(hz, 0.1f, 3f));
        Set(d, "Ensemble Depth", Math.Clamp(depth, 0f, 1f));
        Set(d, "Ensemble Width", Math.Clamp(width, 0f, 1f));
    }

    /// <summary>
    /// Mode is written raw and is expected to be one of the Warp constants. Amount is clamped to
    /// 0..1.
    /// </summary>
    private static void Warp(ChainDevice d, float mode, float amount)
    {
        Set(d, "Warp Mode", mode);
        Set(d, "Warp Amount", Math.Clamp(amount, 0f, 1f));
    }

    /// <summary>
    /// Noise Type is written as 1 for pink and 0 otherwise. Level is clamped to 0..1.
    /// </summary>
    private static void Noise(ChainDevice d, float level, bool pink = false)
    {
        Set(d, "Noise Level", Math.Clamp(level, 0f, 1f));
        Set(d, "Noise Type", pink ? 1f : 0f);
    }

    /// <summary>
    /// Click tone is normalized over 200..6000 Hz, and the level is clamped.
    /// </summary>
    private static void Click(ChainDevice d, float level, float toneHz)
    {
        Set(d, "Click Level", Math.Clamp(level, 0f, 1f));
        Set(d, "Click Tone", Norm(toneHz, 200f, 6000f));
    }

    /// <summary>
    /// Glide time is normalized over 0..2 s.
    /// </summary>
    private static void Glide(ChainDevice d, float seconds) => Set(d, "Glide", Norm(seconds, 0f, 2f));

    /// <summary>
    /// The level is only clamped to 0..1, with no normalization.
    /// </summary>
    private static void Out(ChainDevice d, float level) => Set(d, "Output Level", Math.Clamp(level, 0f, 1f));
}
