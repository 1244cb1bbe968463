using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Builds the all-synth demo song ("Three Blind Mice"): a synth-only, public-domain
/// demonstration that exercises synth channels, the four-tap-echo effect device,
/// automation, per-clip length, the pitch-stretch engine and the WAVE channel — with no
/// sample loops at all (the one WAVE channel plays a tiny generated mallet wave bank, so
/// nothing depends on bundled library content).
/// </summary>
public static class SynthDemoSong
{
    // General MIDI note numbers.
    private const float C2 = 36, G2 = 43, C3 = 48, C4 = 60, D4 = 62, E4 = 64, F4 = 65,
        G4 = 67, A4 = 69, B4 = 71, C5 = 72;

    /// <summary>The synth-only demo song. Pure data, no IO.</summary>
    public static Song Build()
    {
        Song song = new()
        {
            Name = "Three Blind Mice (synth demo)",
            Author = "selbevex studio",
            Blurb = "All-synth demo of the public-domain round — no sample loops.",
            Bpm = 108,
            LengthBars = 14,
            PitchEngine = "FFTStretch",
        };

        // The round's phrases, plus a closing phrase with a held final note.
        Pattern melody = AddPattern(song, "Three blind mice", 2, bar => Phrase(bar,
            (E4, 0, 0.9), (D4, 1, 0.9), (C4, 2, 1.8)));
        Pattern melody2 = AddPattern(song, "See how they run", 2, bar => Phrase(bar,
            (G4, 0, 0.9), (F4, 1, 0.45), (F4, 1.5, 0.45), (E4, 2, 1.8)));
        Pattern melody3 = AddPattern(song, "The farmer's wife", 2, bar => Phrase(bar,
            (G4, 0, 0.45), (C5, 0.5, 0.45), (C5, 1, 0.45), (B4, 1.5, 0.45),
            (A4, 2, 0.45), (B4, 2.5, 0.45), (C5, 3, 0.45), (G4, 3.5, 0.45)));
        // Built without AddPattern because its held final C4 (beats 4 to 7.6) belongs to the
        // second bar, not to a repeated per-bar phrase.
        Pattern melodyStretch = new() { Name = "As three blind mice", LengthBars = 2 };
        melodyStretch.Notes.AddRange(Phrase(0, (E4, 0, 0.9), (D4, 1, 0.9), (C4, 2, 1.8)));
        melodyStretch.Notes.Add(new Note { Pitch = C4, StartBeats = 4, LengthBeats = 3.6, Velocity = 0.9f });
        song.Patterns.Add(melodyStretch);
        Pattern bass = AddPattern(song, "Bass root-fifth", 2, bar => Phrase(bar, (C3, 0, 1.9), (G2, 2, 1.9)));
        Pattern arp = AddPattern(song, "Arp C major", 1, bar => Phrase(bar, new (float, double, double)[]
        {
            (C4, 0, 0.4), (E4, 0.5, 0.4), (G4, 1, 0.4), (E4, 1.5, 0.4),
            (C4, 2, 0.4), (E4, 2.5, 0.4), (G4, 3, 0.4), (E4, 3.5, 0.4),
        }, velocity: 0.6f));
        Pattern pulse = AddPattern(song, "Pulse", 1, bar => Phrase(bar,
            (C2, 0, 0.2), (C2, 1, 0.2), (C2, 2, 0.2), (C2, 3, 0.2)));

        // The generated WAVE-bank mallet wave: eight decaying hits, one per beat at the
        // song's tempo, played by a single note spanning the two-bar pattern.
        song.WaveBank.Entries.Add(new WaveBankEntry
        {
            Name = "Mallet hits",
            Pcm = BuildMalletPcm(song.Bpm),
            SampleRate = 44100,
        });
        Pattern waveMelody = new() { Name = "Wave hits", LengthBars = 2 };
        // A single 8-beat note covers the whole two-bar pattern, matching the eight one-beat hits
        // in the wave.
        waveMelody.Notes.Add(new Note { Pitch = 0, StartBeats = 0, LengthBeats = 8, Velocity = 1f });
        song.Patterns.Add(waveMelody);

        // Master, then the synth channels; the lead runs through a four-tap echo whose
        // feedback is automated over the song.
        song.Channels.Add(new Channel { IsMaster = true, Name = "Master", MixerVolume = 0.75f });
        Channel lead = SynthChannel("Lead", wave: 2, 0.01f, 0.12f, 0.6f, 0.15f, 0.4f, 0.8f);
        song.ModuleDefinitions.Add(FourTapEchoModule.Build());
        ChainDevice lfo = FourTapEchoModule.BuildDevice();
        lead.Chain.Add(lfo);
        // Wires are derived from the chain, so this must run after the echo device is added.
        lead.Wires = ChainMath.DefaultFlowWires(lead.Chain);
        // If the device has no component named "Feedback", the lead simply gets no automation
        // lane.
        ModuleInstance? feedback = lfo.Components.Find(c => c.Name == "Feedback");
        if (feedback != null)
        {
            AutomationLane feedbackLane = new() { ModuleInstanceId = feedback.Id, ParamId = "value" };
            feedbackLane.Points.Add(new AutomationPoint { Beats = 0, Value = 0.1f });
            // Beats 16, 32 and 48 fall at bars 4, 8 and 12 at four beats per bar.
            feedbackLane.Points.Add(new AutomationPoint { Beats = 16, Value = 0.8f });
            feedbackLane.Points.Add(new AutomationPoint { Beats = 32, Value = 0.15f });
            feedbackLane.Points.Add(new AutomationPoint { Beats = 48, Value = 0.75f });
            lead.AutomationLanes.Add(feedbackLane);
        }
        Channel bassSynth = SynthChannel("Bass", wave: 1, 0.008f, 0.1f, 0.7f, 0.12f, 0.5f, 0.7f);
        Channel arpSynth = SynthChannel("Arp", wave: 2, 0.003f, 0.06f, 0.25f, 0.08f, 0.35f, 0.6f);
        Channel synthPulse = SynthChannel("Pulse", wave: 0, 0.001f, 0.09f, 0f, 0.05f, 0.9f, 0.7f);
        Channel waves = ModuleRegistry.CreateWaveChannel("Waves", synthFrequencyChain: false);
        waves.MixerVolume = 0.7f;
        song.Channels.Add(lead);
        song.Channels.Add(bassSynth);
        song.Channels.Add(arpSynth);
        song.Channels.Add(synthPulse);
        song.Channels.Add(waves);

        // Seven two-bar lead clips cover bars 0 to 13, the whole 14-bar song.
        PlaceClip(lead, melody, bar: 0);
        PlaceClip(lead, melody2, bar: 2);
        PlaceClip(lead, melody, bar: 4);
        PlaceClip(lead, melody2, bar: 6);
        PlaceClip(lead, melody3, bar: 8);
        PlaceClip(lead, melody3, bar: 10);
        PlaceClip(lead, melodyStretch, bar: 12);
        // The explicit lengths stretch the short patterns to the song end. For example, bar 4 + 10
        // = 14 and bar 8 + 6 = 14.
        PlaceClip(bassSynth, bass, bar: 4, lengthBars: 10);
        PlaceClip(arpSynth, arp, bar: 4, lengthBars: 10);
        PlaceClip(synthPulse, pulse, bar: 8, lengthBars: 6);
        PlaceClip(waves, waveMelody, bar: 8, lengthBars: 6);

        // Conversion notes and the just-converted flag are cleared so the built song carries
        // neither.
        SampleClipConversion.Convert(song);
        song.ConversionNotes = null;
        song.ConversionJustHappened = false;
        return song;
    }

