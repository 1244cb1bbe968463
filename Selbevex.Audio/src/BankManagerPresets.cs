/*
 * Builds the factory preset bank for the BankManager device. BuildAll walks a fixed list of preset
 * definitions in order, and each one is passed to Build with an id derived from its position.
 * Build creates a fresh device, runs the preset's lambda on it, then captures the device's values
 * into a Core.Preset. Each lambda calls the writer helpers, which turn musical units (semitones,
 * seconds, hertz, MIDI keys) into 0..1 values with Norm or Math.Clamp. Set then stores each value
 * on the component with the matching name. Controls a lambda does not write keep whatever
 * BuildDevice gave them, and a later write to the same control name replaces an earlier one.
 */
namespace Selbevex.Audio;

/// <summary>
/// Factory presets for the BankManager, grouped into folders and written through its named controls.
/// </summary>
public static class BankManagerPresets
{
    /// <summary>
    /// Folder names, stored as each preset's Category by Build.
    /// </summary>
    const string Basics = "Basics", Stacks = "Stacks", Splits = "Splits", Velocity = "Velocity";
    const string Keys = "Keys", Pads = "Pads", Basses = "Basses", Leads = "Leads";
    const string Textures = "Textures", Hybrid = "Hybrid";

    /// <summary>
    /// Filter kinds. Filt passes these to "Filter Kind" as they are, without normalizing them,
    /// unlike every other control.
    /// </summary>
    const float LowPass = 0, HighPass = 1, BandPass = 2, Notch = 3;
    /// <summary>
    /// Wave table indices. L divides them by BankManagerModule.TableCount - 1, so any index above
    /// that clamps to 1. Presets also pass bare numbers such as 4 or 8, which go through the same
    /// scaling.
    /// </summary>
    const float TBasic = 0, TPwm = 1, TFormant = 2, TBuzz = 3, TSaw = 4, TGrowl = 5, TVowel = 6,
                TMetallic = 7, TSubTri = 8, TFmBell = 9, THollow = 10, TDarkPad = 11, THyperSaw = 12,
                TPwmSweep = 13, TAdditive = 14, TMetalBar = 15, TVox = 16;
    /// <summary>
    /// Full value for a layer's "Source" control, which L clamps to 0..1; "Half Sampled" passes 0.5
    /// instead.
    /// </summary>
    const float Sampled = 1;

    /// <summary>
    /// Each call builds new devices and a new list. The id counter restarts at zero every call, so
    /// the same definition order always yields the same ids.
    /// </summary>
    public static List<Core.Preset> BuildAll()
    {
        var bank = new List<Core.Preset>();
        // Position counter shared by every Add call. Because of the pre-increment, the first
        // preset gets index 1.
        int id = 0;
        // Local helper that assigns the next id and appends the built preset. The order of the Add
        // calls below therefore fixes every preset's id, and inserting or moving one shifts the
        // ids of all presets after it.
        void Add(string folder, string name, Action<Core.ChainDevice> tune) => bank.Add(Build(NextId(++id), folder, name, tune));

        // ------------------------------------------------------------------ Basics

        Add(Basics, "Init", d =>
        {
            // Only layer A and the output level are written here. Every other control keeps the
            // value BuildDevice set.
            L(d, "A", 4, 0.75f);
            Out(d, 0.30f);
        });

        Add(Basics, "Two Up", d =>
        {
            L(d, "A", 4, 0.70f, pan: 0.35f);
            L(d, "B", 1, 0.60f, pan: 0.65f, cents: 8);
            Out(d, 0.26f);
        });

        Add(Basics, "Wide Four", d =>
        {
            L(d, "A", 4, 0.50f, pan: 0.10f);
            L(d, "B", 1, 0.45f, pan: 0.37f, cents: 6);
            L(d, "C", THollow, 0.40f, pan: 0.63f, cents: 12);
            L(d, "D", 8, 0.50f, pan: 0.90f, semis: -12);
            Filt(d, LowPass, 9000, res: 0.7f);
            // The delay time and feedback are still written even though delayMix is 0, because
            // Tail always sets all six effect controls.
            Tail(d, chorus: 0.25f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0, reverbSize: 0.5f, reverbMix: 0.20f);
            Out(d, 0.20f);
        });

        Add(Basics, "Bare Sine", d =>
        {
            // Wave 0 normalizes to 0 and tone 0 clamps to 0, so both controls sit at the bottom of
            // their ranges.
            L(d, "A", 0, 0.80f, tone: 0f);
            // Times scale over 0..12, so attack 0.005 becomes about 0.000417 and decay 2 becomes
            // about 0.167.
            Env(d, "A", 0.005f, 2f, 0.9f, 0.4f);
            Tail(d, chorus: 0, delayTime: 0.19f, feedback: 0.30f, delayMix: 0, reverbSize: 0.5f, reverbMix: 0f);
            Out(d, 0.34f);
        });

        // ------------------------------------------------------------------ Stacks

        Add(Stacks, "Slow Over Fast", d =>
        {
            L(d, "A", 1, 0.60f, pan: 0.4f);
            Env(d, "A", 0.002f, 0.5f, 0.25f, 0.4f);

            // Layer B gets 5 cents of detune, which becomes 5/50 = 0.1 on "B Detune".
            L(d, "B", TDarkPad, 0.65f, pan: 0.6f, cents: 5);
            Env(d, "B", 1.4f, 3.0f, 0.85f, 2.2f);

            Filt(d, LowPass, 7000, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0, reverbSize: 0.6f, reverbMix: 0.28f);
            Out(d, 0.24f);
        });

        Add(Stacks, "Octave Stack", d =>
        {
            L(d, "A", 4, 0.70f, tone: 0.5f);
            // semis 12 maps to (12 + 24)/48 = 0.75 on "B Tune", and semis -12 on layer C maps to
            // 0.25.
            L(d, "B", 4, 0.40f, pan: 0.7f, semis: 12, cents: 4);
            L(d, "C", 8, 0.55f, pan: 0.3f, semis: -12);
            Filt(d, LowPass, 6000, res: 1.2f);
            Out(d, 0.20f);
        });

        Add(Stacks, "Fifths", d =>
        {
            L(d, "A", THollow, 0.60f, pan: 0.3f);
            L(d, "B", THollow, 0.45f, pan: 0.7f, tone: 0.7f, semis: 7);
            Env(d, "B", 0.3f, 2.0f, 0.7f, 1.2f);

            Filt(d, LowPass, 5000, res: 0.7f);
            Tail(d, chorus: 0.3f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.5f, reverbMix: 0.25f);
            Out(d, 0.24f);
        });

        Add(Stacks, "Bell Over Pad", d =>
        {
            L(d, "A", TDarkPad, 0.55f);
            Env(d, "A", 0.9f, 3.0f, 0.8f, 2.0f);

            L(d, "B", TFmBell, 0.5f, pan: 0.62f, tone: 0.75f, semis: 12);
            // Sustain 0 with a 1.6 decay, so this layer's sustain control is at its minimum.
            Env(d, "B", 0.002f, 1.6f, 0f, 1.4f);

            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.7f, reverbMix: 0.32f);
            Out(d, 0.24f);
        });

