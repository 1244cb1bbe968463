/*
 * Builds a complete demo Song in code. Its single pattern holds nine notes on the same pitch for
 * the whole length, and each note's pitch contour comes from a per-voice table of bend vertices.
 * Build turns each table row into a BendVertex list and makes a synth channel whose note device
 * allows nine voices. It then appends saturator, filter, delay and reverb devices configured
 * through SetControl, and automates the filter cutoff. Dial maps a real-world value into the 0–1
 * range that controls and automation points take, so both SetControl callers and AddPoint pass
 * through it.
 */
namespace Selbevex.Audio
{
    /// <summary>The "Too many chords" demo song.</summary>
    public static class TooManyChordsDemoSong
    {
        // The sustained note IS the chord: nine voices of one saw, no
        // retriggers, every chord change drawn as a bend curve.
        const float Unison = 60f; // C4
        /// <summary>
        /// The length of every note in beats. It equals the last vertex time (84.0) in each
        /// VoiceBends row; against the pattern's 21 bars that is four beats per bar.
        /// </summary>
        const double HeldBeats = 84d;

        // Velocity spread: an equal unison reads as one note. Voices are
        // ordered high→low, so the low voices speak hard.
        static readonly float[] Velocities = { 0.7f, 0.74f, 0.78f, 0.82f, 0.86f, 0.9f, 0.94f, 0.97f, 1f };

