/*
 * Builds the factory preset bank for the Rat 030 device. BuildAll registers each preset through a
 * local Add, which bumps a shared counter, turns it into a fixed Guid with NextId, and hands a
 * tuning lambda to Build. Build makes a fresh default device, lets the lambda write parameter
 * values by component name, and captures the result as a Preset. The setters take musical units
 * such as Hz, beats or semitones and pass them with their range to Rat030Module.Norm, or clamp
 * plain 0 to 1 amounts. Selector choices like waveform, drive character and warp mode are written
 * as raw indices.
 */
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

public static class Rat030Presets
{
    /// <summary>
    /// These strings become each Preset's Category. Presets appear in the bank in the order of the
    /// Add calls below.
    /// </summary>
    private const string Basics    = "Basics";
    private const string Acid      = "Acid";
    private const string Deep      = "Deep & Sub";
    private const string Squares   = "Squares";
    private const string Driven    = "Driven";
    private const string Delayed   = "Delayed";
    private const string Odd       = "Odd";

    /// <summary>
    /// Raw selector indices, written unchanged. Saw and Warm are both 0 but go to different
    /// components, Waveform and Drive Character. A preset that never calls Warp keeps the device's
    /// default warp mode.
    /// </summary>
    private const float Saw    = 0f;
    private const float Square = 1f;
    private const float Warm   = 0f;
    private const float Crunch = 1f;
    private const float Fuzz   = 2f;
    private const float WarpBend  = 1f;
    private const float WarpSync  = 2f;
    private const float WarpFold  = 3f;

