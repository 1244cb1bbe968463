/*
 * Assembles the Plucktopus patch as plain data, building module instances and the wires between
 * them without running any audio. Build first creates the control column of dials and selectors (x
 * = 20, stepping 40 units down) and then the sound modules. It wires them string → level trim →
 * filter → amp → body EQ → chorus → delay → reverb → output gain, appends the glide, velocity and
 * click stages, and marks store faces last. BuildDevice runs Build and turns the result into a
 * chain device through ModuleRegistry, copying the definition id and voice count onto it. The
 * private helpers set only the type id, name, editor position and parameters, so all routing lives
 * in Build.
 */
using System;
using System.Collections.Generic;
using Selbevex.Core;

namespace Selbevex.Audio
{
    /// <summary>
    /// Plucktopus — a multi-voice string-pluck synth built from two gen.string
    /// voices. The two string voices sum into the filter, then
    /// Filter → Amp Env → Body → Chorus → Delay → Reverb → Output.
    ///
    /// String 2 has its own level, semitone offset, fine detune and decay;
    /// Excite, Damping and Position are shared by both strings.
    /// </summary>
    public static class PlucktopusModule
    {
        public const string Name = "Plucktopus";

        /// <summary>Polyphony per instance.</summary>
        public const int DefaultVoices = 8;

        public const float DetuneCentsMax = 30f; // Detune: 30 cents either way
        /// <summary>
        /// ±24 semitones is two octaves either way; these bound the wire from the String 2 Semis
        /// dial into string 2's pitch input.
        /// </summary>
        public const float SecondSemisMin = -24f; // shifters: ±2 octaves either way
        public const float SecondSemisMax = 24f;
        /// <summary>
        /// These limits are the scale range of the Cutoff dial's wire; key tracking reaches the
        /// same cutoff input on a second wire with its own ±8000 Hz range.
        /// </summary>
        public const float FilterCutoffMinHz = 60f;
        public const float FilterCutoffMaxHz = 16000f;
        /// <summary>
        /// Scale range of the Resonance dial's wire into the filter.
        /// </summary>
        public const float FilterResMin = 0.5f;
        public const float FilterResMax = 8f;
        /// <summary>
        /// Shared upper bound for the attack, decay and release wires; sustain uses 0..1 instead
        /// because it is a level, not a time.
        /// </summary>
        public const float MaxEnvSeconds = 10f;
        /// <summary>Body's mid-band gain range, ± this many dB.</summary>
        public const float BodyDb = 12f;
        /// <summary>
        /// Reaches the EQ3's midFreq through a math.const module rather than a dial, so the centre
        /// stays put while only the mid gain moves.
        /// </summary>
        public const float BodyMidHz = 400f;          // Body's mid band is centered here

        /// <summary>
        /// Fixed, so every build and every device made from one carries the same definition id;
        /// BuildDevice also copies it into SourceDefinitionId.
        /// </summary>
        public static readonly Guid DefinitionId = Guid.Parse("79dfa511-1000-4000-8000-000000000001");

        /// <summary>Builds a fresh definition and wraps it as a chain device;
        /// every call is an independent build.</summary>
        public static ChainDevice BuildDevice()
        {
            // Build runs anew for each device, so devices never share a definition object.
            ModuleDefinition def = Build();
            ChainDevice d = ModuleRegistry.DeviceFromDefinition(def);
            d.SourceDefinitionId = def.Id; // provenance only; the group is the body
            // The device gets the same DefaultVoices that Build already set on the definition.
            d.MaxVoices = DefaultVoices;
            return d;
        }

