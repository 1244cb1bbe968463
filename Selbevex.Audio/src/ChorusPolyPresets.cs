using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio
{
    /// <summary>
    /// Factory presets for the ChorusPoly device: Init is the device default, the rest
    /// tune its dials into classic polysynth sounds.
    /// </summary>
    public static class ChorusPolyPresets
    {
        /// <summary>
        /// Every entry builds its own fresh device. The ids are fixed literals, so repeated calls
        /// give the same ids.
        /// </summary>
        public static List<Selbevex.Core.Preset> BuildAll() => new()
        {
            Build(Guid.Parse("c0075000-3000-4000-8000-000000000001"), "Init", TuneInit),
            Build(Guid.Parse("c0075000-3000-4000-8000-000000000002"), "Lush Pad", TuneLushPad),
            Build(Guid.Parse("c0075000-3000-4000-8000-000000000003"), "Juno Strings", TuneJunoStrings),
            Build(Guid.Parse("c0075000-3000-4000-8000-000000000004"), "Poly Brass", TunePolyBrass),
            Build(Guid.Parse("c0075000-3000-4000-8000-000000000005"), "PWM Bass", TunePwmBass),
            Build(Guid.Parse("c0075000-3000-4000-8000-000000000006"), "Glassy Sweep", TuneGlassySweep),
        };

        /// <summary>
        /// Values are captured after tune runs, so a preset holds the device defaults plus whatever
        /// its tune changed. TuneInit therefore captures the defaults as they are.
        /// </summary>
        static Selbevex.Core.Preset Build(Guid id, string name, Action<ChainDevice> tune)
        {
            var device = ChorusPolyModule.BuildDevice();
            tune(device);
            return new Selbevex.Core.Preset { Id = id, Name = name,
                TargetTypeId = Selbevex.Core.PresetMath.ResolveTargetTypeId(device),
                Values = Selbevex.Core.PresetMath.CaptureValues(device) };
        }

        /// <summary>
        /// First throws InvalidOperationException when no component has this name, so renaming a
        /// dial in ChorusPolyModule.Build breaks BuildAll. If names repeat, only the first match is
        /// set.
        /// </summary>
        static ModuleInstance C(ChainDevice device, string name) => device.Components.First(c => c.Name == name);

        // Knob names are the component names ChorusPolyModule.Build gives its dials.
        static void Dial(ChainDevice device, string name, float value) => C(device, name).Params["value"] = value;

        static void Wave(ChainDevice device, float value) => Dial(device, "Wave", value);
        /// <summary>
        /// This is the inverse of the cutoff wire's 20..12000 Hz scale. For example, 2600 Hz gives
        /// 2580 / 11980 ≈ 0.215. Values out of range clamp to the dial ends.
        /// </summary>
        static void CutoffHz(ChainDevice device, float hz) => Dial(device, "Filter Cutoff", Math.Clamp((hz - 20f) / (12000f - 20f), 0f, 1f));
        /// <summary>
        /// Inverts the 0.5..6 resonance scale: Q 1.0 gives 0.5 / 5.5 ≈ 0.091.
        /// </summary>
        static void ResonanceQ(ChainDevice device, float q) => Dial(device, "Filter Resonance", Math.Clamp((q - 0.5f) / (6f - 0.5f), 0f, 1f));
        /// <summary>
        /// Inverts the 0..0.4 drive scale: 0.12 gives 0.3.
        /// </summary>
        static void DriveAmount(ChainDevice device, float drive) => Dial(device, "Filter Drive", Math.Clamp(drive / 0.4f, 0f, 1f));
        /// <summary>
        /// Inverts the 0.05..8 Hz rate scale: 1.6 Hz gives 1.55 / 7.95 ≈ 0.195.
        /// </summary>
        static void LfoRateHz(ChainDevice device, float hz) => Dial(device, "LFO Rate", Math.Clamp((hz - 0.05f) / (8f - 0.05f), 0f, 1f));
        /// <summary>
        /// Times are in seconds and are divided by the 8 s wire maximum, so 1.4 s gives 0.175.
        /// These are not clamped, so times must stay within 0..8 s to keep the dials within 0..1.
        /// Sustain is already a 0..1 level.
        /// </summary>
        static void AmpEnv(ChainDevice device, float a, float d, float s, float r)
        {
            Dial(device, "Amp Attack", a / 8f);
            Dial(device, "Amp Decay", d / 8f);
            Dial(device, "Amp Sustain", s);
            Dial(device, "Amp Release", r / 8f);
        }

        // ---------------------------------------------------------------- Tunes ----

        // Init leaves the device at its defaults.
        static void TuneInit(ChainDevice device) { }

        // Lush Pad: pulse, slow LFO->PWM, light sub, FC 2.6 kHz,
        // slow 1.4 s attack + 2.4 s release, full chorus mix with deep depth.
        static void TuneLushPad(ChainDevice device)
        {
            Wave(device, 1f);
            Dial(device, "PW", 0.5f);
            Dial(device, "LFO->PWM Depth", 0.55f);
            LfoRateHz(device, 0.28f);
            Dial(device, "Sub Level", 0.25f);
            CutoffHz(device, 2600f);
            ResonanceQ(device, 1.0f);
            DriveAmount(device, 0.02f);
            Dial(device, "Filter Env Amount", 0.15f);
            AmpEnv(device, 1.4f, 1.1f, 0.85f, 2.4f);
            Dial(device, "Chorus Mix", 1.0f);
            Dial(device, "Chorus Depth", 0.85f);
            Dial(device, "Output Level", 0.662f);
        }

        // Juno Strings: saw, subtle LFO->PWM, half sub,
        // FC 3.4 kHz, soft 0.35 s attack, heavy chorus.
        static void TuneJunoStrings(ChainDevice device)
        {
            // PW is not set, so it stays at the fresh device's default of 0.5.
            Wave(device, 0f);
            Dial(device, "LFO->PWM Depth", 0.06f);
            LfoRateHz(device, 0.35f);
            Dial(device, "Sub Level", 0.50f);
            CutoffHz(device, 3400f);
            ResonanceQ(device, 0.8f);
            DriveAmount(device, 0.03f);
            Dial(device, "Filter Env Amount", 0.2f);
            AmpEnv(device, 0.35f, 0.5f, 0.8f, 0.9f);
            Dial(device, "Chorus Mix", 0.9f);
            Dial(device, "Chorus Depth", 0.60f);
            Dial(device, "Output Level", 0.226f);
        }

        // Poly Brass: saw, fast 40 ms attack with the filter envelope punching open
        // (env amt 0.6), a touch of drive and resonance, lighter chorus.
        static void TunePolyBrass(ChainDevice device)
        {
            Wave(device, 0f);
            // A depth of 0 removes the LFO from the position. The LFO rate is left at its default.
            Dial(device, "LFO->PWM Depth", 0.0f);
            Dial(device, "Sub Level", 0.2f);
            CutoffHz(device, 1900f);
            ResonanceQ(device, 3.2f);
            DriveAmount(device, 0.12f);
            Dial(device, "Filter Env Amount", 0.6f);
            AmpEnv(device, 0.04f, 0.25f, 0.65f, 0.22f);
            Dial(device, "Chorus Mix", 0.75f);
            Dial(device, "Chorus Depth", 0.40f);
            Dial(device, "Output Level", 0.29f);
        }

        // PWM Bass: pulse, PWM at 1.6 Hz, strong sub, dark cutoff
        // 900 Hz, plucked 5 ms attack + 0.2 s decay, restrained chorus.
        static void TunePwmBass(ChainDevice device)
        {
            Wave(device, 1f);
            Dial(device, "PW", 0.4f);
            Dial(device, "LFO->PWM Depth", 0.4f);
            LfoRateHz(device, 1.6f);
            Dial(device, "Sub Level", 0.85f);
            CutoffHz(device, 900f);
            ResonanceQ(device, 1.6f);
            DriveAmount(device, 0.08f);
            Dial(device, "Filter Env Amount", 0.45f);
            AmpEnv(device, 0.005f, 0.2f, 0.35f, 0.15f);
            Dial(device, "Chorus Mix", 0.65f);
            Dial(device, "Chorus Depth", 0.30f);
            Dial(device, "Output Level", 0.30f);
        }

        // Glassy Sweep: pulse, narrow 0.3 PW with fast 4.5 Hz LFO->PWM, faint
        // sub, high resonance (4.0) with a strong filter envelope, heavy chorus.
        static void TuneGlassySweep(ChainDevice device)
        {
            Wave(device, 1f);
            Dial(device, "PW", 0.3f);
            Dial(device, "LFO->PWM Depth", 0.3f);
            LfoRateHz(device, 4.5f);
            Dial(device, "Sub Level", 0.10f);
            CutoffHz(device, 1500f);
            ResonanceQ(device, 4.0f);
            DriveAmount(device, 0.2f);
            Dial(device, "Filter Env Amount", 0.75f);
            AmpEnv(device, 0.01f, 0.35f, 0.4f, 0.35f);
            Dial(device, "Chorus Mix", 0.8f);
            Dial(device, "Chorus Depth", 0.55f);
            Dial(device, "Output Level", 0.421f);
        }
    }
}