        Add(Stacks, "Three Detunes", d =>
        {
            L(d, "A", THyperSaw, 0.5f, pan: 0.15f);
            L(d, "B", THyperSaw, 0.5f, pan: 0.5f, cents: 11);
            L(d, "C", THyperSaw, 0.5f, pan: 0.85f, cents: 22);

            // Resonance 1 maps to (1 - 0.5)/7.5 ≈ 0.0667.
            Filt(d, LowPass, 8000, res: 1f);
            Tail(d, chorus: 0.2f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.5f, reverbMix: 0.18f);
            Out(d, 0.14f);
        });

        Add(Stacks, "Choir And Glass", d =>
        {
            L(d, "A", TVox, 0.6f, pan: 0.35f, tone: 0.4f);
            Env(d, "A", 0.6f, 3.0f, 0.85f, 1.8f);

            // semis 19 maps to (19 + 24)/48 ≈ 0.896.
            L(d, "B", TAdditive, 0.35f, pan: 0.65f, tone: 0.8f, semis: 19);
            Env(d, "B", 1.2f, 4.0f, 0.6f, 2.4f);

            Filt(d, LowPass, 9000, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.8f, reverbMix: 0.38f);
            Out(d, 0.22f);
        });

        Add(Stacks, "Metal Frame", d =>
        {
            L(d, "A", TMetalBar, 0.55f, pan: 0.5f, tone: 0.3f);
            Env(d, "A", 0.001f, 2.2f, 0, 1.6f);

            L(d, "B", TMetallic, 0.35f, pan: 0.7f, tone: 0.5f, semis: 7, cents: 14);
            Env(d, "B", 0.001f, 3.2f, 0f, 2.4f);

            // A band-pass centre of 2200 Hz maps to (2200 - 60)/17940 ≈ 0.119, and res 2.2 maps to
            // about 0.227.
            Filt(d, BandPass, 2200, res: 2.2f);
            Tail(d, chorus: 0f, delayTime: 0.13f, feedback: 0.35f, delayMix: 0.22f, reverbSize: 0.5f, reverbMix: 0.30f);
            Out(d, 0.80f);
        });

        Add(Stacks, "Buzz Under Air", d =>
        {
            L(d, "A", TBuzz, 0.45f, pan: 0.45f, tone: 0.25f);
            Env(d, "A", 0.004f, 1.2f, 0.5f, 0.5f);

            L(d, "B", TFormant, 0.4f, pan: 0.55f, tone: 0.85f, semis: 12);
            Env(d, "B", 0.7f, 2.4f, 0.7f, 1.6f);

            Filt(d, LowPass, 7500, res: 1.4f);
            Out(d, 0.22f);
        });

        // ------------------------------------------------------------------ Splits

        Add(Splits, "Bass And Keys", d =>
        {
            L(d, "A", 8, 0.80f, pan: 0.5f, tone: 0.2f);
            // The two ranges meet with no overlap: A covers keys 0..47 (top at 47/127 ≈ 0.370) and
            // B starts at 48.
            Key(d, "A", 0, 47);
            Env(d, "A", 0.002f, 0.9f, 0.7f, 0.25f);

            L(d, "B", 1, 0.60f, pan: 0.5f, tone: 0.6f);
            Key(d, "B", 48, 127);
            Env(d, "B", 0.004f, 1.6f, 0.6f, 0.6f);

            // Filt takes no layer name, so this one cutoff and key-track setting applies to the
            // whole device, whichever layers are written before it.
            Filt(d, LowPass, 8000, res: 0.7f, keyTrack: 0.2f);
            Out(d, 0.253f);
        });

        Add(Splits, "Soft Seam", d =>
        {
            L(d, "A", THollow, 0.70f, pan: 0.5f, tone: 0.3f);
            L(d, "B", TFormant, 0.60f, pan: 0.5f, tone: 0.7f);

            // Key 60 with an 8-semitone fade gives half = 4, so A covers keys 0..64, B covers
            // 56..127, and "Key Fade" becomes 8/24 ≈ 0.333.
            Seam(d, "A", "B", key: 60, fadeSemis: 8);
            Filt(d, LowPass, 7000, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.5f, reverbMix: 0.22f);
            Out(d, 0.26f);
        });

        Add(Splits, "Three Zones", d =>
        {
            L(d, "A", TSubTri, 0.75f, pan: 0.5f, tone: 0.15f);
            Key(d, "A", 0, 47);

            L(d, "B", TVowel, 0.90f, pan: 0.5f, tone: 0.65f, cents: 9);
            Key(d, "B", 48, 71);
            // Although written inside layer B's group, this is the device-wide filter; a later
            // Filt call in the same lambda would overwrite it.
            Filt(d, BandPass, 1500, res: 2.2f, keyTrack: 0.4f);

            L(d, "C", TFmBell, 0.50f, pan: 0.5f, tone: 0.8f);
            // The top zone runs from 72 to 127, so together the three zones cover keys 0..127 with
            // no gaps.
            Key(d, "C", 72, 127);
            Env(d, "C", 0.001f, 1.8f, 0f, 1.2f);

            Out(d, 0.405f);
        });

