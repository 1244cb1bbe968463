/*
 * Builds the factory preset bank for the Freyja module, one Preset per Add call in BuildAll. Each
 * Add hands a tuning lambda to Build, which makes a fresh device from FreyjaModule.BuildDevice,
 * lets the lambda write parameter values onto it, and then snapshots the target type id and all
 * values through PresetMath. The tuning helpers take readable units such as hertz, seconds or
 * levels, and turn them into stored values in one of two ways: they clamp the value to 0..1, or
 * they pass it through FreyjaModule.Norm over a fixed range. They write the result through Set,
 * which finds a component by name. Preset ids come from each preset's position in the call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

// Factory preset bank for Freyja.
public static class FreyjaPresets {
    /// <summary>
    /// Folder names become each preset's Category, so presets sharing a constant are grouped
    /// together; Motion's text differs from its identifier.
    /// </summary>
    private const string Basics = "Basics";
    private const string PadFolder = "Pad";
    private const string StringsFolder = "Strings";
    private const string BrassFolder = "Brass";
    private const string BassFolder = "Bass";
    private const string KeysFolder = "Keys";
    private const string PluckFolder = "Pluck";
    private const string LeadFolder = "Lead";
    private const string Motion = "Sweeps & FX";

    // Discrete parameter encodings.
    private const float Sixteen = 0f;              // Range: 16' / 8' / 4'.
    /// <summary>
    /// Discrete codes are written verbatim without Clamp or Norm, so the stored value is the index
    /// itself; for example, range: Four stores 2 into "Range".
    /// </summary>
    private const float Eight = 1f;
    private const float Four = 2f;
    /// <summary>
    /// PWM Source codes. Dco defaults to PwmLfo, so every Dco call resets the source unless another
    /// code is passed.
    /// </summary>
    private const float PwmLfo = 0f;               // PWM Source.
    private const float PwmManual = 1f;
    private const float PwmEnv = 2f;
    /// <summary>
    /// VCA modes. Only Organ calls Vca, so every other preset keeps whatever VCA value BuildDevice
    /// gives the device.
    /// </summary>
    private const float VcaEnv = 0f;               // VCA.
    private const float VcaGate = 1f;
    /// <summary>
    /// Chorus modes, written into "Chorus" by the Chorus helper alongside a separate depth value.
    /// </summary>
    private const float ChorusOff = 0f;            // Chorus.
    private const float ChorusOne = 1f;           // Chorus I.
    private const float ChorusTwo = 2f;           // Chorus II.
    /// <summary>
    /// LFO wave codes. The Lfo helper defaults to LfoTriangle when no wave is passed.
    /// </summary>
    private const float LfoSine = 0f;              // LFO Wave.
    private const float LfoTriangle = 1f;
    private const float LfoSquare = 3f;
    private const float LfoSampleHold = 4f;

    /// <summary>
    /// Builds every preset anew on each call and returns a new list, so callers may change the
    /// result without touching later calls.
    /// </summary>
    public static List<Preset> BuildAll() {
        var bank = new List<Preset>();
        // The counter is pre-incremented inside Add, so the first preset, Init, gets index 1
        // rather than 0.
        var id = 0;
        // This local function captures bank and id, so the order of the Add calls below fixes each
        // preset's id. Inserting a preset shifts the id of every preset after it.
        void Add(string folder, string name, Action<ChainDevice> tune) => bank.Add(Build(NextId(++id), folder, name, tune));

        // The no-op lambda leaves the probe untouched, so Init captures exactly the defaults from
        // BuildDevice.
        Add(Basics, "Init", _ => { });
        // Reading a call: Vcf(d, 2500, 0.15f, 0.35f) means a 2500 Hz cutoff over 20..12000,
        // resonance 0.15, and envelope amount 0.35 on a -1..1 scale. Env takes attack, decay,
        // sustain and release, with times in seconds over 0..10. Saw Poly never calls Out, so its
        // Volume stays at the device default.
        Add(Basics, "Saw Poly", d => { Dco(d, saw: 1f); Vcf(d, 2500, 0.15f, 0.35f, keyFollow: 0.4f); Env(d, 0.01f, 0.7f, 0.75f, 0.5f); Chorus(d, ChorusOne, 0.5f); });
        Add(Basics, "Pulse Poly", d => { Dco(d, pulse: 1f, pw: 0.4f, pwm: 0.25f); Vcf(d, 2200, 0.2f, 0.3f, keyFollow: 0.4f); Env(d, 0.02f, 0.8f, 0.7f, 0.5f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.252f); });
        // No keyFollow is passed here, so Vcf writes its default of 0.35.
        Add(Basics, "Full Mix", d => { Dco(d, saw: 0.8f, pulse: 0.7f, sub: 0.5f, pw: 0.35f); Noise(d, 0.12f); Vcf(d, 1800, 0.25f, 0.4f); Env(d, 0.02f, 0.9f, 0.7f, 0.6f); Chorus(d, ChorusTwo, 0.5f); Out(d, 0.2f); });

        // Lfo(d, 0.8f, 1.2f) is positional (rate in Hz, then delay in seconds), and the wave falls
        // back to triangle.
        Add(PadFolder, "Lush Pad", d => { Dco(d, saw: 0.75f, pulse: 0.55f, sub: 0.35f, pw: 0.45f, pwm: 0.3f); Vcf(d, 1400, 0.2f, 0.35f, keyFollow: 0.3f); Env(d, 0.9f, 2f, 0.8f, 1.8f); Lfo(d, 0.8f, 1.2f); Chorus(d, ChorusTwo, 0.6f); Drift(d, 0.55f); });
        Add(PadFolder, "Warm Pad", d => { Dco(d, saw: 0.7f, sub: 0.55f, pw: 0.5f); Vcf(d, 900, 0.15f, 0.25f, keyFollow: 0.25f); Env(d, 1.4f, 2.5f, 0.85f, 2.2f); Chorus(d, ChorusOne, 0.5f); Drift(d, 0.5f); });
        Add(PadFolder, "Glass Pad", d => { Dco(d, pulse: 0.9f, pw: 0.2f, pwm: 0.4f, range: Four); HighPass(d, 2); Vcf(d, 5000, 0.3f, 0.2f, keyFollow: 0.5f); Env(d, 1.2f, 2f, 0.8f, 2.5f); Lfo(d, 0.5f, 0.8f); Chorus(d, ChorusTwo, 0.75f); Out(d, 0.3f); });
        Add(PadFolder, "Slow Sweep", d => { Dco(d, saw: 0.85f, sub: 0.3f); Vcf(d, 300, 0.45f, 0.9f, keyFollow: 0.2f); Env(d, 2.5f, 4f, 0.6f, 3f); Chorus(d, ChorusTwo, 0.5f); Drift(d, 0.4f); });
        // The negative envelope amount -0.3 sits below the midpoint of Vcf's -1..1 range. Sixteen
        // stores 0 into "Range".
        Add(PadFolder, "Dark Pad", d => { Dco(d, saw: 0.6f, sub: 0.8f, pw: 0.5f, range: Sixteen); Vcf(d, 600, 0.2f, -0.3f, keyFollow: 0.15f); Env(d, 1.6f, 3f, 0.75f, 2.5f); Chorus(d, ChorusOne, 0.35f); Out(d, 0.22f); });
        Add(PadFolder, "Breath Pad", d => { Dco(d, saw: 0.45f, pulse: 0.3f); Noise(d, 0.45f); HighPass(d, 1); Vcf(d, 2200, 0.25f, 0.3f); Env(d, 1.8f, 2.5f, 0.7f, 2.2f); Chorus(d, ChorusTwo, 0.8f); });
        Add(PadFolder, "Octave Pad", d => { Dco(d, saw: 0.7f, pulse: 0.35f, sub: 0.7f, pw: 0.3f); Vcf(d, 1600, 0.15f, 0.3f, keyFollow: 0.45f); Env(d, 0.7f, 1.8f, 0.85f, 1.6f); Chorus(d, ChorusOne, 0.5f); Drift(d, 0.65f); Out(d, 0.2f); });
        // PwmManual replaces the default LFO source for the pulse-width modulation amount of 0.1.
        Add(PadFolder, "Hollow Pad", d => { Dco(d, pulse: 0.95f, pw: 0.12f, pwm: 0.1f, pwmSource: PwmManual); Vcf(d, 1200, 0.35f, 0.25f, keyFollow: 0.3f); Env(d, 1.1f, 2.2f, 0.8f, 2f); Chorus(d, ChorusTwo, 0.5f); Out(d, 0.251f); });
        // An envelope amount of 0 lands at the midpoint of the bipolar range. A sustain of 1 is
        // the top of the clamped level range.
        Add(PadFolder, "Chorus Wash", d => { Dco(d, saw: 0.8f, pulse: 0.6f, pw: 0.5f); Vcf(d, 3200, 0.1f, 0f, keyFollow: 0.3f); Env(d, 2f, 2f, 1f, 3f); Chorus(d, ChorusTwo, 1f); Drift(d, 0.7f); Out(d, 0.206f); });
        Add(PadFolder, "Nightfall", d => { Dco(d, saw: 0.5f, pulse: 0.4f, sub: 0.6f, pw: 0.25f, pwm: 0.35f, pwmSource: PwmEnv); HighPass(d, 1); Vcf(d, 800, 0.4f, -0.55f, keyFollow: 0.2f); Env(d, 2.2f, 3.5f, 0.65f, 3f); Lfo(d, 0.3f, 2f); Chorus(d, ChorusTwo, 0.7f); });

        Add(StringsFolder, "Juno Strings", d => { Dco(d, saw: 0.9f, sub: 0.25f); HighPass(d, 1); Vcf(d, 2600, 0.15f, 0.3f, keyFollow: 0.4f); Env(d, 0.35f, 1.5f, 0.85f, 1.2f); Chorus(d, ChorusTwo, 0.65f); Drift(d, 0.6f); });
        Add(StringsFolder, "Bright Strings", d => { Dco(d, saw: 1f, range: Four); HighPass(d, 2); Vcf(d, 6000, 0.2f, 0.25f, keyFollow: 0.55f); Env(d, 0.25f, 1.2f, 0.9f, 1f); Chorus(d, ChorusTwo, 0.5f); Out(d, 0.268f); });
        Add(StringsFolder, "Cello Section", d => { Dco(d, saw: 0.85f, sub: 0.5f, pw: 0.5f, range: Sixteen); Vcf(d, 1100, 0.2f, 0.3f, keyFollow: 0.3f); Env(d, 0.6f, 1.8f, 0.85f, 1.4f); Chorus(d, ChorusOne, 0.5f); Drift(d, 0.55f); Out(d, 0.22f); });
        Add(StringsFolder, "Soft Strings", d => { Dco(d, saw: 0.7f, pulse: 0.3f, pw: 0.45f); Vcf(d, 1600, 0.1f, 0.2f, keyFollow: 0.35f); Env(d, 0.9f, 2f, 0.9f, 1.8f); Chorus(d, ChorusOne, 0.4f); });
        // Named arguments let lfoToFilter and keyFollow appear out of order. Lfo here is called
        // entirely by name with an explicit triangle wave.
        Add(StringsFolder, "Tremolo Strings", d => { Dco(d, saw: 0.85f, pw: 0.5f); Vcf(d, 2200, 0.2f, 0.2f, lfoToFilter: 0.55f, keyFollow: 0.35f); Env(d, 0.3f, 1.2f, 0.85f, 1f); Lfo(d, wave: LfoTriangle, hz: 6.5f, delay: 0.1f); Chorus(d, ChorusOne, 0.5f); });
        Add(StringsFolder, "Sad Strings", d => { Dco(d, saw: 0.8f, sub: 0.35f, pw: 0.5f); HighPass(d, 1); Vcf(d, 1300, 0.3f, -0.35f, keyFollow: 0.25f); Env(d, 1.2f, 2.5f, 0.8f, 2f); Vibrato(d, 0.25f); Lfo(d, wave: LfoTriangle, hz: 4.5f, delay: 1.5f); Chorus(d, ChorusTwo, 0.5f); });
        Add(StringsFolder, "Wide Strings", d => { Dco(d, saw: 0.75f, pulse: 0.65f, pw: 0.38f, pwm: 0.28f); Vcf(d, 3000, 0.15f, 0.25f, keyFollow: 0.45f); Env(d, 0.5f, 1.6f, 0.88f, 1.5f); Chorus(d, ChorusTwo, 0.95f); Drift(d, 0.7f); Out(d, 0.2f); });

        Add(BrassFolder, "Poly Brass", d => { Dco(d, saw: 0.95f, sub: 0.2f, pw: 0.5f); Vcf(d, 700, 0.35f, 0.75f, keyFollow: 0.4f); Env(d, 0.12f, 0.9f, 0.6f, 0.5f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.237f); });
        Add(BrassFolder, "Soft Brass", d => { Dco(d, saw: 0.8f, pulse: 0.4f, pw: 0.42f); Vcf(d, 900, 0.25f, 0.55f, keyFollow: 0.35f); Env(d, 0.3f, 1.2f, 0.7f, 0.8f); Chorus(d, ChorusOne, 0.4f); });
        Add(BrassFolder, "Brass Stab", d => { Dco(d, saw: 1f, pulse: 0.5f, pw: 0.3f); Vcf(d, 500, 0.5f, 0.9f, keyFollow: 0.3f); Env(d, 0.005f, 0.35f, 0.15f, 0.25f); Chorus(d, ChorusOff); Out(d, 0.3f); });
        Add(BrassFolder, "Fanfare", d => { Dco(d, saw: 0.9f, range: Four); Vcf(d, 1200, 0.3f, 0.7f, keyFollow: 0.5f); Env(d, 0.06f, 0.7f, 0.75f, 0.4f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.26f); });
        Add(BrassFolder, "Muted Brass", d => { Dco(d, saw: 0.7f, pulse: 0.6f, pw: 0.2f); HighPass(d, 2); Vcf(d, 600, 0.6f, 0.5f, keyFollow: 0.25f); Env(d, 0.08f, 0.6f, 0.5f, 0.4f); Chorus(d, ChorusOff); });

        Add(BassFolder, "Juno Bass", d => { Dco(d, saw: 0.9f, sub: 0.7f, pw: 0.5f, range: Sixteen); Vcf(d, 500, 0.35f, 0.6f, keyFollow: 0.2f); Env(d, 0.005f, 0.5f, 0.4f, 0.25f); Chorus(d, ChorusOff); Out(d, 0.34f); });
        // The saw level is set low while sub is at full; pulse is omitted, so Dco writes it as 0.
        Add(BassFolder, "Sub Bass", d => { Dco(d, saw: 0.2f, sub: 1f, range: Sixteen); Vcf(d, 300, 0.1f, 0.2f, keyFollow: 0.1f); Env(d, 0.01f, 0.8f, 0.7f, 0.3f); Chorus(d, ChorusOff); Out(d, 0.4f); });
        Add(BassFolder, "Pluck Bass", d => { Dco(d, saw: 0.85f, sub: 0.5f, pw: 0.5f, range: Sixteen); Vcf(d, 400, 0.55f, 0.85f, keyFollow: 0.25f); Env(d, 0.003f, 0.28f, 0f, 0.2f); Chorus(d, ChorusOff); Out(d, 0.364f); });
        Add(BassFolder, "Reverse Bass", d => { Dco(d, saw: 0.8f, sub: 0.6f, pw: 0.5f, range: Sixteen); Vcf(d, 2400, 0.45f, -0.8f, keyFollow: 0.2f); Env(d, 0.004f, 0.5f, 0.2f, 0.3f); Chorus(d, ChorusOff); Out(d, 0.3f); });
        Add(BassFolder, "Round Bass", d => { Dco(d, pulse: 0.9f, sub: 0.6f, pw: 0.5f, range: Sixteen); Vcf(d, 450, 0.15f, 0.35f, keyFollow: 0.2f); Env(d, 0.01f, 0.7f, 0.6f, 0.3f); Chorus(d, ChorusOff); Out(d, 0.36f); });
        // HighPass(d, 0) writes step 0 explicitly instead of leaving the device default in place.
        Add(BassFolder, "Octave Bass", d => { Dco(d, saw: 0.7f, pulse: 0.4f, sub: 0.85f, pw: 0.35f, range: Sixteen); HighPass(d, 0); Vcf(d, 700, 0.3f, 0.5f, keyFollow: 0.3f); Env(d, 0.006f, 0.45f, 0.35f, 0.25f); Chorus(d, ChorusOne, 0.3f); Out(d, 0.3f); });
        Add(BassFolder, "Hollow Bass", d => { Dco(d, pulse: 1f, pw: 0.15f, range: Sixteen); HighPass(d, 1); Vcf(d, 600, 0.4f, 0.45f, keyFollow: 0.25f); Env(d, 0.008f, 0.55f, 0.3f, 0.3f); Chorus(d, ChorusOff); Out(d, 0.35f); });

        Add(KeysFolder, "Electric Keys", d => { Dco(d, pulse: 0.85f, sub: 0.3f, pw: 0.28f); Vcf(d, 1800, 0.2f, 0.6f, keyFollow: 0.5f); Env(d, 0.004f, 1.2f, 0.25f, 0.5f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.311f); });
        Add(KeysFolder, "Clav", d => { Dco(d, pulse: 1f, pw: 0.12f); HighPass(d, 2); Vcf(d, 2800, 0.4f, 0.5f, keyFollow: 0.6f); Env(d, 0.002f, 0.35f, 0.1f, 0.2f); Chorus(d, ChorusOff); Out(d, 0.33f); });
        // Gate mode combined with a sustain of 1 and a 0.05 s release gives an on/off amplitude
        // shape.
        Add(KeysFolder, "Organ", d => { Dco(d, saw: 0.6f, pulse: 0.5f, sub: 0.7f, pw: 0.5f); Vca(d, VcaGate); Vcf(d, 3000, 0.15f, 0f, keyFollow: 0.4f); Env(d, 0.001f, 0.5f, 1f, 0.05f); Chorus(d, ChorusTwo, 0.5f); Out(d, 0.22f); });
        Add(KeysFolder, "Bell Keys", d => { Dco(d, pulse: 0.7f, pw: 0.18f, range: Four); HighPass(d, 2); Vcf(d, 4500, 0.5f, 0.4f, keyFollow: 0.6f); Env(d, 0.002f, 1.6f, 0.1f, 1.2f); Chorus(d, ChorusTwo, 0.5f); Out(d, 0.2745f); });
        Add(KeysFolder, "Toy Piano", d => { Dco(d, pulse: 0.9f, pw: 0.35f, range: Four); Noise(d, 0.15f); Vcf(d, 3200, 0.3f, 0.55f, keyFollow: 0.55f); Env(d, 0.001f, 0.5f, 0.05f, 0.3f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.325f); });
        // Step 3 is the highest high-pass step HighPass accepts; larger values would be clamped to
        // 3.
        Add(KeysFolder, "Chime", d => { Dco(d, saw: 0.35f, pulse: 0.6f, pw: 0.22f, range: Four); HighPass(d, 3); Vcf(d, 6500, 0.45f, 0.3f, keyFollow: 0.7f); Env(d, 0.003f, 2.2f, 0.15f, 1.8f); Chorus(d, ChorusTwo, 0.8f); Out(d, 0.3f); });

        Add(PluckFolder, "Short Pluck", d => { Dco(d, saw: 0.9f, pw: 0.5f); Vcf(d, 900, 0.45f, 0.8f, keyFollow: 0.45f); Env(d, 0.002f, 0.25f, 0f, 0.18f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.34f); });
        // Sub is named before pulse; because the arguments are named, their order has no effect on
        // what is written.
        Add(PluckFolder, "Marimba", d => { Dco(d, sub: 0.9f, pulse: 0.3f, pw: 0.5f); Vcf(d, 1400, 0.2f, 0.5f, keyFollow: 0.5f); Env(d, 0.002f, 0.4f, 0f, 0.25f); Chorus(d, ChorusOff); Out(d, 0.36f); });
        Add(PluckFolder, "Harp", d => { Dco(d, saw: 0.5f, pulse: 0.5f, pw: 0.3f, range: Four); HighPass(d, 1); Vcf(d, 3500, 0.25f, 0.45f, keyFollow: 0.6f); Env(d, 0.002f, 1.1f, 0f, 0.9f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.318f); });
        Add(PluckFolder, "Koto", d => { Dco(d, pulse: 0.85f, pw: 0.2f, pwm: 0.2f, pwmSource: PwmEnv); HighPass(d, 2); Vcf(d, 2600, 0.55f, 0.4f, keyFollow: 0.5f); Env(d, 0.002f, 0.7f, 0f, 0.5f); Chorus(d, ChorusOff); Out(d, 0.32f); });
        Add(PluckFolder, "Nylon", d => { Dco(d, saw: 0.65f, sub: 0.35f, pw: 0.5f); Noise(d, 0.2f); HighPass(d, 1); Vcf(d, 1600, 0.3f, 0.55f, keyFollow: 0.45f); Env(d, 0.003f, 0.6f, 0f, 0.4f); Chorus(d, ChorusOne, 0.35f); Out(d, 0.32f); });
        Add(PluckFolder, "Bell Pluck", d => { Dco(d, pulse: 0.75f, pw: 0.1f, range: Four); Vcf(d, 5000, 0.6f, 0.35f, keyFollow: 0.65f); Env(d, 0.001f, 0.9f, 0f, 0.7f); Chorus(d, ChorusTwo, 0.5f); Out(d, 0.3f); });

        Add(LeadFolder, "Solo Lead", d => { Dco(d, saw: 0.95f, sub: 0.3f, pw: 0.5f); Vcf(d, 1800, 0.4f, 0.5f, keyFollow: 0.4f); Env(d, 0.02f, 0.8f, 0.7f, 0.4f); Vibrato(d, 0.3f); Lfo(d, wave: LfoTriangle, hz: 5.5f, delay: 0.6f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.3f); });
        Add(LeadFolder, "Soft Lead", d => { Dco(d, pulse: 0.9f, pw: 0.45f, pwm: 0.25f); Vcf(d, 1400, 0.25f, 0.35f, keyFollow: 0.4f); Env(d, 0.15f, 1f, 0.8f, 0.6f); Vibrato(d, 0.35f); Lfo(d, wave: LfoTriangle, hz: 4.8f, delay: 1f); Chorus(d, ChorusTwo, 0.5f); Out(d, 0.315f); });
        Add(LeadFolder, "Whistle", d => { Dco(d, pulse: 0.8f, pw: 0.5f, range: Four); HighPass(d, 2); Vcf(d, 3800, 0.7f, 0.25f, keyFollow: 0.6f); Env(d, 0.06f, 0.8f, 0.85f, 0.4f); Vibrato(d, 0.45f); Lfo(d, wave: LfoTriangle, hz: 6f, delay: 0.5f); Chorus(d, ChorusOff); Out(d, 0.28f); });
        Add(LeadFolder, "Wide Lead", d => { Dco(d, saw: 0.85f, pulse: 0.7f, pw: 0.33f, pwm: 0.3f); Vcf(d, 2400, 0.35f, 0.45f, keyFollow: 0.45f); Env(d, 0.03f, 0.9f, 0.75f, 0.5f); Chorus(d, ChorusTwo, 1f); Drift(d, 0.6f); Out(d, 0.26f); });
        Add(LeadFolder, "Reed Lead", d => { Dco(d, pulse: 1f, pw: 0.16f, pwm: 0.15f, pwmSource: PwmManual); Vcf(d, 2000, 0.5f, 0.4f, keyFollow: 0.5f); Env(d, 0.04f, 0.7f, 0.7f, 0.35f); Vibrato(d, 0.28f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.3f); });

        // An envelope amount of 1 is the top of Vcf's -1..1 range. The 4 s attack is well inside
        // Env's 0..10 s range.
        Add(Motion, "Riser", d => { Dco(d, saw: 0.9f, pulse: 0.5f, pw: 0.3f, pwm: 0.5f); Vcf(d, 200, 0.6f, 1f, keyFollow: 0.2f); Env(d, 4f, 4f, 1f, 2f); Chorus(d, ChorusTwo, 0.5f); Out(d, 0.24f); });
        // An envelope amount of -1 is the bottom of the range, so Norm maps it to the low end.
        Add(Motion, "Falling", d => { Dco(d, saw: 0.8f, sub: 0.4f, pw: 0.5f); Vcf(d, 6000, 0.55f, -1f, keyFollow: 0.2f); Env(d, 0.01f, 3.5f, 0.1f, 2f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.11f); });
        // Lfo(d, 0.35f, 0f) means a 0.35 Hz rate with no delay and a triangle wave.
        Add(Motion, "Noise Wash", d => { Dco(d, saw: 0.15f); Noise(d, 0.9f); HighPass(d, 1); Vcf(d, 1800, 0.35f, 0.4f, lfoToFilter: 0.5f, keyFollow: 0.1f); Env(d, 2.5f, 3f, 0.8f, 2.5f); Lfo(d, 0.35f, 0f); Chorus(d, ChorusTwo, 0.5f); Out(d, 0.13f); });
        // The third positional argument selects LfoSquare as the wave.
        Add(Motion, "Wobble", d => { Dco(d, saw: 0.85f, sub: 0.5f, pw: 0.5f); Vcf(d, 700, 0.7f, 0.2f, lfoToFilter: 0.9f, keyFollow: 0.2f); Env(d, 0.02f, 1f, 0.8f, 0.4f); Lfo(d, 5f, 0f, LfoSquare); Chorus(d, ChorusOff); Out(d, 0.12f); });
        Add(Motion, "Stepped", d => { Dco(d, saw: 0.4f, pulse: 0.8f, pw: 0.4f); Vcf(d, 1500, 0.65f, 0.15f, lfoToFilter: 0.85f, keyFollow: 0.3f); Env(d, 0.01f, 1f, 0.9f, 0.4f); Lfo(d, wave: LfoSampleHold, hz: 9f, delay: 0f); Chorus(d, ChorusOne, 0.5f); Out(d, 0.122f); });

        return bank;
    }

    /// <summary>
    /// Formats the index as twelve lowercase hex digits in the final group of a fixed GUID pattern;
    /// for example, index 26 gives "…-8000-00000000001a". The same order always yields the same
    /// ids.
    /// </summary>
    private static Guid NextId(int index) => Guid.Parse($"f9e70a00-3000-4000-8000-{index:x12}");

    /// <summary>
    /// Each preset gets its own probe device, so settings from one preset cannot leak into the
    /// next. Capture happens only after tune has run.
    /// </summary>
    private static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune) {
        var probe = FreyjaModule.BuildDevice();
        tune(probe);
        return new Preset {
            Id = id, Name = name, Category = folder,
            TargetTypeId = PresetMath.ResolveTargetTypeId(probe),
            Values = PresetMath.CaptureValues(probe)
        };
    }

    /// <summary>
    /// Matches the component name exactly, and the first match wins. If no component has the name,
    /// First throws InvalidOperationException, which stops BuildAll.
    /// </summary>
    private static ModuleInstance C(ChainDevice device, string name) =>
        device.Components.First(c => c.Name == name);

    /// <summary>
    /// Every helper funnels through here, writing to the "value" entry of the named component's
    /// Params.
    /// </summary>
    private static void Set(ChainDevice device, string name, float value) => C(device, name).Params["value"] = value;

    /// <summary>
    /// Delegates to the module's own mapping, so presets and the module convert ranges the same
    /// way.
    /// </summary>
    private static float Norm(float value, float min, float max) => FreyjaModule.Norm(value, min, max);

    /// <summary>
    /// Every oscillator level that is not passed is written as 0, so each call replaces the whole
    /// mix instead of adjusting part of it. PW defaults to 0.5 and Range defaults to Eight.
    /// </summary>
    private static void Dco(ChainDevice d,
        float saw = 0f, float pulse = 0f, float sub = 0f,
        float pw = 0.5f,
        float pwm = 0f, float pwmSource = PwmLfo,
        float range = Eight) {
        Set(d, "Saw", Math.Clamp(saw, 0f, 1f));
        Set(d, "Pulse", Math.Clamp(pulse, 0f, 1f));
        Set(d, "Sub", Math.Clamp(sub, 0f, 1f));
        Set(d, "PW", Math.Clamp(pw, 0f, 1f));
        Set(d, "PWM", Math.Clamp(pwm, 0f, 1f));
        // The source and range codes are written unclamped, like the other discrete codes.
        Set(d, "PWM Source", pwmSource);
        Set(d, "Range", range);
    }

    /// <summary>
    /// The step is clamped to the integers 0..3 and stored as a float through implicit conversion;
    /// for example, 5 becomes 3.
    /// </summary>
    private static void HighPass(ChainDevice d, int step) => Set(d, "High Pass", Math.Clamp(step, 0, 3));

    /// <summary>
    /// Omitted arguments still get written: lfoToFilter resets to 0 and keyFollow to 0.35, so each
    /// call fully defines the filter settings.
    /// </summary>
    private static void Vcf(ChainDevice d, float hz, float res, float env,
        float lfoToFilter = 0f, float keyFollow = 0.35f) {
        // Cutoff is given in hertz and mapped by Norm over 20..12000.
        Set(d, "Cutoff", Norm(hz, 20f, 12000f));
        Set(d, "Resonance", Math.Clamp(res, 0f, 1f));
        // The envelope amount is bipolar, with -1..1 handed to Norm, so 0 means no envelope sweep
        // in either direction.
        Set(d, "VCF Env", Norm(env, -1f, 1f));
        Set(d, "VCF LFO", Math.Clamp(lfoToFilter, 0f, 1f));
        Set(d, "Key Follow", Math.Clamp(keyFollow, 0f, 1f));
    }

    /// <summary>
    /// Attack, decay and release are in seconds mapped over 0..10. Sustain is a level and is only
    /// clamped.
    /// </summary>
    private static void Env(ChainDevice d, float attack, float decay, float sustain, float release) {
        Set(d, "Attack", Norm(attack, 0f, 10f));
        Set(d, "Decay", Norm(decay, 0f, 10f));
        Set(d, "Sustain", Math.Clamp(sustain, 0f, 1f));
        Set(d, "Release", Norm(release, 0f, 10f));
    }

    /// <summary>
    /// The rate is mapped over 0.05..12 Hz and the delay over 0..3 seconds. The positional order is
    /// rate, delay, then wave.
    /// </summary>
    private static void Lfo(ChainDevice d, float hz, float delay, float wave = LfoTriangle) {
        Set(d, "LFO Rate", Norm(hz, 0.05f, 12f));
        Set(d, "LFO Delay", Norm(delay, 0f, 3f));
        Set(d, "LFO Wave", wave);
    }

    private static void Vibrato(ChainDevice d, float depth) => Set(d, "DCO Vibrato", Math.Clamp(depth, 0f, 1f));

    private static void Vca(ChainDevice d, float mode) => Set(d, "VCA", mode);

    /// <summary>
    /// Depth is written even for ChorusOff, so Off still stores a depth of 0.5 unless another depth
    /// is passed.
    /// </summary>
    private static void Chorus(ChainDevice d, float mode, float depth = 0.5f) {
        Set(d, "Chorus", mode);
        Set(d, "Chorus Depth", Math.Clamp(depth, 0f, 1f));
    }

    /// <summary>
    /// The amount is clamped to 0..1 and written to "Drift".
    /// </summary>
    private static void Drift(ChainDevice d, float amount) => Set(d, "Drift", Math.Clamp(amount, 0f, 1f));

    /// <summary>
    /// The level is clamped to 0..1 and written to "Noise".
    /// </summary>
    private static void Noise(ChainDevice d, float level) => Set(d, "Noise", Math.Clamp(level, 0f, 1f));

    /// <summary>
    /// The level is clamped to 0..1 and written to the "Volume" component.
    /// </summary>
    private static void Out(ChainDevice d, float level) => Set(d, "Volume", Math.Clamp(level, 0f, 1f));
}