        public static ModuleDefinition Build()
        {
            // Id, name and voice count are set before any component is added.
            ModuleDefinition def = new ModuleDefinition
            {
                Id = DefinitionId,
                Name = Name,
                MaxVoices = DefaultVoices
            };

            // core moves, shared by both strings
            ModuleInstance excite = Selector("Excite", 0f, 2, 20f, 20f, "Pluck", "Strike");
            // This Decay dial feeds only string 1; string 2 takes its decay from the String 2
            // Decay dial, while Damping, Position and Excite are wired to both strings.
            ModuleInstance decay = Dial("Decay", 0.8f, 20f, 60f);
            ModuleInstance damping = Dial("Damping", 0.3f, 20f, 100f);
            ModuleInstance position = Dial("Position", 0.5f, 20f, 140f);
            foreach (ModuleInstance m in new[] { excite, decay, damping, position }) def.Components.Add(m);

            // second string rows
            ModuleInstance second = Dial("String 2 Level", 0.5f, 20f, 180f);
            // Semis and Detune both wire into string 2's pitch input alongside the voice pitch,
            // scaled ±24 and 0..0.3 respectively.
            ModuleInstance semis = Dial("String 2 Semis", 0.5f, 20f, 220f);
            ModuleInstance detune = Dial("String 2 Detune", 0.2f, 20f, 260f);
            ModuleInstance decay2 = Dial("String 2 Decay", 0.5f, 20f, 300f);
            foreach (ModuleInstance m in new[] { second, semis, detune, decay2 }) def.Components.Add(m);

            // pick row
            ModuleInstance pickLevel = Dial("Pick Level", 0.25f, 20f, 340f);
            ModuleInstance pickTone = Dial("Pick Tone", 0.6f, 20f, 380f);
            def.Components.Add(pickLevel);
            def.Components.Add(pickTone);

            // body row
            ModuleInstance body = Dial("Body", 0.5f, 20f, 420f);
            // Body Size and Body Mix are wired to the reverb's size and mix, not to the Body EQ;
            // only the Body dial reaches the EQ3.
            ModuleInstance bodySize = Dial("Body Size", 0.3f, 20f, 460f);
            ModuleInstance bodyMix = Dial("Body Mix", 0.2f, 20f, 500f);
            foreach (ModuleInstance m in new[] { body, bodySize, bodyMix }) def.Components.Add(m);

            // Filter Panel Row. Four controls:
            //   kind      — selector: LP, HP, BP, Notch.
            //   cutoff    — swept across FilterCutoffMinHz..FilterCutoffMaxHz.
            //   res       — swept across FilterResMin..FilterResMax.
            //   key track — how much note pitch moves the cutoff.
            ModuleInstance filterKind = Selector("Filter Kind", 0f, 4, 20f, 540f, "LP", "HP", "BP", "Notch");
            // Cutoff, Resonance and Key Track reach the filter through scaled wires further down;
            // Filter Kind goes in unscaled because its output is already a whole category number.
            ModuleInstance cutoff = Dial("Cutoff", 0.85f, 20f, 580f);
            ModuleInstance res = Dial("Resonance", 0.1f, 20f, 620f);
            ModuleInstance keyTrack = Dial("Key Track", 0.3f, 20f, 660f);
            foreach (ModuleInstance m in new[] { filterKind, cutoff, res, keyTrack }) def.Components.Add(m);

            // Amp Env Row
            ModuleInstance attack = Dial("Amp Attack", 0.0001f, 20f, 700f);
            // Drives only the amp envelope's decay, not either string's.
            ModuleInstance decay3 = Dial("Amp Decay", 0.8f, 20f, 740f);
            ModuleInstance sustain = Dial("Amp Sustain", 1.0f, 20f, 780f);
            ModuleInstance release = Dial("Amp Release", 0.035f, 20f, 820f);
            foreach (ModuleInstance m in new[] { attack, decay3, sustain, release }) def.Components.Add(m);

            // Every dial default in Build lies between 0 and 1; the real range of each comes from
            // the scale on its outgoing wire.
            ModuleInstance chorusMix = Dial("Chorus Mix", 0f, 20f, 860f);
            ModuleInstance delayTime = Dial("Delay Time", 0.19f, 20f, 900f);
            ModuleInstance delayFeedback = Dial("Delay Feedback", 0.30f, 20f, 940f);
            ModuleInstance delayMix = Dial("Delay Mix", 0f, 20f, 980f);
            ModuleInstance reverbSize = Dial("Reverb Size", 0.5f, 20f, 1020f);
            ModuleInstance reverbMix = Dial("Reverb Mix", 0.12f, 20f, 1060f);
            foreach (ModuleInstance m in new[] { chorusMix, delayTime, delayFeedback, delayMix, reverbSize, reverbMix })
                def.Components.Add(m);

            // One dial drives both output multipliers, so a single setting sets the level of both
            // channels.
            ModuleInstance outputLevel = Dial("Output Level", 0.30f, 20f, 1100f);
            def.Components.Add(outputLevel);

            // core: two string voices, summed
            ModuleInstance s1 = new ModuleInstance { ModuleTypeId = "gen.string", Name = "String 1", EditorX = 400f, EditorY = 20f };
            // Both strings use the same module type and differ only in wiring: string 2 gets extra
            // pitch wires and its own decay, and its output passes through a gain stage before the
            // filter.
            ModuleInstance s2 = new ModuleInstance { ModuleTypeId = "gen.string", Name = "String 2", EditorX = 400f, EditorY = 140f };
            def.Components.Add(s1);
            def.Components.Add(s2);

            // String 2's level trim
            ModuleInstance detunePatch = Mul("String 2 Gain", 560f, 140f);
            // This multiplier takes string 2's output on a and the String 2 Level dial on b; its
            // product goes to both filter inputs.
            def.Components.Add(detunePatch);

            // filter
            ModuleInstance filter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Filter", EditorX = 880f, EditorY = 100f };
            // Both strings feed each filter channel, so left and right enter the filter with the
            // same signals.
            def.Components.Add(filter);

            // amp envelope
            ModuleInstance amp = Adsr("Amp Env", 880f, 300f, 0.001f, 8f, 1f, 0.35f);
            // The literal times here are the module's own parameters; the four Amp dials are also
            // wired to attack, decay, sustain and release below.
            def.Components.Add(amp);

            // key-track trim: note pitch scaled by the Key Track dial, added to the cutoff
            ModuleInstance keyTrackTrim = Mul("Key Track Gain", 1040f, 340f);
            // Both of its inputs use 0..1 wire scales, and its product goes to the same cutoff
            // port as the Cutoff dial.
            def.Components.Add(keyTrackTrim);

            // per-voice amp: filter outputs multiplied by the amp envelope
            ModuleInstance ampGainL = Mul("Amp Gain L", 1200f, 100f);
            // Each filter channel needs its own product, so left and right get separate
            // multipliers that share the same envelope output on b.
            ModuleInstance ampGainR = Mul("Amp Gain R", 1200f, 140f);
            def.Components.Add(ampGainL);
            def.Components.Add(ampGainR);

            // Body — an EQ3 whose mid band gain is driven by the Body dial
            ModuleInstance body2 = new ModuleInstance { ModuleTypeId = "fx.eq3", Name = "Body", EditorX = 1360f, EditorY = 100f };
            // Placed after the amp stage, so body shaping applies to the already enveloped signal.
            def.Components.Add(body2);

            // Chorus / Delay / Reverb chain
            ModuleInstance chorus = new ModuleInstance { ModuleTypeId = "fx.chorus", Name = "Chorus", EditorX = 1520f, EditorY = 100f };
            ModuleInstance delay = new ModuleInstance { ModuleTypeId = "fx.delay", Name = "Delay", EditorX = 1680f, EditorY = 100f };
            ModuleInstance reverb = new ModuleInstance { ModuleTypeId = "fx.reverb2", Name = "Reverb", EditorX = 1840f, EditorY = 100f };
            def.Components.Add(chorus);
            def.Components.Add(delay);
            def.Components.Add(reverb);

            // final output gain
            ModuleInstance outputGainL = Mul("Output Gain L", 2000f, 100f);
            // Last stage; their products are wired to the definition's own outL and outR.
            ModuleInstance outputGainR = Mul("Output Gain R", 2000f, 140f);
            def.Components.Add(outputGainL);
            def.Components.Add(outputGainR);

            // A null source module stands for the incoming voice signal named by the port: pitch,
            // trigger and, further down, gate.
            def.Wires.Add(Wire(null, "pitch", s1.Id, "pitch"));
            def.Wires.Add(Wire(null, "trigger", s1.Id, "trigger"));
            // Decay and damping use a 0..1 scale on both strings, while position is given 0..0.5.
            def.Wires.Add(Wire(decay.Id, "out", s1.Id, "decay", 0f, 1f));
            def.Wires.Add(Wire(damping.Id, "out", s1.Id, "damping", 0f, 1f));
            def.Wires.Add(Wire(position.Id, "out", s1.Id, "position", 0f, 0.5f));
            // Excite carries the selector's whole-number choice, 0 for Pluck or 1 for Strike, so
            // its wire has no scale.
            def.Wires.Add(Wire(excite.Id, "out", s1.Id, "excite"));
            def.Wires.Add(Wire(null, "pitch", s2.Id, "pitch"));
            def.Wires.Add(Wire(null, "trigger", s2.Id, "trigger"));
            // String 2's pitch input ends up with three wires: the voice pitch, the Semis offset
            // scaled -24..24 and the fine detune scaled 0..0.3.
            def.Wires.Add(Wire(semis.Id, "out", s2.Id, "pitch", SecondSemisMin, SecondSemisMax));
            def.Wires.Add(Wire(detune.Id, "out", s2.Id, "pitch", 0f, 0.3f)); // fine detune
            def.Wires.Add(Wire(decay2.Id, "out", s2.Id, "decay", 0f, 1f));
            def.Wires.Add(Wire(damping.Id, "out", s2.Id, "damping", 0f, 1f));
            def.Wires.Add(Wire(position.Id, "out", s2.Id, "position", 0f, 0.5f));
            def.Wires.Add(Wire(excite.Id, "out", s2.Id, "excite"));

            // String 2 Level scales string 2's whole contribution
            def.Wires.Add(Wire(s2.Id, "out", detunePatch.Id, "a"));
            // The level dial is scaled 0..1 onto the multiplier's b input.
            def.Wires.Add(Wire(second.Id, "out", detunePatch.Id, "b", 0f, 1f));

            // sum into the filter
            def.Wires.Add(Wire(s1.Id, "out", filter.Id, "inL"));
            // Each string goes to both inL and inR, so the filter's two channels receive identical
            // input.
            def.Wires.Add(Wire(s1.Id, "out", filter.Id, "inR"));
            def.Wires.Add(Wire(detunePatch.Id, "out", filter.Id, "inL"));
            def.Wires.Add(Wire(detunePatch.Id, "out", filter.Id, "inR"));

            // filter: kind is a whole-number category chosen by the selector
            def.Wires.Add(Wire(filterKind.Id, "out", filter.Id, "kind"));
            // The kind wire above follows the selector's order, 0 LP, 1 HP, 2 BP, 3 Notch; cutoff
            // and resonance take their ranges from the class constants, so changing those
            // constants retunes these wires.
            def.Wires.Add(Wire(cutoff.Id, "out", filter.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz));
            def.Wires.Add(Wire(res.Id, "out", filter.Id, "resonance", FilterResMin, FilterResMax));

            // key tracking: ±8000 Hz on the cutoff
            def.Wires.Add(Wire(null, "pitch", keyTrackTrim.Id, "a", 0f, 1f));
            def.Wires.Add(Wire(keyTrack.Id, "out", keyTrackTrim.Id, "b", 0f, 1f));
            def.Wires.Add(Wire(keyTrackTrim.Id, "out", filter.Id, "cutoff", -8000f, 8000f));

            // amp envelope, gated and triggered per voice
            def.Wires.Add(Wire(null, "gate", amp.Id, "gate"));
            def.Wires.Add(Wire(null, "trigger", amp.Id, "trigger"));
            def.Wires.Add(Wire(attack.Id, "out", amp.Id, "attack", 0f, MaxEnvSeconds));
            def.Wires.Add(Wire(decay3.Id, "out", amp.Id, "decay", 0f, MaxEnvSeconds));
            def.Wires.Add(Wire(sustain.Id, "out", amp.Id, "sustain", 0f, 1f));
            def.Wires.Add(Wire(release.Id, "out", amp.Id, "release", 0f, MaxEnvSeconds));

            // filter through the independent per-voice amp -> body
            def.Wires.Add(Wire(filter.Id, "outL", ampGainL.Id, "a"));
            // Left and right multiply by the same envelope output, so both channels share one gain
            // contour.
            def.Wires.Add(Wire(amp.Id, "out", ampGainL.Id, "b"));
            def.Wires.Add(Wire(filter.Id, "outR", ampGainR.Id, "a"));
            def.Wires.Add(Wire(amp.Id, "out", ampGainR.Id, "b"));
            // The enveloped channels enter the Body EQ.
            def.Wires.Add(Wire(ampGainL.Id, "out", body2.Id, "inL"));
            def.Wires.Add(Wire(ampGainR.Id, "out", body2.Id, "inR"));
            // Body rides midGain (±BodyDb); the mid frequency rides in as a constant
            def.Wires.Add(Wire(body.Id, "out", body2.Id, "midGain", -BodyDb, BodyDb));
            // Added to Components before the wire that uses it, as with every other connected
            // module.
            ModuleInstance bodyCenter = Const("Body Mid Freq", BodyMidHz, 1360f, 220f);
            def.Components.Add(bodyCenter);
            // This wire has no scale range, unlike the midGain wire above.
            def.Wires.Add(Wire(bodyCenter.Id, "out", body2.Id, "midFreq"));
            // The EQ's stereo output feeds the chorus.
            def.Wires.Add(Wire(body2.Id, "outL", chorus.Id, "inL"));
            def.Wires.Add(Wire(body2.Id, "outR", chorus.Id, "inR"));
            def.Wires.Add(Wire(chorusMix.Id, "out", chorus.Id, "mix", 0f, 1f));

            // chorus into delay
            def.Wires.Add(Wire(chorus.Id, "outL", delay.Id, "inL"));
            def.Wires.Add(Wire(chorus.Id, "outR", delay.Id, "inR"));
            // Delay time is scaled 0.001..2.0 and feedback 0..0.95, so feedback's scale stops
            // short of 1.
            def.Wires.Add(Wire(delayTime.Id, "out", delay.Id, "time", 0.001f, 2.0f));
            def.Wires.Add(Wire(delayFeedback.Id, "out", delay.Id, "feedback", 0f, 0.95f));
            def.Wires.Add(Wire(delayMix.Id, "out", delay.Id, "mix", 0f, 1f));

            // delay into reverb; Body Size and Body Mix also drive the reverb
            def.Wires.Add(Wire(delay.Id, "outL", reverb.Id, "inL"));
            def.Wires.Add(Wire(delay.Id, "outR", reverb.Id, "inR"));
            def.Wires.Add(Wire(reverbSize.Id, "out", reverb.Id, "size", 0f, 1f));
            // Reverb size and mix each receive two wires, one from the Reverb dial and one from
            // the matching Body dial.
            def.Wires.Add(Wire(bodySize.Id, "out", reverb.Id, "size", 0f, 1f));
            def.Wires.Add(Wire(reverbMix.Id, "out", reverb.Id, "mix", 0f, 1f));
            def.Wires.Add(Wire(bodyMix.Id, "out", reverb.Id, "mix", 0f, 1f));

            // final output
            def.Wires.Add(Wire(reverb.Id, "outL", outputGainL.Id, "a"));
            // Both channels take the same Output Level dial on b, scaled 0..1.
            def.Wires.Add(Wire(outputLevel.Id, "out", outputGainL.Id, "b", 0f, 1f));
            def.Wires.Add(Wire(reverb.Id, "outR", outputGainR.Id, "a"));
            def.Wires.Add(Wire(outputLevel.Id, "out", outputGainR.Id, "b", 0f, 1f));
            // A null destination makes these products the definition's left and right outputs.
            def.Wires.Add(Wire(outputGainL.Id, "out", null, "outL"));
            def.Wires.Add(Wire(outputGainR.Id, "out", null, "outR"));

            // shared performance stages: glide, velocity and click layer
            SynthVoiceParts.AppendGlideStage(def, 20f, 1140f, 2160f, 20f);
            SynthVoiceParts.AppendVelocityStage(def, 0.75f, 20f, 1180f, 2160f, 120f);
            SynthVoiceParts.AppendClickLayer(def, 20f, 1220f, 40f, 2160f, 220f);

            // store catalog faces
            StoreModuleFaces.Mark(def);

            // Store faces are marked only after every component, wire and appended stage is in
            // place.
            return def;
        }

