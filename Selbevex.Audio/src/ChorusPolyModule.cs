using System;
using Selbevex.Core;

namespace Selbevex.Audio
{
    /// <summary>
    /// A chorus polysynth, decomposed into a graph: a wavetable DCO switching between analog saw and
    /// pulse (with LFO->PWM), a sub-octave triangle, a stereo multimode filter with an envelope->cutoff
    /// sweep, a per-voice amp envelope and two chained chorus stages feeding the module outputs.
    /// Polyphony is engine-owned: the oscillators, LFO and envelopes all run per voice.
    /// </summary>
    public static class ChorusPolyModule
    {
        public const string Name = "ChorusPoly";

        /// <summary>
        /// DefaultVoices is set on both the definition and the device built from it.
        /// </summary>
        public const int DefaultVoices = 8;
        public const float VelocityDepthDefault = 0.5f;

        /// <summary>
        /// ChorusPolyPresets repeats these ranges as literals (8 s, 0.05..8 Hz, 20..12000 Hz,
        /// 0.5..6, 0.4) to turn real units back into dial positions, so a change here must be made
        /// there too.
        /// </summary>
        const float MaxEnvSeconds = 8f;
        /// <summary>
        /// Minus 12 semitones is one octave. This is a second wire into the Sub's pitch port,
        /// alongside the voice pitch.
        /// </summary>
        const float SubOctaveOffsetSemitones = -12f;
        public const float LfoRateMinHz = 0.05f;
        public const float LfoRateMaxHz = 8f;
        const float DcoIntoFilter = 0.55f;
        const float PwmSweepSpan = 0.42f;
        public const float FilterCutoffMinHz = 20f;
        public const float FilterCutoffMaxHz = 12000f;
        public const float FilterResMin = 0.5f;
        public const float FilterResMax = 6f;
        public const float FilterDriveMax = 0.4f;
        public const float FilterEnvSweepHz = 4000f;
        /// <summary>
        /// These are the endpoints of the Wave toggle wire. Toggle 0 maps to table 4 (saw) and
        /// toggle 1 maps to table 1 (pulse), so that wire runs from the higher index down to the
        /// lower.
        /// </summary>
        const float TableAnalogSaw = 4f;
        const float TablePulseWidth = 1f;
        const float TableSubTriangle = 8f;

        /// <summary>Build a fresh device instantiating the ChorusPoly definition as a graph.</summary>
        public static Selbevex.Core.ChainDevice BuildDevice()
        {
            var def = Build();
            var dev = ModuleRegistry.DeviceFromDefinition(def);
            // Links the device back to DefinitionId.
            dev.SourceDefinitionId = def.Id;
            dev.MaxVoices = DefaultVoices;
            return dev;
        }

        /// <summary>
        /// A fixed literal, so every Build call yields a definition with the same id.
        /// </summary>
        public static readonly Guid DefinitionId = Guid.Parse("c0075000-1000-4000-8000-000000000001");