    /// <summary>
    /// Eight decaying two-partial mallet hits, one per beat at the given tempo, as 16-bit
    /// stereo PCM at 44.1 kHz.
    /// </summary>
    private static byte[] BuildMalletPcm(int bpm)
    {
        const int sampleRate = 44100;
        // One beat of samples, truncated: at 108 BPM, 44100 * 60 / 108 = 24500 samples.
        int hitSamples = (int)(sampleRate * 60f / bpm);
        int totalSamples = hitSamples * 8;
        float[] freqs = { 261.63f, 196f, 329.63f, 196f, 261.63f, 196f, 392f, 196f };
        // Four bytes per frame (16-bit left, 16-bit right), so 108 BPM gives 8 * 24500 * 4 =
        // 784000 bytes.
        byte[] pcm = new byte[totalSamples * 4];
        for (int hit = 0; hit < freqs.Length; hit++)
        {
            float freq = freqs[hit];
            int start = hit * hitSamples;
            // Keeps each hit inside the buffer; with eight frequencies and eight hits it always
            // equals hitSamples.
            int count = Math.Min(hitSamples, totalSamples - start);
            for (int i = 0; i < count; i++)
            {
                // Time restarts at zero for every hit, so each hit gets its own attack and decay.
                double t = i / (double)sampleRate;
                // After one beat (about 0.556 s at 108 BPM) the envelope is near exp(-5) ≈ 0.0067,
                // so hits barely overlap in sound.
                double envelope = Math.Exp(-t * 9);
                // The peak is at most (1 + 0.35) * 9000 = 12150, well inside the 16-bit range; the
                // clamp only protects the cast.
                short sample = (short)Math.Clamp(
                    (Math.Sin(2 * Math.PI * freq * t) + 0.35 * Math.Sin(2 * Math.PI * freq * 2 * t)) * envelope * 9000,
                    -32768, 32767);
                int offset = (start + i) * 4;
                // Little-endian, low byte first, with the same sample written to both stereo
                // channels.
                pcm[offset] = (byte)sample;
                pcm[offset + 1] = (byte)(sample >> 8);
                pcm[offset + 2] = (byte)sample;
                pcm[offset + 3] = (byte)(sample >> 8);
            }
        }
        return pcm;
    }