        Add(Splits, "Left Hand Pad", d =>
        {
            L(d, "A", TDarkPad, 0.7f, pan: 0.45f, tone: 0.25f);
            Key(d, "A", 0, 55);
            Env(d, "A", 0.6f, 3.0f, 0.9f, 1.6f);

            L(d, "B", TPwmSweep, 0.5f, pan: 0.55f, tone: 0.65f);
            Key(d, "B", 56, 127);
            Env(d, "B", 0.002f, 1.2f, 0.4f, 0.5f);

            Filt(d, LowPass, 6500, res: 1.1f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.65f, reverbMix: 0.26f);
            Out(d, 0.22f);
        });

        Add(Splits, "Growl Below", d =>
        {
            L(d, "A", TGrowl, 0.7f, pan: 0.5f, tone: 0.35f);
            Key(d, "A", 0, 49);
            Env(d, "A", 0.002f, 0.7f, 0.55f, 0.2f);

            L(d, "B", TVox, 0.45f, pan: 0.5f, tone: 0.6f);
            Key(d, "B", 50, 127);
            Env(d, "B", 0.25f, 2.0f, 0.75f, 1.1f);

            Filt(d, LowPass, 5500, res: 1.6f, keyTrack: 0.35f);
            Out(d, 0.211f);
        });

        Add(Splits, "Overlap Wash", d =>
        {
            L(d, "A", 6, 0.55f, pan: 0.3f, tone: 0.4f);
            // A covers keys 0..79 and B covers 40..127, so both layers are assigned across keys
            // 40..79.
            Key(d, "A", 0, 79);

            L(d, "B", TAdditive, 0.45f, pan: 0.7f, tone: 0.7f, cents: 9);
            Key(d, "B", 40, 127);
            Fades(d, TVox, 0f);
            Env(d, "B", 0.8f, 3.0f, 0.8f, 1.8f);

            Tail(d, chorus: 0.3f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.7f, reverbMix: 0.3f);
            Out(d, 0.22f);
        });

        // ------------------------------------------------------------------ Velocity

        Add(Velocity, "Press For Bell", d =>
        {
            L(d, "A", TDarkPad, 0.6f, pan: 0.5f, tone: 0.35f);
            Env(d, "A", 0.4f, 2.5f, 0.85f, 1.4f);

            L(d, "B", TFmBell, 0.55f, pan: 0.6f, tone: 0.8f, semis: 12);
            // Velocity bounds are already 0..1 and are only clamped; layer B's range here is
            // 0.65..1.
            Vel(d, "B", 0.65f, 1f);
            Env(d, "B", 0.001f, 1.6f, 0f, 1.2f);

            // Writes both device-wide fade controls: "Key Fade" at 0 and "Vel Fade" at 0.15.
            Fades(d, 0f, 0.15f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.7f, reverbMix: 0.3f);
            Out(d, 0.214f);
        });

        Add(Velocity, "Two Round Robins", d =>
        {
            L(d, "A", THollow, 0.70f, pan: 0.5f, tone: 0.3f);
            // The two velocity ranges share the boundary value 0.6: A is 0..0.6 and B is 0.6..1.
            Vel(d, "A", 0f, 0.6f);

            L(d, "B", TFormant, 0.70f, pan: 0.5f, tone: 0.65f);
            Vel(d, "B", 0.6f, 1f);

            // Fades with both arguments 0 sets "Key Fade" and "Vel Fade" to 0.
            Fades(d, 0f, 0f);
            Filt(d, LowPass, 8000, res: 0.7f);
            Out(d, 0.26f);
        });

        Add(Velocity, "Three Dynamics", d =>
        {
            L(d, "A", TBasic, 0.70f, pan: 0.5f, tone: 0.2f);
            Vel(d, "A", 0f, 0.45f);

            L(d, "B", TPwm, 0.60f, pan: 0.5f, tone: 0.5f);
            Vel(d, "B", 0.45f, 0.8f);

            L(d, "C", TBuzz, 0.55f, pan: 0.5f, tone: 0.75f);
            Vel(d, "C", 0.8f, 1f);

            // "Vel Fade" 0.08 is stored as it is, since it already lies in 0..1.
            Fades(d, 0f, 0.08f);
            Filt(d, LowPass, 9000, res: 0.7f, keyTrack: 0.2f);
            Out(d, 0.24f);
        });

        Add(Velocity, "Dig In", d =>
        {
            L(d, "A", 4, 0.60f, pan: 0.5f, tone: 0.4f);

            L(d, "B", TGrowl, 0.60f, pan: 0.5f, tone: 0.7f, cents: 7);
            Vel(d, "B", 0.7f, 1f);

            Fades(d, 0f, 0.25f);
            // "Filter Env" 0.5 is written together with the ModEnv call below, which sets the
            // device-wide mod envelope times.
            Filt(d, LowPass, 4500, res: 2f, env: 0.5f);
            ModEnv(d, 0.001f, 0.35f, 0, 0.3f);

            Out(d, 0.22f);
        });

        Add(Velocity, "Whisper Top", d =>
        {
            L(d, "A", TVox, 0.55f, pan: 0.5f, tone: 0.35f);
            Env(d, "A", 0.5f, 3.0f, 0.85f, 1.6f);

            L(d, "B", TAdditive, 0.30f, pan: 0.65f, tone: 0.9f, semis: 24);
            Vel(d, "B", 0f, 0.5f);
            Env(d, "B", 1.0f, 3.5f, 0.7f, 2.0f);

            Fades(d, 0f, 0.3f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.8f, reverbMix: 0.35f);
            Out(d, 0.24f);
        });

        // ------------------------------------------------------------------ Keys

        Add(Keys, "Grand", d =>
        {
            // Decay 10 becomes 10/12 ≈ 0.833 and sustain 1.0 is already in range.
            L(d, "A", 0, 0.85f, pan: 0.5f, tone: 0.6f, source: Sampled);
            Env(d, "A", 0.001f, 10f, 1.0f, 0.4f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.5f, reverbMix: 0.16f);
            Out(d, 0.26f);
        });