        public static Selbevex.Core.ModuleDefinition Build()
        {
            var def = new Selbevex.Core.ModuleDefinition
            {
                Id = DefinitionId,
                Name = Name,
                MaxVoices = DefaultVoices,
            };

            // -- Panel: OSCILLATOR --
            var wave = Toggle("Wave", 0f, 20, 20);          // analog saw / pulse
            // Dials hold normalized 0..1 values. The wires further down scale each one into its
            // real unit.
            var pwPos = Dial("PW", 0.5f, 20, 100);          // pulse width / table position
            var pwmDepth = Dial("LFO->PWM Depth", 0.18f, 20, 180);  // amount of the per-voice LFO on the position
            // The default 0.05 gives 0.05 + 0.05 × 7.95 ≈ 0.45 Hz on the LFO rate port.
            var freqLfoRate = Dial("LFO Rate", 0.05f, 20, 260);
            var subLevel = Dial("Sub Level", 0.35f, 20, 340);
            foreach (var c in new[] { wave, pwPos, pwmDepth, freqLfoRate, subLevel }) def.Components.Add(c);

            // -- Panel: FILTER --
            var cutoff = Dial("Filter Cutoff", 0.21f, 20, 420);
            // Default positions through their wires: cutoff 0.21 gives 20 + 0.21 × 11980 ≈ 2536
            // Hz, and resonance 0.15 gives 0.5 + 0.15 × 5.5 ≈ 1.33.
            var resonance = Dial("Filter Resonance", 0.15f, 20, 500);
            // The default 0.10 gives 0.04 of drive (0..0.4 wire).
            var drive = Dial("Filter Drive", 0.10f, 20, 580);
            var envAmt = Dial("Filter Env Amount", 0.30f, 20, 660);
            foreach (var c in new[] { cutoff, resonance, drive, envAmt }) def.Components.Add(c);

            // -- Panel: ENVELOPE --
            var attack = Dial("Amp Attack", 0.008f, 20, 740);
            var decay = Dial("Amp Decay", 0.30f, 20, 820);
            var sustain = Dial("Amp Sustain", 0.70f, 20, 900);
            var release = Dial("Amp Release", 0.40f, 20, 980);
            foreach (var c in new[] { attack, decay, sustain, release }) def.Components.Add(c);

            // -- Panel: CHORUS --
            var chorusMix = Dial("Chorus Mix", 0.85f, 20, 1060);
            var chorusDepth = Dial("Chorus Depth", 0.5f, 20, 1140);
            var outLevel = Dial("Output Level", 0.315f, 20, 1220);
            foreach (var c in new[] { chorusMix, chorusDepth, outLevel }) def.Components.Add(c);

            // -- always-present voice stages --
            var dco = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "DCO", EditorX = 400, EditorY = 20 };
            // This is the starting table. The Wave wire also targets this port.
            dco.Params["table"] = TableAnalogSaw;
            def.Components.Add(dco);
            var subN = new ModuleInstance { ModuleTypeId = "gen.wavetable", Name = "Sub", EditorX = 400, EditorY = 130 };
            subN.Params["table"] = TableSubTriangle;
            def.Components.Add(subN);                       // the sub triangle, an octave below
            var subOctave = new ModuleInstance { ModuleTypeId = "math.const", Name = "Sub Octave", EditorX = 260, EditorY = 170 };
            subOctave.Params["value"] = SubOctaveOffsetSemitones;
            def.Components.Add(subOctave);
            var subGain = Mul("Sub Gain", 560, 130); def.Components.Add(subGain);
            var freqLfo = new ModuleInstance { ModuleTypeId = "mod.lfo", Name = "PWM LFO", EditorX = 260, EditorY = 260 };
            freqLfo.Params["wave"] = 0f;
            freqLfo.Params["sync"] = 0f;
            def.Components.Add(freqLfo);
            var pwmMod = Mul("LFO Depth Gain", 400, 260); def.Components.Add(pwmMod);
            var filt = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Filter", EditorX = 700, EditorY = 130 };
            filt.Params["kind"] = 0f;
            def.Components.Add(filt);
            // These are the node's own parameters. The four Amp dials are wired into the same
            // ports through a 0..8 s scale.
            var ampEnv = Adsr("Amp Env", 700, 260, 0.008f, 0.3f, 0.7f, 0.4f);
            def.Components.Add(ampEnv);
            // The filter sweep reuses the amp ADSR; Filter Env Amount only scales it.
            var filtEnvGain = Mul("Filter Env Gain", 850, 260); def.Components.Add(filtEnvGain);   // env_amount -> cutoff sweep
            // Per-voice amp stage: one gain per stereo channel.
            var ampGainL = Mul("Amp Gain L", 1000f, 20f); def.Components.Add(ampGainL);
            var ampGainR = Mul("Amp Gain R", 1000f, 90f); def.Components.Add(ampGainR);
            // "Output Level" rides the chain tail: voice L/R gains into the tail muls, tail output into the
            // chorus stages, whose L/R are the module outputs.
            var outGainL = Mul("Output Gain L", 1150f, 20f); def.Components.Add(outGainL);
            var outGainR = Mul("Output Gain R", 1150f, 90f); def.Components.Add(outGainR);
            var chorus1 = new ModuleInstance { ModuleTypeId = "fx.chorus", Name = "Chorus I", EditorX = 1300, EditorY = 20 }; def.Components.Add(chorus1);
            var chorus2 = new ModuleInstance { ModuleTypeId = "fx.chorus", Name = "Chorus II", EditorX = 1460, EditorY = 20 }; def.Components.Add(chorus2);