    private static Pattern AddPattern(Song song, string name, int lengthBars,
        Func<int, IEnumerable<Note>> barNotes)
    {
        Pattern p = new() { Name = name, LengthBars = lengthBars };
        for (int bar = 0; bar < lengthBars; bar++)
            p.Notes.AddRange(barNotes(bar));
        song.Patterns.Add(p);
        return p;
    }

    /// <summary>Phrase helper; each note is (pitch, startBeat-within-bar,
    /// length-in-beats).</summary>
    private static IEnumerable<Note> Phrase(int bar, params (float pitch, double start, double len)[] notes) =>
        Phrase(bar, notes, velocity: 0.9f);

    /// <summary>
    /// Assumes four beats per bar. For example, bar 1 with start 1.5 gives StartBeats 5.5.
    /// </summary>
    private static IEnumerable<Note> Phrase(int bar, (float pitch, double start, double len)[] notes, float velocity)
    {
        foreach ((float pitch, double start, double len) in notes)
            yield return new Note
            {
                Pitch = pitch,
                StartBeats = bar * 4d + start,
                LengthBeats = len,
                Velocity = velocity,
            };
    }

    /// <summary>A creatable synth channel with its tone parameters written directly onto
    /// the first component of its first chain device.</summary>
    private static Channel SynthChannel(string name, float wave, float attack, float decay, float sustain,
        float release, float gain, float volume)
    {
        Channel ch = ModuleRegistry.CreateSynthChannel(name);
        ch.MixerVolume = volume;
        // Requires the created synth channel to have at least one device with at least one
        // component, or indexing throws.
        ModuleInstance tone = ch.Chain[0].Components[0];
        tone.Params["wave"] = wave;
        tone.Params["attack"] = attack;
        tone.Params["decay"] = decay;
        tone.Params["sustain"] = sustain;
        tone.Params["release"] = release;
        tone.Params["gain"] = gain;
        return ch;
    }

    /// <summary>Drops a clip on a channel referencing a shared pattern. lengthBars overrides
    /// the clip length (defaults to just covering the referenced pattern's own length) for
    /// parts that want to play longer or shorter than that.</summary>
    private static void PlaceClip(Channel channel, Pattern pattern, int bar, int? lengthBars = null) =>
        channel.Clips.Add(new LoopClip
        {
            Bar = bar,
            LengthBars = lengthBars ?? (int)Math.Ceiling(pattern.LengthBars),
            LengthTicks = lengthBars.HasValue ? -1 : pattern.LengthTicks,
            PatternId = pattern.Id,
        });
}