    /// <summary>
    /// Returns a new list on each call. Ids are stable between calls because the counter is local,
    /// but each id depends on the preset's position. Inserting or removing a preset shifts the id
    /// of every preset after it.
    /// </summary>
    public static List<Preset> BuildAll()
    {
        List<Preset> bank = [];
        // The counter is pre-incremented, so the first preset, Init, gets index 1 and the Guid
        // ending 000000000001.
        int id = 0;
        void Add(string folder, string name, Action<ChainDevice> tune)
            => bank.Add(Build(NextId(++id), folder, name, tune));

        // The no-op lambda captures the device defaults exactly as Rat030Module builds them.
        Add(Basics, "Init", _ => { });
        Add(Basics, "Factory Saw",    d => { Wave(d, Saw);    Knobs(d, 500, .5f, .5f, .5f, .5f); });
        Add(Basics, "Factory Square", d => { Wave(d, Square); Knobs(d, 500, .5f, .5f, .5f, .5f); });
        Add(Basics, "Open Saw",       d => { Wave(d, Saw);    Knobs(d, 6000, 0, 0, .3f, .3f); });

        Add(Acid, "Classic Acid",   d => { Wave(d, Saw); Knobs(d, 420, .75f, .65f, .45f, .7f); });
        Add(Acid, "Squelch",        d => { Wave(d, Saw); Knobs(d, 300, .9f, .8f, .3f, .8f); });
        Add(Acid, "Long Sweep",     d => { Wave(d, Saw); Knobs(d, 250, .85f, .9f, 1.2f, .6f); });
        Add(Acid, "Short Bite",     d => { Wave(d, Saw); Knobs(d, 2000, .9f, 1f, .2f, .9f); });
        Add(Acid, "Resonant Peak",  d => { Wave(d, Saw); Knobs(d, 800, 1f, .4f, .6f, .5f); });
        Add(Acid, "Mid Acid",       d => { Wave(d, Saw); Knobs(d, 1200, .6f, .5f, .5f, .6f); });
        Add(Acid, "Accent Wow",     d => { Wave(d, Saw); Knobs(d, 350, .85f, .4f, .7f, 1f); });
        Add(Acid, "Slow Slides",    d => { Wave(d, Saw); Knobs(d, 700, .7f, .4f, 1.4f, .2f); Slide(d, .25f); });
        Add(Acid, "Snap Slides",    d => { Wave(d, Saw); Knobs(d, 550, .9f, .55f, .25f, .7f); Slide(d, .03f); });
        Add(Acid, "Bright Acid",    d => { Wave(d, Saw); Knobs(d, 6000, .75f, .15f, 1.4f, .5f); });
        Add(Acid, "Wet Acid",       d => { Wave(d, Saw); Knobs(d, 400, .8f, .7f, .5f, .7f); Delay(d, .375f, .45f, .35f); });
        // Tune(-2) is the bottom of the Tuning range passed to Norm, which is -2 to 2 semitones.
        Add(Acid, "Detuned Acid",   d => { Wave(d, Square); Tune(d, -2); Knobs(d, 150, .8f, .3f, 1, .2f); Out(d, .365f); });

        Add(Deep, "Deep Bass",   d => { Wave(d, Saw); Knobs(d, 150, .3f, .3f, .6f, .4f); Out(d, .45f); });
        Add(Deep, "Sub Square",  d => { Wave(d, Square); Knobs(d, 130, .45f, .4f, .35f, .45f); Out(d, .5296f); });
        Add(Deep, "Dark Pluck",  d => { Wave(d, Saw); Knobs(d, 200, .5f, .5f, .25f, .5f); });
        Add(Deep, "Rubber",      d => { Wave(d, Square); Knobs(d, 200, .9f, .7f, .2f, .8f); });
        Add(Deep, "Low Drone",   d => { Wave(d, Square); Knobs(d, 150, .6f, 0, 2f, .2f); Delay(d, 1f, .5f, .3f); Out(d, .84f); });
        Add(Deep, "Round Bass",  d => { Wave(d, Square); Knobs(d, 180, .35f, .2f, 1.1f, .2f); });
        Add(Deep, "Octave Down", d => { Wave(d, Saw); Tune(d, -2); Knobs(d, 220, .45f, .4f, .6f, .5f); });
        Add(Deep, "Soft Sub",    d => { Wave(d, Square); Knobs(d, 100, 0, .05f, 1f, .2f); Noise(d, .1f, pink: true); Out(d, .7f); });

        Add(Squares, "Square Acid",    d => { Wave(d, Square); Knobs(d, 450, .75f, .65f, .45f, .7f); Out(d, .364f); });
        Add(Squares, "Hollow",         d => { Wave(d, Square); Knobs(d, 1300, .9f, 0, .3f, .1f); });
        Add(Squares, "Square Squelch", d => { Wave(d, Square); Knobs(d, 250, 1f, .8f, .35f, .7f); });
        Add(Squares, "Clarinet",       d => { Wave(d, Square); Knobs(d, 1800, .15f, .1f, 1f, .2f); });
        Add(Squares, "Square Sweep",   d => { Wave(d, Square); Knobs(d, 200, .6f, 1f, 1.5f, .5f); Out(d, .369f); });
        Add(Squares, "Bent Square",    d => { Wave(d, Square); Warp(d, WarpBend, .5f); Knobs(d, 700, .6f, .5f, .45f, .6f); Out(d, .36f); });
        Add(Squares, "Square Slides",  d => { Wave(d, Square); Knobs(d, 350, .85f, .45f, 2f, .2f); Slide(d, .25f); Out(d, .362f); });

        Add(Driven, "Warm Drive",      d => { Wave(d, Saw); Knobs(d, 500, .7f, .6f, .45f, .7f); Drive(d, Warm, .5f); Out(d, .3f); });
        Add(Driven, "Crunch Acid",     d => { Wave(d, Saw); Knobs(d, 900, .5f, .5f, .9f, .6f); Drive(d, Crunch, .9f); Out(d, .28f); });
        Add(Driven, "Fuzz Acid",       d => { Wave(d, Saw); Knobs(d, 3500, .6f, .5f, 1.2f, .7f); Drive(d, Fuzz, 1f); Out(d, .25f); });
        Add(Driven, "Distorted Square",d => { Wave(d, Square); Knobs(d, 350, .6f, .5f, .5f, .6f); Drive(d, Crunch, .9f); Out(d, .258f); });
        Add(Driven, "Overdriven Sub",  d => { Wave(d, Saw); Knobs(d, 160, .3f, .2f, .7f, .4f); Drive(d, Warm, .8f); Out(d, .35f); });
        Add(Driven, "Screaming Peak",  d => { Wave(d, Saw); Knobs(d, 700, 1f, .6f, .4f, .9f); Drive(d, Fuzz, 1f); Out(d, .2f); });
        Add(Driven, "Folded",          d => { Wave(d, Saw); Warp(d, WarpFold, .55f); Knobs(d, 900, .5f, .4f, .5f, .5f); Drive(d, Warm, .3f); Out(d, .3f); });
        Add(Driven, "Dirty Delay",     d => { Wave(d, Saw); Knobs(d, 450, .75f, .6f, .4f, .7f); Drive(d, Crunch, .6f); Delay(d, .75f, .5f, .4f); Out(d, .25f); });

        Add(Delayed, "Dotted Eighth", d => { Wave(d, Saw); Knobs(d, 500, .7f, .6f, .4f, .6f); Delay(d, .75f, .55f, .45f); });
        Add(Delayed, "Sixteenth Slap",d => { Wave(d, Saw); Knobs(d, 700, .6f, .5f, .3f, .6f); Delay(d, .25f, .3f, .35f); });
        Add(Delayed, "Long Tail",     d => { Wave(d, Saw); Knobs(d, 400, .8f, .7f, .5f, .7f); Delay(d, .5f, .85f, .5f); Out(d, .3f); });
        Add(Delayed, "Square Echo",   d => { Wave(d, Square); Knobs(d, 450, .65f, .5f, .45f, .6f); Delay(d, .375f, .5f, .4f); Out(d, .369f); });
        Add(Delayed, "Deep Echo",     d => { Wave(d, Saw); Knobs(d, 200, .4f, .35f, .6f, .4f); Delay(d, 1f, .6f, .4f); });
        Add(Delayed, "Dub Rat",       d => { Wave(d, Saw); Knobs(d, 300, .55f, .45f, .7f, .5f); Delay(d, .75f, .8f, .6f); Out(d, .3f); });
        Add(Delayed, "Slapback Slides",d=> { Wave(d, Saw); Knobs(d, 550, .7f, .6f, .4f, .6f); Slide(d, .15f); Delay(d, .125f, .2f, .4f); });

        Add(Odd, "Sync Lead",     d => { Wave(d, Saw); Warp(d, WarpSync, .6f); Knobs(d, 3000, .4f, .5f, .5f, .6f); Tune(d, 2); });
        Add(Odd, "Clicky",        d => { Wave(d, Square); Knobs(d, 500, .25f, 1, .2f, .75f); Click(d, .55f, 6000); Out(d, .371f); });
        Add(Odd, "Breathy",       d => { Wave(d, Saw); Knobs(d, 2000, .4f, .3f, 1.2f, .4f); Noise(d, .6f); });
        Add(Odd, "Self Oscillating", d => { Wave(d, Square); Knobs(d, 300, 1f, .9f, 1.2f, .3f); Out(d, .3f); });
        Add(Odd, "Tom Rat",       d => { Wave(d, Saw); Knobs(d, 80, .8f, 1f, .25f, .2f); });
        Add(Odd, "Velocity Rat",  d => { Wave(d, Saw); Knobs(d, 300, .6f, .5f, .6f, .3f); Velocity(d, .8f); });

        return bank;
    }