            // -- always-present wires: tone path into the filter, amp into the voice amp control --
            def.Wires.Add(Wire(null, "pitch", dco.Id, "pitch"));                 // per-voice pitch -> DCO pitch
            def.Wires.Add(Wire(null, "pitch", subN.Id, "pitch"));                // per-voice pitch -> Sub pitch
            def.Wires.Add(Wire(subOctave.Id, "out", subN.Id, "pitch"));          // sub an octave down
            def.Wires.Add(Wire(wave.Id, "out", dco.Id, "table", TableAnalogSaw, TablePulseWidth));   // wave toggle -> saw / pulse table
            def.Wires.Add(Wire(pwPos.Id, "out", dco.Id, "position", 0f, 1f));
            def.Wires.Add(Wire(freqLfoRate.Id, "out", freqLfo.Id, "rate", LfoRateMinHz, LfoRateMaxHz));
            // LFO -> PWM: LFO * depth swept around the PW position
            def.Wires.Add(Wire(freqLfo.Id, "out", pwmMod.Id, "a"));
            def.Wires.Add(Wire(pwmDepth.Id, "out", pwmMod.Id, "b"));
            // This lands on the same position port as the PW dial. The LFO × depth product is
            // mapped to ±0.42.
            def.Wires.Add(Wire(pwmMod.Id, "out", dco.Id, "position", -PwmSweepSpan, PwmSweepSpan));
            def.Wires.Add(Wire(subN.Id, "out", subGain.Id, "a"));
            def.Wires.Add(Wire(subLevel.Id, "out", subGain.Id, "b"));
            // OSC mix -> filter L+R inputs (scaled down for headroom)
            def.Wires.Add(Wire(dco.Id, "out", filt.Id, "inL", -DcoIntoFilter, DcoIntoFilter));
            def.Wires.Add(Wire(dco.Id, "out", filt.Id, "inR", -DcoIntoFilter, DcoIntoFilter));
            def.Wires.Add(Wire(subGain.Id, "out", filt.Id, "inL", -DcoIntoFilter, DcoIntoFilter));
            def.Wires.Add(Wire(subGain.Id, "out", filt.Id, "inR", -DcoIntoFilter, DcoIntoFilter));
            // Controls -> filter (scale normalized 0..1 dials to Hz/etc.)
            def.Wires.Add(Wire(cutoff.Id, "out", filt.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz));
            def.Wires.Add(Wire(resonance.Id, "out", filt.Id, "resonance", FilterResMin, FilterResMax));
            def.Wires.Add(Wire(drive.Id, "out", filt.Id, "drive", 0f, FilterDriveMax));
            // Envelope: gate/trigger -> ampEnv -> filter cutoff modulation amount
            def.Wires.Add(Wire(null, "gate", ampEnv.Id, "gate"));
            def.Wires.Add(Wire(null, "trigger", ampEnv.Id, "trigger"));
            def.Wires.Add(Wire(attack.Id, "out", ampEnv.Id, "attack", 0f, MaxEnvSeconds));
            def.Wires.Add(Wire(decay.Id, "out", ampEnv.Id, "decay", 0f, MaxEnvSeconds));
            def.Wires.Add(Wire(sustain.Id, "out", ampEnv.Id, "sustain", 0f, 1f));
            def.Wires.Add(Wire(release.Id, "out", ampEnv.Id, "release", 0f, MaxEnvSeconds));
            def.Wires.Add(Wire(ampEnv.Id, "out", filtEnvGain.Id, "a"));
            def.Wires.Add(Wire(envAmt.Id, "out", filtEnvGain.Id, "b"));
            def.Wires.Add(Wire(filtEnvGain.Id, "out", filt.Id, "cutoff", -FilterEnvSweepHz, FilterEnvSweepHz));
            // Amp env -> each gain stage; filter outL/outR -> ampGainL/R -> outGain L/R -> chorus -> outputs
            def.Wires.Add(Wire(filt.Id, "outL", ampGainL.Id, "a"));
            def.Wires.Add(Wire(ampEnv.Id, "out", ampGainL.Id, "b"));
            def.Wires.Add(Wire(filt.Id, "outR", ampGainR.Id, "a"));
            def.Wires.Add(Wire(ampEnv.Id, "out", ampGainR.Id, "b"));
            def.Wires.Add(Wire(ampGainL.Id, "out", outGainL.Id, "a"));       // voice -> chain-tail Output Gain L (the output level)
            def.Wires.Add(Wire(outLevel.Id, "out", outGainL.Id, "b", 0f, 1f));
            def.Wires.Add(Wire(ampGainR.Id, "out", outGainR.Id, "a"));
            def.Wires.Add(Wire(outLevel.Id, "out", outGainR.Id, "b", 0f, 1f));
            // Chorus II L/R drive the module's out L/R.
            def.Wires.Add(Wire(outGainL.Id, "out", chorus1.Id, "inL"));
            def.Wires.Add(Wire(outGainR.Id, "out", chorus1.Id, "inR"));
            // Chorus Mix sets stage I's mix, and Chorus Depth sets stage II's mix port.
            def.Wires.Add(Wire(chorusMix.Id, "out", chorus1.Id, "mix", 0f, 1f));
            def.Wires.Add(Wire(chorus1.Id, "outL", chorus2.Id, "inL"));
            def.Wires.Add(Wire(chorus1.Id, "outR", chorus2.Id, "inR"));
            def.Wires.Add(Wire(chorusDepth.Id, "out", chorus2.Id, "mix", 0f, 1f));
            def.Wires.Add(Wire(chorus2.Id, "outL", null, "outL"));
            def.Wires.Add(Wire(chorus2.Id, "outR", null, "outR"));