        // (beats, semitones, curvature) per voice, relative to the held C4.
        static readonly (double beats, float st, float curv)[][] VoiceBends = new (double beats, float st, float curv)[][]
        {
            // voice 0
            new[]
            {
                (0.0, 0.22f, 0.05f), (7.5, 32.724f, -1f), (8.5, 36f, -1f), (63.5, 36f, -0.15f),
                (64.0, 32f, -1f), (67.0, 32f, 0.4f), (67.375, 34.55f, -1f), (67.8125, 36f, 0f),
                (80.5, 1.47f, -1f), (81.5, 0.22f, 0f), (84.0, 0.22f, 0f)
            },
            // voice 1
            new[]
            {
                (0.0, -0.16f, 0.05f), (7.5, 24.543f, -1f), (8.5, 27f, -1f),
                (10.25, 27f, -1f), (11.125, 28f, 1f), (12.0, 29f, -1f), (23.125, 29f, -0.2f),
                (24.0, 27f, -1f), (27.625, 27f, -0.5f), (28.25, 29f, -1f), (39.25, 29f, -0.3f),
                (40.125, 27f, -1f), (43.5, 27f, -0.25f), (44.25, 29f, -1f), (59.0, 29f, -0.5f),
                (59.5, 28f, -1f), (63.0625, 28f, 0.55f), (63.5, 27f, -1f), (68.25, 27f, 0f), (80.5, 1.134f, -1f), (81.5, -0.16f, 0f), (84.0, -0.16f, 0f)
            },
            // voice 2
            new[]
            {
                (0.0, 0.11f, 0.05f), (7.5, 21.816f, -1f), (8.5, 24f, -1f), (68.25, 24f, 0f), (80.5, 1.008f, -1f), (81.5, 0.11f, 0f), (84.0, 0.11f, 0f)
            },
            // voice 3
            new[]
            {
                (0.0, -0.06f, 0.05f), (7.5, 15.453f, -1f), (8.5, 17f, -1f), (11.125, 17f, -0.1f), (12.25, 19f, -1f),
                (15.0625, 19f, -0.05f), (16.0625, 17f, -1f), (27.25, 17f, -0.2f), (28.25, 19f, -1f), (31.375, 19f, -0.05f), (31.9375, 20f, -1f), (35.6875, 20f, -0.65f),
                (36.1875, 19f, -1f), (39.1875, 19f, -0.1f), (40.125, 17f, -1f), (43.75, 17f, -0.35f), (44.3125, 19f, -1f), (47.4375, 19f, -0.2f), (48.1875, 16f, -1f),
                (51.125, 16f, -0.5f), (51.625, 17f, -1f), (59.4375, 17f, -0.5f), (59.9375, 16f, -1f), (62.8125, 16f, -0.2f), (63.3125, 15f, -1f), (67.375, 15f, 0.7f), (68.25, 17f, 0f), (80.5, 0.714f, -1f), (81.5, -0.06f, 0f), (84.0, -0.06f, 0f)
            },
            // voice 4
            new[]
            {
                (0.0, 0f, -0.15f), (8.5, 8f, -1f), (12.0, 8f, -0.55f), (12.375, 7f, -1f), (15.4375, 7f, -0.3f), (16.3125, 9f, -1f), (19.0625, 9f, -0.1f), (19.625, 12f, -1f), (22.9375, 12f, -0.4f),
                (23.25, 9.35f, -0.65f), (23.4375, 8.31f, 0.3f), (23.75, 8.64f, 0.05f), (24.0, 8f, -1f), (27.6875, 8f, 1f), (28.375, 7f, -1f),
                (31.25, 7f, -0.1f), (32.1875, 12f, -1f), (35.9375, 12f, -0.1f), (36.1875, 9.5f, -0.45f), (36.4375, 7f, -1f), (39.4375, 7f, 0.4f),
                (39.875, 9f, -1f), (40.0625, 9.26f, -0.35f), (40.4375, 8f, -1f), (43.9375, 8f, -0.2f), (44.375, 7f, 1f), (47.8125, 8f, -1f), (51.25, 7f, 0f), (51.8125, 8f, -1f),
                (62.6875, 8f, -0.5f), (63.8125, 12f, -1f), (67.375, 12f, 1f), (67.8125, 10.39f, -0.9f), (68.25, 8f, -0.15f), (81.5, 0f, 0f), (84.0, 0f, 0f),
            },
            // voice 5
            new[]
            {
                (0.0, 0.06f, -0.15f), (8.5, 5f, -1f), (19.125, 5f, 0.05f), (19.75, 1.7f, -0.25f), (20.375, 5f, -1f), (23.25, 5f, 0f),
                (23.8125, 3.38f, -0.05f), (24.375, 5f, -1f), (35.8125, 5f, -0.15f), (36.3125, 3f, -1f), (39.5, 3f, -1f), (39.8125, 2.44f, 0.3f),
                (40.3125, 5f, -1f), (47.8125, 5f, -0.15f), (48.3125, 4f, -1f), (51.25, 4f, -0.05f), (51.8125, 5f, -1f), (59.4375, 5f, -0.4f),
                (59.9375, 4f, -1f), (62.4375, 4f, -1f), (63.125, 5f, -0.55f), (63.5625, 2.34f, 0.9f), (63.9375, 3f, 0.8f), (81.5, 0.06f, 0f), (84.0, 0.06f, 0f),
            },
            // voice 6
            new[]
            {
                (0.0, -0.11f, -0.15f), (8.5, -4f, -1f), (11.75, -4f, 0f), (12.3125, -2f, -1f), (15.4375, -2f, -0.25f),
                (15.875, -4.5f, 0.15f), (16.3125, -7f, -1f), (19.25, -7f, -1f), (19.5, -6f, 0.65f), (20.25, -2f, -1f), (23.0625, -2f, -0.1f),
                (23.875, -4.26f, -1f), (27.6875, -4f, -0.15f), (28.25, -2f, -1f), (31.1875, -2f, 0.1f), (31.6875, -1f, -0.1f), (32.25, -2f, -1f),
                (35.8125, -2f, -0.15f), (36.3125, -4f, -1f), (39.25, -4f, -0.65f), (39.875, -5f, 0.75f), (40.375, -4f, -1f), (43.8125, -4f, -0.55f),
                (44.3125, -2f, -1f), (47.5625, -2f, -0.25f), (48.25, 0f, -1f), (55.1875, 0f, -1f), (55.375, -0.73f, 0.4f), (56.0625, -4f, -1f),
                (62.375, -4f, 0.4f), (62.9375, -2.48f, 0.1f), (63.4375, -5.49f, 0.05f), (63.9375, -4f, -1f), (68.25, -4f, -0.15f), (81.5, -0.11f, 0f), (84.0, -0.11f, 0f),
            },
            // voice 7
            new[]
            {
                (0.0, 0.16f, 0.05f), (7.5, -9.999f, -1f), (8.5, -11f, -1f), (11.8125, -11f, -0.5f), (12.3125, -9f, -1f), (15.9375, -9f, -0.15f), (16.4375, -11f, -1f), (19.0625, -11f, -0.95f), (19.6875, -12.5f, 1f), (20.3125, -14f, -1f),
                (23.8125, -14f, -0.25f), (24.3125, -11f, -1f), (27.6875, -11f, -0.2f), (28.25, -9f, -1f), (31.5625, -9f, -1f), (32.0, -11.5f, -0.35f),
                (32.375, -14f, -1f), (35.3125, -14f, 0f), (35.875, -11f, -1f), (43.8125, -11f, -0.4f), (44.3125, -9f, -1f), (47.75, -9f, -0.2f), (48.25, -8f, -1f),
                (51.5, -8f, -0.1f), (52.0625, -11f, -1f), (55.25, -11f, -0.1f), (55.6875, -9.65f, 0.1f), (56.1875, -11f, -1f),
                (62.4375, -11f, 0.35f), (63.0, -9f, 0.05f), (63.5625, -11f, -1f), (68.25, -11f, 0f), (80.5, -0.462f, -1f), (81.5, 0.16f, 0f), (84.0, 0.16f, 0f),
            },
            // voice 8
            new[]
            {
                (0.0, -0.22f, 0.05f), (7.5, -20.907f, -1f), (8.5, -23f, -1f), (11.8125, -23f, -0.35f), (12.3125, -21f, -1f), (15.75, -21f, -0.05f), (16.3125, -19f, -1f), (23.625, -19f, 0.1f), (24.3125, -23f, -1f),
                (27.75, -23f, -0.3f), (28.3125, -21f, -1f), (31.1875, -21f, 0.15f), (31.9375, -19f, -0.25f), (32.625, -21f, -1f), (39.875, -21f, -0.05f), (40.4375, -23f, -1f),
                (43.8125, -23f, -0.3f), (44.3125, -21f, -1f), (47.75, -21f, -0.5f), (48.25, -20f, -1f), (51.8125, -20f, -0.5f), (52.3125, -19f, -1f), (55.25, -19f, 0.25f),
                (56.0625, -23f, -1f), (62.4375, -23f, 0.15f), (63.125, -20.57f, 0.2f), (63.6875, -23f, -1f), (68.25, -23f, 0f), (80.5, -0.966f, -1f), (81.5, -0.22f, 0f), (84.0, -0.22f, 0f),
            }
        };