        #region Helpers (same pattern as the other generator defs)

        /// <summary>
        /// Stores only the initial value; the range a dial covers comes from the scale on each wire
        /// leaving it, so one dial can reach different ranges on different wires.
        /// </summary>
        static ModuleInstance Dial(string name, float value, float x, float y)
        {
            return new ModuleInstance
            {
                ModuleTypeId = "ctl.dial",
                Name = name,
                EditorX = x,
                EditorY = y,
                Params = { { "value", value } }
            };
        }

        /// <summary>ctl.selector = discrete categories: out carries whole
        /// values 0..steps-1.</summary>
        static ModuleInstance Selector(string name, float value, int steps, float x, float y, params string[] names)
        {
            // Steps is stored as the count parameter; the names replace the display choices only
            // when at least one is given, otherwise the existing choices stay. Both callers pass
            // as many names as steps (2 and 4).
            ModuleInstance m = new ModuleInstance
            {
                ModuleTypeId = "ctl.selector",
                Name = name,
                EditorX = x,
                EditorY = y
            };
            m.Params["value"] = value;
            m.Params["count"] = steps;
            if (names != null && names.Length > 0) { m.DisplayChoices.Clear(); m.DisplayChoices.AddRange(names); }
            return m;
        }

        /// <summary>
        /// Has no parameters; its output is the product of whatever is wired to a and b.
        /// </summary>
        static ModuleInstance Mul(string name, float x, float y)
        {
            return new ModuleInstance { ModuleTypeId = "math.mul", Name = name, EditorX = x, EditorY = y };
        }

        /// <summary>
        /// Holds a fixed value that no control moves; used here only for the Body EQ's mid
        /// frequency.
        /// </summary>
        static ModuleInstance Const(string name, float value, float x, float y)
        {
            return new ModuleInstance
            {
                ModuleTypeId = "math.const",
                Name = name,
                EditorX = x,
                EditorY = y,
                Params = { { "value", value } }
            };
        }

        /// <summary>
        /// The four times and level become the envelope's own parameters; wired dials target the
        /// same names.
        /// </summary>
        static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release)
        {
            return new ModuleInstance
            {
                ModuleTypeId = "env.adsr",
                Name = name,
                EditorX = x,
                EditorY = y,
                Params =
                {
                    { "attack", attack }, { "decay", decay }, { "sustain", sustain }, { "release", release }
                }
            };
        }

        /// <summary>
        /// Null module ids mark connections to the definition's own ports, and the scale bounds
        /// stay null when omitted, which is how the unscaled wires are built.
        /// </summary>
        static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null)
        {
            return new Wire
            {
                FromModuleId = from,
                FromPortId = fromPort,
                ToModuleId = to,
                ToPortId = toPort,
                ScaleMin = scaleMin,
                ScaleMax = scaleMax
            };
        }

        #endregion
    }
}