        Add(Keys, "Grand And Air", d =>
        {
            L(d, "A", 0, 0.80f, pan: 0.5f, tone: 0.55f, source: Sampled);
            Env(d, "A", 0.001f, 10f, 1.0f, 0.4f);

            L(d, "B", TAdditive, 0.22f, pan: 0.65f, tone: 0.85f, semis: 12);
            Env(d, "B", 0.6f, 3.0f, 0.5f, 1.6f);

            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.7f, reverbMix: 0.28f);
            Out(d, 0.22f);
        });

        Add(Keys, "Electric", d =>
        {
            L(d, "A", THollow, 0.70f, pan: 0.50f, tone: 0.35f);
            Env(d, "A", 0.002f, 2.4f, 0.25f, 0.5f);

            L(d, "B", TFmBell, 0.30f, pan: 0.6f, tone: 0.7f, cents: 4);
            Env(d, "B", 0.001f, 1.2f, 0.1f, 0.5f);

            Filt(d, LowPass, 6000, res: 0.7f, keyTrack: 0.4f);
            Tail(d, chorus: 0.35f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.5f, reverbMix: 0.18f);
            Out(d, 0.26f);
        });

        Add(Keys, "Clav Bite", d =>
        {
            L(d, "A", TBuzz, 0.70f, pan: 0.5f, tone: 0.55f);
            Env(d, "A", 0.001f, 0.55f, 0.15f, 0.14f);
            // 1800 Hz maps to (1800 - 60)/17940 ≈ 0.097, and res 2.6 maps to (2.6 - 0.5)/7.5 =
            // 0.28.
            Filt(d, BandPass, 1800f, res: 2.6f, keyTrack: 0.5f, env: 0.4f);
            // Short mod envelope: attack 0.001 → about 0.0000833, decay 0.16 → about 0.0133,
            // release 0.12 → 0.01.
            ModEnv(d, 0.001f, 0.16f, 0f, 0.12f);

            Out(d, 0.85f);
        });

        Add(Keys, "Toy", d =>
        {
            L(d, "A", TMetallic, 0.60f, pan: 0.5f, tone: 0.65f, semis: 12);
            Env(d, "A", 0.001f, 0.9f, 0f, 0.4f);

            L(d, "B", TBasic, 0.30f, pan: 0.5f, tone: 0.2f, semis: 24);
            Env(d, "B", 0.001f, 0.35f, 0f, 0.2f);

            // For the high-pass kind, 400 Hz maps to (400 - 60)/17940 ≈ 0.019.
            Filt(d, HighPass, 400, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.35f, reverbMix: 0.22f);
            Out(d, 0.90f);
        });

        Add(Keys, "Chorused Tines", d =>
        {
            L(d, "A", TFmBell, 0.6f, pan: 0.35f, tone: 0.4f);
            Env(d, "A", 0.002f, 2.8f, 0.3f, 0.8f);

            L(d, "B", TFmBell, 0.45f, pan: 0.65f, tone: 0.55f, cents: 13);
            Env(d, "B", 0.02f, 3.2f, 0.28f, 0.9f);

            Filt(d, LowPass, 7000, res: 0.7f);
            Tail(d, chorus: 0.55f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.5f, reverbMix: 0.2f);
            Out(d, 0.24f);
        });

        // ------------------------------------------------------------------ Pads

        Add(Pads, "Slow Bloom", d =>
        {
            L(d, "A", TDarkPad, 0.6f, pan: 0.35f, tone: 0.3f);
            // Attack 2.2 becomes about 0.183 and release 2.8 about 0.233 on the 0..12 scale.
            Env(d, "A", 2.2f, 4.0f, 0.9f, 2.8f);

            L(d, "B", TDarkPad, 0.5f, pan: 0.65f, tone: 0.5f, cents: 9);
            Env(d, "B", 3.2f, 5.0f, 0.85f, 3.4f);

            Filt(d, LowPass, 4500, res: 1.2f);

            Tail(d, chorus: 0.3f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.85f, reverbMix: 0.42f);
            // Output levels need not be round numbers; any value from 0 to 1 is stored as given.
            Out(d, 0.173f);
        });

        Add(Pads, "Vowel Drift", d =>
        {
            L(d, "A", TVowel, 0.55f, pan: 0.3f, tone: 0.35f);
            Env(d, "A", 1.4f, 4.0f, 0.85f, 2.4f);

            L(d, "B", TVowel, 0.45f, pan: 0.7f, tone: 0.7f, cents: 17);
            Env(d, "B", 2.4f, 5.0f, 0.8f, 3.0f);

            Filt(d, BandPass, 1400f, res: 1.8f);

            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.8f, reverbMix: 0.4f);
            Out(d, 0.24f);
        });

        Add(Pads, "Glass Sheet", d =>
        {
            L(d, "A", TAdditive, 0.45f, pan: 0.25f, tone: 0.75f);
            Env(d, "A", 1.8f, 5.0f, 0.8f, 3.2f);

            L(d, "B", TAdditive, 0.4f, pan: 0.75f, tone: 0.9f, semis: 12, cents: 6);
            Env(d, "B", 2.6f, 6.0f, 0.7f, 3.6f);

            Filt(d, HighPass, 320, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.9f, reverbMix: 0.46f);
            Out(d, 0.20f);
        });

        Add(Pads, "Warm Bed", d =>
        {
            // semis -12 maps to 0.25 on "A Tune".
            L(d, "A", TSubTri, 0.6f, pan: 0.5f, tone: 0.15f, semis: -12);
            Env(d, "A", 1.2f, 4.0f, 0.9f, 2.4f);

            L(d, "B", TSaw, 0.35f, pan: 0.6f, tone: 0.4f, cents: 7);
            Env(d, "B", 1.8f, 4.0f, 0.8f, 2.6f);

            Filt(d, LowPass, 2600, res: 1f);
            Tail(d, chorus: 0.35f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.7f, reverbMix: 0.34f);
            Out(d, 0.24f);
        });

        Add(Pads, "Choir Wash", d =>
        {
            L(d, "A", TVox, 0.55f, pan: 0.2f, tone: 0.4f);
            Env(d, "A", 1.6f, 4.5f, 0.88f, 2.8f);

            L(d, "B", TVox, 0.45f, pan: 0.8f, tone: 0.55f, semis: 7, cents: 11);
            Env(d, "B", 2.2f, 5.0f, 0.82f, 3.2f);

            Filt(d, LowPass, 5200, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.9f, reverbMix: 0.48f);
            Out(d, 0.193f);
        });

        Add(Pads, "Metal Halo", d =>
        {
            L(d, "A", TMetalBar, 0.4f, pan: 0.35f, tone: 0.5f);
            Env(d, "A", 2.8f, 6.0f, 0.7f, 4.0f);

            L(d, "B", TMetallic, 0.3f, pan: 0.65f, tone: 0.8f, semis: 19);
            Env(d, "B", 3.6f, 6.0f, 0.6f, 4.4f);

            Filt(d, BandPass, 2800f, res: 1.6f);
            Tail(d, chorus: 0f, delayTime: 0.31f, feedback: 0.42f, delayMix: 0.2f, reverbSize: 0.9f, reverbMix: 0.44f);
            Out(d, 0.90f);
        });

        Add(Pads, "Four Part Drift", d =>
        {
            L(d, "A", TDarkPad, 0.4f, pan: 0.1f, tone: 0.3f);
            Env(d, "A", 1.5f, 5.0f, 0.85f, 3.0f);

            L(d, "B", TVowel, 0.35f, pan: 0.37f, tone: 0.5f, cents: 8);
            Env(d, "B", 2.2f, 5.0f, 0.8f, 3.2f);

            L(d, "C", TVox, 0.32f, pan: 0.63f, tone: 0.6f, cents: 16);
            Env(d, "C", 2.8f, 5.5f, 0.78f, 3.4f);

            L(d, "D", TAdditive, 0.28f, pan: 0.9f, tone: 0.8f, semis: 12);
            Env(d, "D", 3.4f, 6.0f, 0.7f, 3.8f);

            Filt(d, LowPass, 6000, res: 0.7f);
            Tail(d, chorus: 0.3f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.9f, reverbMix: 0.44f);
            Out(d, 0.154f);
        });

        // ------------------------------------------------------------------ Basses

        Add(Basses, "Sub And Click", d =>
        {
            L(d, "A", 8, 0.85f, pan: 0.5f, tone: 0.1f);
            Env(d, "A", 0.002f, 1.2f, 0.8f, 0.15f);

            L(d, "B", TBuzz, 0.3f, pan: 0.5f, tone: 0.7f);
            Env(d, "B", 0.001f, 0.06f, 0f, 0.05f);

            Filt(d, LowPass, 3200, res: 1.2f);
            Out(d, 0.28f);
        });

        Add(Basses, "Reese", d =>
        {
            L(d, "A", 4, 0.65f, pan: 0.4f, tone: 0.3f);
            L(d, "B", 4, 0.65f, pan: 0.6f, tone: 0.3f, cents: 19);

            Filt(d, LowPass, 1600, res: 2.4f);
            // These Env calls come after Filt, and the order does not matter: they write different
            // control names, and only writes to the same name replace each other.
            Env(d, "A", 0.003f, 1.5f, 0.85f, 0.2f);
            Env(d, "B", 0.003f, 1.5f, 0.85f, 0.2f);

            Out(d, 0.22f);
        });

        Add(Basses, "Growler", d =>
        {
            L(d, "A", TGrowl, 0.75f, pan: 0.5f, tone: 0.45f);
            Env(d, "A", 0.002f, 0.9f, 0.7f, 0.18f);

            // 900 Hz maps to (900 - 60)/17940 ≈ 0.0468, and res 3.2 maps to 0.36.
            Filt(d, LowPass, 900f, res: 3.2f, env: 0.7f);
            ModEnv(d, 0.001f, 0.28f, 0.1f, 0.2f);

            Out(d, 0.26f);
        });

        Add(Basses, "Split Bass", d =>
        {
            L(d, "A", 8, 0.85f, pan: 0.5f, tone: 0.12f);
            Key(d, "A", 0, 47);
            Env(d, "A", 0.002f, 1f, 0.8f, 0.16f);

            L(d, "B", 1, 0.50f, pan: 0.5f, tone: 0.55f);
            // Layer B gets no Env call, so its envelope controls keep the values from BuildDevice.
            Key(d, "B", 48, 127);

            Filt(d, LowPass, 5000, res: 0.7f, keyTrack: 0.3f);
            Out(d, 0.26f);
        });

        Add(Basses, "Pluck Bass", d =>
        {
            L(d, "A", 1, 0.75f, pan: 0.5f, tone: 0.4f);
            Env(d, "A", 0.001f, 0.4f, 0.12f, 0.14f);

            L(d, "B", 8, 0.50f, pan: 0.5f, tone: 0.1f, semis: -12);
            Env(d, "B", 0.001f, 0.5f, 0.2f, 0.12f);

            Filt(d, LowPass, 2400f, res: 2f, env: 0.55f);
            ModEnv(d, 0.001f, 0.12f, 0f, 0.1f);

            Out(d, 0.26f);
        });

        Add(Basses, "Wide Low", d =>
        {
            L(d, "A", 8, 0.70f, pan: 0.5f, tone: 0.12f);
            L(d, "B", THollow, 0.35f, pan: 0.2f, tone: 0.45f, cents: 6);
            L(d, "C", THollow, 0.35f, pan: 0.8f, tone: 0.45f, cents: 14);

            Filt(d, LowPass, 2000, res: 1.4f);
            Env(d, "A", 0.002f, 1.4f, 0.8f, 0.2f);

            Out(d, 0.22f);
        });

        // ------------------------------------------------------------------ Leads

        Add(Leads, "Solo Saw", d =>
        {
            L(d, "A", 4, 0.80f, pan: 0.5f, tone: 0.45f);
            // Key tracking 0.4 and filter envelope 0.3 are clamped to 0..1 and stored as they are.
            Filt(d, LowPass, 5000, res: 2f, keyTrack: 0.4f, env: 0.3f);
            ModEnv(d, 0.001f, 0.3f, 0.4f, 0.3f);

            Env(d, "A", 0.004f, 1.5f, 0.85f, 0.25f);
            Tail(d, chorus: 0f, delayTime: 0.24f, feedback: 0.32f, delayMix: 0.18f, reverbSize: 0.5f, reverbMix: 0.16f);
            Out(d, 0.24f);
        });

        Add(Leads, "Octave Lead", d =>
        {
            L(d, "A", 1, 0.70f, pan: 0.5f, tone: 0.5f);

            L(d, "B", 1, 0.40f, pan: 0.5f, tone: 0.6f, semis: 12, cents: 5);
            Filt(d, LowPass, 7000, res: 1.6f, keyTrack: 0.3f);

            Tail(d, chorus: 0f, delayTime: 0.28f, feedback: 0.36f, delayMix: 0.2f, reverbSize: 0.5f, reverbMix: 0.18f);
            Out(d, 0.239f);
        });

        Add(Leads, "Vowel Lead", d =>
        {
            L(d, "A", 6, 0.75f, pan: 0.5f, tone: 0.55f);
            Filt(d, BandPass, 1200f, res: 3f, keyTrack: 0.5f, env: 0.55f);
            ModEnv(d, 0.06f, 0.5f, 0.35f, 0.4f);

            Env(d, "A", 0.02f, 1.2f, 0.85f, 0.3f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.5f, reverbMix: 0.2f);
            Out(d, 0.90f);
        });

        Add(Leads, "Hard Sync Feel", d =>
        {
            L(d, "A", TPwmSweep, 0.7f, pan: 0.5f, tone: 0.7f);
            // This preset writes layers A and C only; layer B's controls stay at their BuildDevice
            // values.
            L(d, "C", 2, 0.35f, pan: 0.6f, tone: 0.8f, semis: 7);

            // keyTrack 0 and env 0 match Filt's defaults, so writing them out changes nothing
            // compared with leaving them off.
            Filt(d, HighPass, 260f, res: 0.7f, keyTrack: 0f, env: 0f);
            Env(d, "A", 0.002f, 0.9f, 0.7f, 0.2f);
            Tail(d, chorus: 0f, delayTime: 0.16f, feedback: 0.4f, delayMix: 0.22f, reverbSize: 0.5f, reverbMix: 0.2f);

            Out(d, 0.45f);
        });

        Add(Leads, "Whistle", d =>
        {
            // Layer A sits at semis 12 (0.75) and layer B at semis 24, which maps to exactly 1,
            // the top of the tune range.
            L(d, "A", 0, 0.70f, pan: 0.5f, tone: 0.1f, semis: 12);
            L(d, "B", 0, 0.20f, pan: 0.5f, tone: 0.1f, semis: 24, cents: 8);

            Env(d, "A", 0.06f, 1.5f, 0.9f, 0.4f);
            Filt(d, LowPass, 9000, res: 0.7f);

            Tail(d, chorus: 0f, delayTime: 0.34f, feedback: 0.42f, delayMix: 0.24f, reverbSize: 0.7f, reverbMix: 0.3f);
            Out(d, 0.261f);
        });

        Add(Leads, "Fat Unison Lead", d =>
        {
            L(d, "A", THyperSaw, 0.55f, pan: 0.2f, tone: 0.5f);
            L(d, "B", THyperSaw, 0.55f, pan: 0.8f, tone: 0.55f, cents: 15);
            L(d, "C", 8, 0.40f, pan: 0.5f, tone: 0.15f, semis: -12);

            Filt(d, LowPass, 6500, res: 1.8f, keyTrack: 0.35f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.5f, reverbMix: 0.2f);
            Out(d, 0.16f);
        });

        // ------------------------------------------------------------------ Textures

        Add(Textures, "Formant Field", d =>
        {
            L(d, "A", TFormant, 0.50f, pan: 0.2f, tone: 0.25f);
            Env(d, "A", 2.4f, 6.0f, 0.8f, 4.0f);

            L(d, "B", TFormant, 0.40f, pan: 0.8f, tone: 0.8f, cents: 23);
            Env(d, "B", 3.6f, 7.0f, 0.7f, 4.6f);

            Filt(d, BandPass, 900f, res: 2.6f);
            Tail(d, chorus: 0f, delayTime: 0.42f, feedback: 0.5f, delayMix: 0.26f, reverbSize: 0.95f, reverbMix: 0.5f);
            Out(d, 0.32f);
        });

        Add(Textures, "Detuned Drone", d =>
        {
            L(d, "A", THollow, 0.45f, pan: 0.15f, tone: 0.2f);
            L(d, "B", THollow, 0.40f, pan: 0.5f, tone: 0.35f, cents: 26);
            L(d, "C", THollow, 0.35f, pan: 0.85f, tone: 0.5f, cents: 44);

            Env(d, "A", 2f, 8f, 0.95f, 4f);
            Env(d, "B", 2.6f, 8f, 0.9f, 4.4f);
            Env(d, "C", 3.2f, 8f, 0.88f, 4.8f);

            Filt(d, LowPass, 3400, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.95f, reverbMix: 0.5f);
            Out(d, 0.11f);
        });

        Add(Textures, "Notch Sweep", d =>
        {
            L(d, "A", THyperSaw, 0.6f, pan: 0.5f, tone: 0.6f);

            // Notch at 1100 Hz maps to about 0.058, and res 4 maps to (4 - 0.5)/7.5 ≈ 0.467.
            Filt(d, Notch, 1100f, res: 4f, env: 0.8f);
            ModEnv(d, 1.6f, 5f, 0.3f, 3f);

            Env(d, "A", 1f, 6f, 0.85f, 3f);
            Tail(d, chorus: 0.4f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.85f, reverbMix: 0.4f);
            Out(d, 0.20f);
        });

        Add(Textures, "Bell Cloud", d =>
        {
            L(d, "A", TFmBell, 0.4f, pan: 0.25f, tone: 0.55f);
            // All three bell layers use sustain 0 with long decays of 4 to 6 seconds (0.33 to 0.5
            // on the 0..12 scale).
            Env(d, "A", 0.001f, 4f, 0f, 3f);

            L(d, "B", TFmBell, 0.32f, pan: 0.75f, tone: 0.75f, semis: 7, cents: 12);
            Env(d, "B", 0.001f, 5f, 0f, 3.6f);

            L(d, "C", TMetalBar, 0.22f, pan: 0.5f, tone: 0.85f, semis: 19);
            Env(d, "C", 0.001f, 6f, 0f, 4f);

            Tail(d, chorus: 0f, delayTime: 0.37f, feedback: 0.55f, delayMix: 0.3f, reverbSize: 0.95f, reverbMix: 0.5f);
            Out(d, 0.20f);
        });

        Add(Textures, "Low Rumble", d =>
        {
            // semis -24 maps to 0, the bottom of the -24..24 tune range.
            L(d, "A", 5, 0.55f, pan: 0.5f, tone: 0.2f, semis: -24);
            L(d, "B", 8, 0.45f, pan: 0.5f, tone: 0.1f, semis: -24, cents: 21);

            Env(d, "A", 1.4f, 8f, 0.9f, 4f);
            Env(d, "B", 2.2f, 8f, 0.9f, 4.4f);

            Filt(d, LowPass, 700, res: 1.4f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0f, reverbSize: 0.9f, reverbMix: 0.4f);
            Out(d, 0.14f);
        });

        Add(Textures, "High Shimmer", d =>
        {
            L(d, "A", TAdditive, 0.35f, pan: 0.3f, tone: 0.9f, semis: 24);
            Env(d, "A", 1.2f, 5f, 0.6f, 3.2f);

            L(d, "B", TMetallic, 0.25f, pan: 0.7f, tone: 0.95f, semis: 24, cents: 18);
            Env(d, "B", 2f, 6f, 0.5f, 3.6f);

            Filt(d, HighPass, 1200f, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.29f, feedback: 0.5f, delayMix: 0.3f, reverbSize: 0.95f, reverbMix: 0.5f);
            Out(d, 0.26f);
        });

        // ------------------------------------------------------------------ Hybrid

        Add(Hybrid, "Half Sampled", d =>
        {
            // Source 0.5 lies between the default 0 and Sampled (1).
            L(d, "A", 4, 0.75f, pan: 0.5f, tone: 0.5f, source: 0.5f);
            Env(d, "A", 0.002f, 3f, 0.5f, 0.5f);

            Filt(d, LowPass, 7000, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0, reverbSize: 0.5f, reverbMix: 0.2f);
            Out(d, 0.24f);
        });

        Add(Hybrid, "Piano And Pad", d =>
        {
            L(d, "A", 0, 0.80f, pan: 0.5f, tone: 0.55f, source: Sampled);
            Env(d, "A", 0.001f, 10f, 1f, 0.4f);

            L(d, "B", TDarkPad, 0.4f, pan: 0.6f, tone: 0.35f);
            Env(d, "B", 1.6f, 4f, 0.8f, 2.4f);

            Filt(d, LowPass, 6000, res: 0.7f);
            Tail(d, chorus: 0f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0, reverbSize: 0.75f, reverbMix: 0.32f);
            Out(d, 0.22f);
        });

        Add(Hybrid, "Sampled Low Split", d =>
        {
            L(d, "A", 0, 0.85f, pan: 0.5f, tone: 0.4f, source: Sampled);
            Env(d, "A", 0.001f, 10f, 1f, 0.4f);

            L(d, "C", THyperSaw, 0.5f, pan: 0.5f, tone: 0.6f);
            // Key 60 with a 4-semitone fade gives half = 2, so A covers 0..62 and C covers
            // 58..127, with "Key Fade" at 4/24 ≈ 0.167.
            Seam(d, lower: "A", upper: "C", key: 60, fadeSemis: 4);

            Filt(d, LowPass, 7500, res: 0.7f, keyTrack: 0.25f);
            Out(d, 0.22f);
        });

        Add(Hybrid, "Struck And Bowed", d =>
        {
            L(d, "A", 0, 0.70f, pan: 0.5f, tone: 0.5f, source: Sampled);
            Env(d, "A", 0.001f, 10f, 1f, 0.4f);

            L(d, "B", TVox, 0.40f, pan: 0.35f, tone: 0.45f, cents: 6);
            Vel(d, "B", 0f, 0.55f);
            Env(d, "B", 1.2f, 4f, 0.85f, 2f);
            // "Key Fade" is written as 0 here, because Fades always sets both fade controls.
            Fades(d, 0f, vel: 0.2f);

            Tail(d, chorus: 0.25f, delayTime: 0.19f, feedback: 0.30f, delayMix: 0, reverbSize: 0.7f, reverbMix: 0.3f);
            Out(d, 0.22f);
        });

        // Presets come back in definition order, which is also ascending id order.
        return bank;
    }

    #region Control writers

    /// <summary>
    /// Writes the seven per-layer controls by joining the layer name with a fixed suffix; every one
    /// of those component names must exist on the device, or Set throws. Tune maps -24..24
    /// semitones, so 0 → 0.5 and 7 → about 0.646. Detune maps 0..50 cents, so 11 → 0.22, and
    /// negative cents clamp to 0. Level, pan, tone and source are already 0..1 and are only
    /// clamped.
    /// </summary>
    internal static void L(Core.ChainDevice d, string layer, float wave, float level,
        float pan = 0.5f, float tone = 0.5f, float semis = 0f, float cents = 0f, float source = 0f)
    {
        Set(d, layer + " Wave", Norm(wave, 0, BankManagerModule.TableCount - 1));
        Set(d, layer + " Level", Math.Clamp(level, 0, 1));
        Set(d, layer + " Pan", Math.Clamp(pan, 0, 1));
        Set(d, layer + " Tone", Math.Clamp(tone, 0, 1));
        Set(d, layer + " Source", Math.Clamp(source, 0, 1));
        Set(d, layer + " Tune", Norm(semis, -24, 24));
        Set(d, layer + " Detune", Norm(cents, 0, 50));
    }

    /// <summary>
    /// Maps attack, decay and release linearly over 0..12 seconds, so 3 becomes 0.25 and anything
    /// above 12 clamps to 1. Sustain is a plain 0..1 level.
    /// </summary>
    internal static void Env(Core.ChainDevice d, string layer, float attack, float decay, float sustain, float release)
    {
        Set(d, layer + " Attack", Norm(attack, 0, 12));
        Set(d, layer + " Decay", Norm(decay, 0, 12));
        Set(d, layer + " Sustain", Math.Clamp(sustain, 0, 1));
        Set(d, layer + " Release", Norm(release, 0, 12));
    }

    /// <summary>
    /// Maps MIDI key numbers 0..127 to 0..1. Nothing checks that lo is at most hi; each bound is
    /// written on its own.
    /// </summary>
    internal static void Key(Core.ChainDevice d, string layer, float lo, float hi)
    {
        Set(d, layer + " Low Key", Norm(lo, 0, 127)); // 48/127 = 0.377952756
        Set(d, layer + " High Key", Norm(hi, 0, 127));
    }

    internal static void Seam(Core.ChainDevice d, string lower, string upper, float key, float fadeSemis)
    {
        // Takes half the fade width on each side of the split key; a negative fade counts as 0.
        float half = Math.Max(0f, fadeSemis) * 0.5f;
        // With no fade, the lower layer ends one key below the split: key 60 gives lower 0..59 and
        // upper 60..127. With a fade, the ranges overlap by fadeSemis keys around the split.
        Key(d, lower, 0, half > 0 ? key + half : key - 1); // exact pure cutoff has no crossfade
        Key(d, upper, half > 0 ? key - half : key, 127);
        // The full fade width (not the half) goes into the device-wide "Key Fade". A Fades call
        // made after Seam in the same lambda would overwrite it.
        Set(d, "Key Fade", Norm(fadeSemis, 0, 24));
    }

    /// <summary>
    /// Velocity bounds are treated as 0..1 values and only clamped. The ranges of different layers
    /// may overlap or touch.
    /// </summary>
    internal static void Vel(Core.ChainDevice d, string layer, float lo, float hi)
    {
        Set(d, layer + " Low Vel", Math.Clamp(lo, 0, 1));
        Set(d, layer + " High Vel", Math.Clamp(hi, 0, 1));
    }

    /// <summary>
    /// Writes both device-wide fade controls at once. Leaving an argument at its default 0 still
    /// overwrites that control, including a "Key Fade" set earlier by Seam.
    /// </summary>
    internal static void Fades(Core.ChainDevice d, float keySemis = 0f, float vel = 0f)
    {
        Set(d, "Key Fade", Norm(keySemis, 0, 24));
        Set(d, "Vel Fade", Math.Clamp(vel, 0, 1));
    }

    /// <summary>
    /// Device-wide filter. Cutoff maps linearly over 60..18000 Hz, so 9000 becomes 8940/17940 ≈
    /// 0.498, and values below 60 clamp to 0. Resonance maps over 0.5..8, so 0.7 becomes about
    /// 0.0267.
    /// </summary>
    internal static void Filt(Core.ChainDevice d, float kind, float hz, float res = 0.7f, float keyTrack = 0f, float env = 0f)
    {
        Set(d, "Filter Kind", kind);
        Set(d, "Cutoff", Norm(hz, 60, 18000));
        Set(d, "Resonance", Norm(res, 0.5f, 8f));
        Set(d, "Key Track", Math.Clamp(keyTrack, 0, 1));
        Set(d, "Filter Env", Math.Clamp(env, 0, 1));
    }

    /// <summary>
    /// Same 0..12 second scaling as Env, but it writes the single device-wide mod envelope rather
    /// than a layer's envelope.
    /// </summary>
    internal static void ModEnv(Core.ChainDevice d, float attack, float decay, float sustain, float release)
    {
        Set(d, "Mod Attack", Norm(attack, 0, 12));
        Set(d, "Mod Decay", Norm(decay, 0, 12));
        Set(d, "Mod Sustain", Math.Clamp(sustain, 0, 1));
        Set(d, "Mod Release", Norm(release, 0, 12));
    }

    /// <summary>
    /// All six effect values are only clamped to 0..1. delayTime is stored as given, not rescaled
    /// from seconds, so 0.19 stays 0.19.
    /// </summary>
    internal static void Tail(Core.ChainDevice d, float chorus = 0f, float delayTime = 0.19f,
        float feedback = 0.30f, float delayMix = 0f, float reverbSize = 0.5f, float reverbMix = 0.15f)
    {
        Set(d, "Chorus Mix", Math.Clamp(chorus, 0, 1));
        Set(d, "Delay Time", Math.Clamp(delayTime, 0, 1));
        Set(d, "Delay Feedback", Math.Clamp(feedback, 0, 1));
        Set(d, "Delay Mix", Math.Clamp(delayMix, 0, 1));
        Set(d, "Reverb Size", Math.Clamp(reverbSize, 0, 1));
        Set(d, "Reverb Mix", Math.Clamp(reverbMix, 0, 1));
    }

    internal static void Out(Core.ChainDevice d, float level)
    {
        // The output level is clamped to 0..1 and stored unchanged.
        Set(d, "Output Level", Math.Clamp(level, 0, 1));
    }

    /// <summary>
    /// Finds the first component whose Name matches exactly and sets its "value" parameter.
    /// Enumerable.First throws InvalidOperationException when nothing matches, so a misspelled
    /// control or an unknown layer name makes BuildAll fail. If two components shared a name, only
    /// the first would be written.
    /// </summary>
    static void Set(Core.ChainDevice device, string component, float value)
    {
        var module = device.Components.First(c => c.Name == component);
        module.Params["value"] = value;
    }

    /// <summary>
    /// Linear map from [min, max] to [0, 1], clamped at both ends. For example, Norm(12, -24, 24) =
    /// 36/48 = 0.75, and Norm(30, 0, 24) clamps to 1.
    /// </summary>
    static float Norm(float value, float min, float max) => Math.Clamp((value - min) / (max - min), 0f, 1f);

    #endregion

    #region Builder

    /// <summary>
    /// The index is written as 12 lowercase hex digits after a fixed prefix: index 1 ends in
    /// 000000000001 and index 26 ends in 00000000001a.
    /// </summary>
    static Guid NextId(int index) => Guid.Parse($"a1a10000-3000-4000-8000-{index:x12}");

    /// <summary>
    /// Each preset gets its own fresh device, so values written for one preset cannot carry over
    /// into the next. The lambda must run before CaptureValues so the captured values include its
    /// writes, and the target type is resolved from that same device.
    /// </summary>
    static Core.Preset Build(Guid id, string folder, string name, Action<Core.ChainDevice> tune)
    {
        var device = BankManagerModule.BuildDevice();
        tune(device);
        return new Core.Preset
        {
            Id = id, Name = name, Category = folder,
            TargetTypeId = Core.PresetMath.ResolveTargetTypeId(device),
            Values = Core.PresetMath.CaptureValues(device)
        };
    }

    #endregion
}