    // ---- Internals -----------------------------------------------------------

    private static Guid NextId(int index) => Guid.Parse($"0303ac1d-3000-4000-8000-{index:x12}");

    /// <summary>
    /// Each preset starts from its own new device, so settings from one lambda cannot carry into
    /// the next. Values are captured only after tune has run.
    /// </summary>
    private static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune)
    {
        ChainDevice work = Rat030Module.BuildDevice();
        tune(work);
        return new Preset
        {
            Id = id, Name = name, Category = folder,
            TargetTypeId = PresetMath.ResolveTargetTypeId(work),
            Values = PresetMath.CaptureValues(work)
        };
    }

    /// <summary>
    /// Matches the first component whose Name equals the given string exactly, with case-sensitive
    /// comparison. If no component has that name, LINQ's First throws InvalidOperationException, so
    /// a misspelt name fails the whole bank build.
    /// </summary>
    private static ModuleInstance C(ChainDevice device, string name)
        => device.Components.First(c => c.Name == name);

    /// <summary>
    /// Every component stores its setting under the "value" key. The layout in Rat030Ui binds its
    /// dials to the same key.
    /// </summary>
    private static void Set(ChainDevice device, string name, float value)
        => C(device, name).Params["value"] = value;

    private static float Norm(float value, float min, float max) => Rat030Module.Norm(value, min, max);

    // --- Layer setters, each one named for what the hardware would call it ---

    private static void Wave(ChainDevice d, float wave) => Set(d, "Waveform", wave);
    private static void Tune(ChainDevice d, float semis) => Set(d, "Tuning", Norm(semis, -2f, 2f));

    /// <summary>
    /// Cutoff and decay go through Norm, with 80 to 6000 Hz and .2 to 2 as their ranges. Resonance,
    /// env mod and accent are already 0 to 1 amounts and are only clamped. Open Saw's 6000 sits at
    /// the top of the cutoff range and Tom Rat's 80 at the bottom.
    /// </summary>
    private static void Knobs(ChainDevice d, float cutoffHz, float resonance, float envMod, float decay, float accent)
    {
        Set(d, "Cut Off Freq", Norm(cutoffHz, 80f, 6000f));
        Set(d, "Resonance", Math.Clamp(resonance, 0f, 1f));
        Set(d, "Env Mod", Math.Clamp(envMod, 0f, 1f));
        Set(d, "Decay", Norm(decay, .2f, 2f));
        Set(d, "Accent", Math.Clamp(accent, 0f, 1f));
    }

    /// <summary>
    /// Slide time is in seconds, from .03 to .3. Snap Slides uses the minimum and Slow Slides uses
    /// .25.
    /// </summary>
    private static void Slide(ChainDevice d, float seconds) => Set(d, "Slide Time", Norm(seconds, .03f, .3f));
    /// <summary>
    /// Amount is clamped to 0 to 1. Character is the raw Warm, Crunch or Fuzz index and is not
    /// clamped.
    /// </summary>
    private static void Drive(ChainDevice d, float character, float amount)
    {
        Set(d, "Drive", Math.Clamp(amount, 0f, 1f));
        Set(d, "Drive Character", character);
    }
    /// <summary>
    /// Delay time is in beats, from .125 to 1, so .75 gives Dotted Eighth its dotted-eighth echo.
    /// Feedback goes to Norm with a top of .9, which means Long Tail's .85 is near the maximum. Mix
    /// is only clamped.
    /// </summary>
    private static void Delay(ChainDevice d, float beats, float feedback, float mix)
    {
        Set(d, "Delay Time", Norm(beats, .125f, 1f));
        Set(d, "Delay Feedback", Norm(feedback, 0f, .9f));
        Set(d, "Delay Mix", Math.Clamp(mix, 0f, 1f));
    }
    /// <summary>
    /// Mode is one of the Warp constants, written as is. Amount is clamped.
    /// </summary>
    private static void Warp(ChainDevice d, float mode, float amount)
    {
        Set(d, "Warp Mode", mode);
        Set(d, "Warp Amount", Math.Clamp(amount, 0f, 1f));
    }
    /// <summary>
    /// The pink flag is stored as 1 and white as 0, because the parameter holds only a float.
    /// </summary>
    private static void Noise(ChainDevice d, float level, bool pink = false)
    {
        Set(d, "Noise Level", Math.Clamp(level, 0f, 1f));
        Set(d, "Noise Type", pink ? 1f : 0f);
    }
    /// <summary>
    /// Click tone is in Hz, from 200 to 6000. Clicky's 6000 is the top of that range.
    /// </summary>
    private static void Click(ChainDevice d, float level, float toneHz)
    {
        Set(d, "Click Level", Math.Clamp(level, 0f, 1f));
        Set(d, "Click Tone", Norm(toneHz, 200f, 6000f));
    }
    private static void Velocity(ChainDevice d, float depth) => Set(d, "Velocity", Math.Clamp(depth, 0f, 1f));
    /// <summary>
    /// Output level is written as a clamped 0 to 1 value without Norm. Louder or driven presets
    /// lower it, for example Screaming Peak to .2.
    /// </summary>
    private static void Out(ChainDevice d, float level) => Set(d, "Output Level", Math.Clamp(level, 0f, 1f));
}