            // -- shared voice extras: glide, velocity, LFO shape, warp, click --
            SynthVoiceParts.AppendGlideStage(def, 20f, 1290f, 240f, 20f);
            SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, 20f, 1360f, 1200f, 320f);
            SynthVoiceParts.AppendLfoShapeControls(def, freqLfo, 20f, 1430f, 70f);
            SynthVoiceParts.AppendWarpControls(def, new[] { dco }, 20f, 1570f, 70f);
            SynthVoiceParts.AppendClickLayer(def, 20f, 1710f, 70f, 1400f, 520f);
            // Filter slope selector (two steps) -> filter poles.
            var slope = Selector("Filter Slope", 0f, 2, 20, 1640); def.Components.Add(slope);
            def.Wires.Add(Wire(slope.Id, "out", filt.Id, "poles"));
            // Noise layer feeding both filter channels.
            SynthVoiceParts.AppendNoiseLayer(def, filt, "inL", "inR", 20f, 1780f, 70f, 1400f, 660f);
            return def;
        }

        // -------------------------------------------------- graph-node factories --
        static ModuleInstance Dial(string name, float value, float x, float y)
            => new ModuleInstance { ModuleTypeId = "ctl.dial", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };
        /// <summary>
        /// The step count goes into the node's "count" parameter.
        /// </summary>
        static ModuleInstance Selector(string name, float value, int steps, float x, float y)
            => new ModuleInstance { ModuleTypeId = "ctl.selector", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value, ["count"] = steps } };
        static ModuleInstance Toggle(string name, float value, float x, float y)
            => new ModuleInstance { ModuleTypeId = "ctl.toggle", Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };
        static ModuleInstance Mul(string name, float x, float y)
            => new ModuleInstance { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };
        static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release)
            => new ModuleInstance { ModuleTypeId = "env.adsr", Name = name, EditorX = x, EditorY = y, Params =
            {
                ["attack"] = attack, ["decay"] = decay, ["sustain"] = sustain, ["release"] = release,
            } };
        /// <summary>
        /// scaleMin/scaleMax stay null on wires that map no range.
        /// </summary>
        static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null)
            => new Wire { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = scaleMin, ScaleMax = scaleMax };
    }
}