        /// <summary>
        /// "Too many chords": one line and nine saw voices as nine held
        /// <see cref="Selbevex.Core.Note"/>s. Every chord in the piece is a bend curve
        /// drawn on those nine notes; every voice plays through the SAME chain,
        /// each with its own velocity.
        /// </summary>
        public static Selbevex.Core.Song Build()
        {
            // The song is two bars longer than the 21-bar pattern. The last cutoff point sits at
            // beat 92, after the notes end at beat 84.
            var song = new Selbevex.Core.Song
            {
                Name = "Too many chords",
                Author = "selbevex studio",
                Blurb = "Nine saw voices that never retrigger: every chord in the piece is a bend curve drawn on nine held C4s.",
                Bpm = 120,
                LengthBars = 23
            };
            // These four definitions are registered on the song as well as the device instances
            // built from them further down.
            song.ModuleDefinitions.Add(StockEffects.BuildFilter());
            song.ModuleDefinitions.Add(StockEffects.BuildSaturator());
            song.ModuleDefinitions.Add(StockEffects.BuildDelay());
            song.ModuleDefinitions.Add(StockEffects.BuildReverb());

            // ---- the line: nine held C4s, one per voice, each bent per chord ----
            var line = new Selbevex.Core.Pattern { Name = "Too many chords", LengthBars = 21.0 };
            // Index i ties VoiceBends[i] to Velocities[i], so both arrays must keep the same
            // count. A tenth bend row without a tenth velocity throws IndexOutOfRangeException.
            for (int i = 0; i < VoiceBends.Length; i++)
            {
                // Each tuple becomes one vertex, in table order. Rows start and end on small
                // offsets, such as voice 0's +0.22 semitones, which detune slightly around C4. The
                // large moves in between are the chords: voice 0 reaches +36, three octaves up, by
                // beat 8.5.
                var bend = new System.Collections.Generic.List<Selbevex.Core.BendVertex>(VoiceBends[i].Length);
                foreach (var (beats, semis, curv) in VoiceBends[i])
                {
                    bend.Add(new Selbevex.Core.BendVertex { Beats = beats, Semitones = semis, Curvature = curv });
                }

                // Every note starts at beat 0 with the same pitch and length, so the nine notes
                // differ only in velocity and bend.
                line.Notes.Add(new Selbevex.Core.Note
                {
                    Pitch = Unison,
                    StartBeats = 0,
                    LengthBeats = HeldBeats,
                    Velocity = Velocities[i],
                    Bend = bend
                });
            }
            song.Patterns.Add(line);

            // ---- the voice: one shared chain, nine voices ----
            Selbevex.Core.Channel voice = ModuleRegistry.CreateSynthChannel("Saws");
            voice.MixerVolume = 1f;
            // Chain[0] is used as the note device of the channel CreateSynthChannel returns, and
            // its Components[0] is used as the sound source below.
            Selbevex.Core.ChainDevice note = voice.Chain[0];
            // Nine, one per held note, since all nine sound together for the full length.
            note.MaxVoices = 9;

            // soft attack, barely any decay, sustain 1, hefty release — and
            // low gain so nine voices at once stay in range.
            Selbevex.Core.ModuleInstance saw = note.Components[0];
            saw.Params["wave"] = 1f;
            saw.Params["attack"] = 1.2f;
            saw.Params["decay"] = 0.1f;
            saw.Params["sustain"] = 1f;
            saw.Params["release"] = 2.5f;
            saw.Params["gain"] = 0.06f;

            // saturator, feather-light
            Selbevex.Core.ChainDevice saturator = StockEffects.DeviceFrom(StockEffects.BuildSaturator());
            // SetControl throws if a name is missing, so a renamed control in the stock effects
            // makes Build fail instead of leaving a default value.
            SetControl(saturator, "Drive", 0.2f);
            SetControl(saturator, "Character", 0f);
            SetControl(saturator, "Mix", 1f);
            voice.Chain.Add(saturator);

            // lowpass, its cutoff automated below
            Selbevex.Core.ChainDevice filter = StockEffects.DeviceFrom(StockEffects.BuildFilter());
            SetControl(filter, "Kind", 0f);
            // Dial maps 1400 Hz on the 20–12000 range to (1400 − 20) / 11980 ≈ 0.115.
            SetControl(filter, "Cutoff", Dial(1400f, 20f, 12000f));      // 1.4 kHz
            // A resonance of 1.1 on the 0.5–10 range gives 0.6 / 9.5 ≈ 0.063.
            SetControl(filter, "Resonance", Dial(1.1f, 0.5f, 10f));
            SetControl(filter, "Slope", 1f);
            voice.Chain.Add(filter);

            // delay: dotted eighth, ping-pong
            Selbevex.Core.ChainDevice delay = StockEffects.DeviceFrom(StockEffects.BuildDelay());
            // 0.375 s on the 0.001–2 range gives 0.374 / 1.999 ≈ 0.187.
            SetControl(delay, "Time", Dial(0.375f, 0.001f, 2f));          // = 60/120*0.75
            // 0.30 / 0.95 ≈ 0.316.
            SetControl(delay, "Feedback", Dial(0.30f, 0f, 0.95f));
            SetControl(delay, "Ping-pong", 1f);
            SetControl(delay, "Damping", Dial(0.5f, 0f, 1f));
            SetControl(delay, "Mix", 0.16f);
            voice.Chain.Add(delay);

            // reverb, small and dark
            Selbevex.Core.ChainDevice reverb = StockEffects.DeviceFrom(StockEffects.BuildReverb());
            SetControl(reverb, "Size", 0.5f);
            SetControl(reverb, "Damping", 0.6f);
            SetControl(reverb, "Mix", 0.17f);
            voice.Chain.Add(reverb);
            // Computed from the chain only after all four effects are appended, in the order note,
            // saturator, filter, delay, reverb.
            voice.Wires = Selbevex.Core.ChainMath.DefaultFlowWires(voice.Chain);

            // filter opens over the first bars, holds, then closes over the ending.
            Selbevex.Core.ModuleInstance cutoff = filter.Components.Find(c => c.Name == "Cutoff");
            // SetControl has already found a Cutoff control on this device, so this check passes
            // for the stock filter.
            if (cutoff != null)
            {
                // ParamId "value" is the same key SetControl writes for the static 1.4 kHz
                // setting, so the lane drives that same dial.
                var lane = new Selbevex.Core.AutomationLane { ModuleInstanceId = cutoff.Id, ParamId = "value" };
                // Points are added in time order. AddPoint runs each frequency through Dial with
                // the cutoff range, so 700 Hz becomes 680 / 11980 ≈ 0.057.
                AddPoint(lane, 0.0, 700f);
                AddPoint(lane, 8.0, 3200f);
                AddPoint(lane, 32.0, 4600f);
                AddPoint(lane, 64.0, 4600f);
                AddPoint(lane, 68.0, 3800f);
                // The ramp from 3800 Hz at beat 68 down to 900 Hz at beat 81 spans the notes'
                // return to their starting offsets by beat 81.5.
                AddPoint(lane, 81.0, 900f);
                AddPoint(lane, 92.0, 600f);
                voice.AutomationLanes.Add(lane);
            }

            // ---- master ----
            song.Channels.Add(new Selbevex.Core.Channel { IsMaster = true, Name = "Master", MixerVolume = 1f });
            song.Channels.Add(voice);
            // The clip places the single pattern at bar 0. Ceiling keeps a fractional pattern
            // length from being cut short, and 21.0 stays 21.
            voice.Clips.Add(new Selbevex.Core.LoopClip
            {
                Bar = 0,
                LengthBars = (int)System.Math.Ceiling(line.LengthBars),
                LengthTicks = line.LengthTicks,
                PatternId = line.Id
            });

            return song;
        }

        /// <summary>
        /// A linear map of value into 0–1 across [min, max], clamped at both ends, so 15000 Hz on
        /// the cutoff range clamps to 1. A degenerate range (max ≤ min) yields 0 instead of
        /// dividing by zero.
        /// </summary>
        static float Dial(float value, float min, float max)
        {
            return max > min ? System.Math.Clamp((value - min) / (max - min), 0f, 1f) : 0f;
        }

        static void SetControl(Selbevex.Core.ChainDevice device, string name, float dialValue)
        {
            // Takes the first component whose name matches exactly. The thrown message names both
            // the device and the control.
            Selbevex.Core.ModuleInstance control = device.Components.Find(c => c.Name == name)
                ?? throw new System.InvalidOperationException(device.Name + " has no '" + name + "' control");
            control.Params["value"] = dialValue;
        }

        static void AddPoint(Selbevex.Core.AutomationLane lane, double beats, float cutoffHz)
        {
            // The 20–12000 Hz range repeats the one used for the filter's static Cutoff and must
            // stay equal to it, or automated and static values would disagree.
            lane.Points.Add(new Selbevex.Core.AutomationPoint { Beats = beats, Value = Dial(cutoffHz, 20f, 12000f) });
        }
    }
}
