using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A 40-bar original drum-and-bass arrangement inspired by Barber's "Adagio for Strings": open it up with
/// a soft, slow pad and the motif on an EP; punch in the trap breakbeat and the bass for the drop; ease
/// into a soft breakdown of the same motif on the EPs and chip synths; and then layer pad chords, stabs,
/// brass, chip lead, sub, bass, the trap kit's breakbeat and the crash into a 4-bar climax behind an
/// octave-up quote of the motif. Sits at 174 BPM.
/// </summary>
public static class AdagioDnbDemoSong
{
    // Bass roots use MIDI pitch 34-41.
    const float Bb1 = 34, C2 = 36, D2 = 38, F2 = 41;

    // Pad voicings and the motif use MIDI pitch 48-74; the climax and arp lines go higher.
    const float C3 = 48, D3 = 50, E3 = 52, F3 = 53, G3 = 55, A3 = 57, Bb3 = 58;
    /// <summary>
    /// Pitches are MIDI note numbers with C4 = 60, so each octave is 12 above the one below.
    /// </summary>
    const float C4 = 60, D4 = 62, E4 = 64, F4 = 65, G4 = 67, A4 = 69, Bb4 = 70;
    const float C5 = 72, D5 = 74;

    // Drum-kit voices.
    const float DrumKick = 36, DrumSnare = 37, DrumClap = 38, DrumClosedHat = 39, DrumOpenHat = 40;

    // Synth drum kit crash.
    const float SynthCrash = 43;

    public static Song Build()
    {
        var song = new Song
        {
            Name = "Adagio (Drum & Bass Rework)",
            Author = "selbevex studio",
            Blurb = "A 40-bar original DnB arrangement in the spirit of Barber's Adagio for Strings — " +
                    "quiet build, full-energy drop, a hushed retro-chip breakdown, and a climax layering " +
                    "nearly every new instrument from this build-out.",
            Bpm = 174,
            LengthBars = 40
        };

        // ---- Modules ----
        song.ModuleDefinitions.Add(FreyjaModule.Build());
        song.ModuleDefinitions.Add(RhodineModule.Build());
        song.ModuleDefinitions.Add(LadderOneModule.Build());
        song.ModuleDefinitions.Add(NovaModule.Build());
        song.ModuleDefinitions.Add(OpStackModule.Build());
        song.ModuleDefinitions.Add(GenesisFmModule.Build());
        song.ModuleDefinitions.Add(ChipModule.Build());
        song.ModuleDefinitions.Add(TrapKitModule.Build());
        song.ModuleDefinitions.Add(VintageKitModule.Build());
        song.ModuleDefinitions.Add(SynthDrumKitModule.Build());

        DrumKitWaveBanks.AppendAll(song);

        // ---- Preset per role ----
        var pad = Single(FreyjaPresets.BuildAll(), "Lush Pad");
        var epBuild = Single(RhodinePresets.BuildAll(), "Soft EP");
        var epBreakdown = Single(RhodinePresets.BuildAll(), "Classic EP");
        var sub = Single(LadderOnePresets.BuildAll(), "Sub Bass");
        var bass = Single(NovaPresets.BuildAll(), "Wobble Bass");
        var stab = Single(OpStackPresets.BuildAll(), "Brass Stab");
        var brass = Single(GenesisFmPresets.BuildAll(), "Genesis Brass");
        var lead = Single(ChipPresets.BuildAll(), "NES pulse lead");
        var chipA = Single(ChipPresets.BuildAll(), "C64 lead");
        var chipB = Single(ChipPresets.BuildAll(), "POKEY grind");

        // ---- Audio channel chains, one per instrument ----
        var padCh = InstrumentChannel("Pad", FreyjaModule.BuildDevice(), pad, vol: 0.5f);
        var epBuildCh = InstrumentChannel("EP Build", RhodineModule.BuildDevice(), epBuild, vol: 0.55f);
        var epBreakdownCh = InstrumentChannel("EP Breakdown", RhodineModule.BuildDevice(), epBreakdown, vol: 0.4f);
        var subCh = InstrumentChannel("Sub", LadderOneModule.BuildDevice(), sub, vol: 0.8f);
        var bassCh = InstrumentChannel("Bass", NovaModule.BuildDevice(), bass, vol: 0.75f);
        var stabCh = InstrumentChannel("Stabs", OpStackModule.BuildDevice(), stab, vol: 0.6f);
        var brassCh = InstrumentChannel("Brass", GenesisFmModule.BuildDevice(), brass, vol: 0.5f);
        var leadCh = InstrumentChannel("8-Bit Lead", ChipModule.BuildDevice(), lead, vol: 0.3f);
        var arpCh = InstrumentChannel("Arp", ChipModule.BuildDevice(), chipA, vol: 0.35f);
        var droneCh = InstrumentChannel("Drone", ChipModule.BuildDevice(), chipB, vol: 0.3f);
        var tripleDarkCh = DrumChannel("Trap Kit", TrapKitModule.BuildDevice(), vol: 0.85f);
        var vintageCh = DrumChannel("Vintage Kit", VintageKitModule.BuildDevice(), vol: 0.6f);
        var synthCh = DrumChannel("Crash", SynthDrumKitModule.BuildDevice(), vol: 0.5f);

        song.Channels.Add(new Channel { IsMaster = true, Name = "Master", MixerVolume = 0.42f });
        song.Channels.Add(padCh);
        song.Channels.Add(epBuildCh);
        song.Channels.Add(epBreakdownCh);
        song.Channels.Add(subCh);
        song.Channels.Add(bassCh);
        song.Channels.Add(stabCh);
        song.Channels.Add(brassCh);
        song.Channels.Add(leadCh);
        song.Channels.Add(arpCh);
        song.Channels.Add(droneCh);
        song.Channels.Add(tripleDarkCh);
        song.Channels.Add(vintageCh);
        song.Channels.Add(synthCh);

        // ---- Patterns ----
        // Pad voicings, one held chord per bar over a four-bar cycle.
        var padChords = AddPattern(song, "Pad Chords", 8, bar => (bar % 4) switch
        {
            0 => Chord(D3, F3, A3, 0.85f),
            1 => Chord(Bb1 + 12, D3, F3, 0.85f),  // Bb2
            2 => Chord(F3, A3, C4, 0.85f),
            _ => Chord(C3, E3, G3, 0.85f)
        });

        // The motif, a four-bar phrase: soft for the EPs, stabbed for the drop, an octave up for the climax.
        var motifSoft = AddPattern(song, "Lead Motif — soft", 4, bar => bar switch
        {
            0 => Phrase((D4, 0, 0.8, 0.6f), (F4, 1, 0.8, 0.65f), (A4, 2, 0.8, 0.7f), (G4, 3, 0.8, 0.6f)),
            1 => Phrase((F4, 0, 0.8, 0.65f), (D4, 1, 0.8, 0.6f), (Bb4, 2, 0.8, 0.7f), (A4, 3, 0.8, 0.65f)),
            2 => Phrase((A4, 0, 0.8, 0.7f), (C5, 1, 0.9, 0.8f), (A4, 2, 0.8, 0.7f), (F4, 3, 0.8, 0.6f)),
            _ => Phrase((G4, 0, 0.8, 0.65f), (E4, 1, 0.8, 0.6f), (C4, 2, 0.8, 0.55f), (D4, 3.5, 1.0, 0.6f)),
        });
        // Same pitches and onsets as the soft motif, with notes cut to 0.4–0.5 beats and louder
        // velocities.
        var motifStabs = AddPattern(song, "Lead Motif — stabs", 4, bar => bar switch
        {
            0 => Phrase((D4, 0, 0.4, 0.9f), (F4, 1, 0.4, 0.85f), (A4, 2, 0.4, 0.95f), (G4, 3, 0.4, 0.85f)),
            1 => Phrase((F4, 0, 0.4, 0.9f), (D4, 1, 0.4, 0.85f), (Bb4, 2, 0.4, 0.95f), (A4, 3, 0.4, 0.85f)),
            2 => Phrase((A4, 0, 0.4, 0.95f), (C5, 1, 0.5, 1.0f), (A4, 2, 0.4, 0.95f), (F4, 3, 0.4, 0.85f)),
            _ => Phrase((G4, 0, 0.4, 0.85f), (E4, 1, 0.4, 0.8f), (C4, 2, 0.4, 0.75f), (D4, 3.5, 0.5, 0.8f)),
        });
        // Every pitch is the soft motif's pitch plus 12, for example D4 62 → 74, F4 65 → 77, A4 69
        // → 81 and C5 72 → 84. Those above D5 are written as raw numbers.
        var motifClimax = AddPattern(song, "Lead Motif — climax (octave up)", 4, bar => bar switch
        {
            0 => Phrase((D5, 0, 0.4, 1.0f), (77, 1, 0.4, 0.95f), (81, 2, 0.4, 1.0f), (79, 3, 0.4, 0.95f)),
            1 => Phrase((77, 0, 0.4, 1.0f), (D5, 1, 0.4, 0.95f), (82, 2, 0.4, 1.0f), (81, 3, 0.4, 0.95f)),
            2 => Phrase((81, 0, 0.4, 1.0f), (84, 1, 0.5, 1.0f), (81, 2, 0.4, 1.0f), (77, 3, 0.4, 0.95f)),
            _ => Phrase((79, 0, 0.4, 0.95f), (76, 1, 0.4, 0.9f), (C5, 2, 0.4, 0.85f), (D5, 3.5, 0.5, 0.9f)),
        });

        // Arp answering the motif during the breakdown: bright but quiet.
        var breakArp = AddPattern(song, "Breakdown Arp", 4, bar => bar switch
        {
            0 => Phrase((D5, 0, 0.3, 0.5f), (77, 1, 0.3, 0.45f), (81, 2, 0.3, 0.5f), (77, 3, 0.3, 0.4f)),
            1 => Phrase((Bb4, 0, 0.3, 0.5f), (D5, 1, 0.3, 0.45f), (77, 2, 0.3, 0.5f), (D5, 3, 0.3, 0.4f)),
            2 => Phrase((77, 0, 0.3, 0.5f), (81, 1, 0.3, 0.5f), (84, 2, 0.3, 0.55f), (81, 3, 0.3, 0.45f)),
            _ => Phrase((C5, 0, 0.3, 0.45f), (76, 1, 0.3, 0.4f), (79, 2, 0.3, 0.45f), (76, 3, 0.3, 0.4f)),
        });

        // Low pedal the chip synths hold under the breakdown.
        var breakDrone = AddPattern(song, "Breakdown Drone", 8, bar => (bar % 4) switch
        {
            0 => Phrase((D2, 0, 4, 0.35f)),
            1 => Phrase((Bb1, 0, 4, 0.35f)),
            2 => Phrase((F2, 0, 4, 0.35f)),
            _ => Phrase((C2, 0, 4, 0.35f)),
        });

        // Sub roots following the pad's chord cycle: sparse for the build, doubled for the drop.
        var roots = AddPattern(song, "Sub Roots — sparse", 8, bar => (bar % 4) switch
        {
            0 => Phrase((D2, 0, 2, 0.6f)),
            1 => Phrase((Bb1, 0, 2, 0.6f)),
            2 => Phrase((F2, 0, 2, 0.6f)),
            _ => Phrase((C2, 0, 2, 0.6f)),
        });
        // Two 1.5-beat hits per bar on beats 0 and 2, each ending half a beat before the next hit.
        var dropRoots = AddPattern(song, "Sub Roots — drop", 8, bar => (bar % 4) switch
        {
            0 => Phrase((D2, 0, 1.5, 0.9f), (D2, 2, 1.5, 0.85f)),
            1 => Phrase((Bb1, 0, 1.5, 0.9f), (Bb1, 2, 1.5, 0.85f)),
            2 => Phrase((F2, 0, 1.5, 0.9f), (F2, 2, 1.5, 0.85f)),
            _ => Phrase((C2, 0, 1.5, 0.9f), (C2, 2, 1.5, 0.85f)),
        });

        // Syncopated bassline for the drop and climax, walking the same roots as the pad.
        var reeseDrop = AddPattern(song, "Reese Bass — drop", 4, bar => bar switch
        {
            0 => Phrase((D2, 0, 0.5, 0.9f), (D2, 1.25, 0.5, 0.8f), (D2, 2, 0.5, 0.9f), (F2, 3, 0.5, 0.85f)),
            1 => Phrase((Bb1, 0, 0.5, 0.9f), (Bb1, 1.5, 0.5, 0.8f), (D2, 2.75, 0.5, 0.85f), (D2, 3.25, 0.25, 0.8f)),
            2 => Phrase((F2, 0, 0.75, 0.9f), (F2, 1.75, 0.5, 0.8f), (F2, 2.5, 0.5, 0.9f), (A4, 3.75, 0.25, 0.75f)),
            _ => Phrase((C2, 0, 0.5, 0.85f), (C2, 1.5, 0.5, 0.8f), (C2, 2.5, 0.5, 0.85f), (D2, 3.5, 0.5, 0.8f)),
        });

        // ---- Drums: half-time beat on the vintage kit, breakbeat on the trap kit ----
        var halfTime = AddPattern(song, "Vintage — half-time", 2, bar => bar == 0
            ? Phrase((DrumKick, 0, 0.5, 0.8f))
            : Phrase((DrumSnare, 2, 0.5, 0.7f)));

        var tripleDark = AddPattern(song, "Trap — breakbeat", 4, bar =>
        {
            var hats = Phrase(
                (DrumClosedHat, 0, 0.15, 0.7f), (DrumClosedHat, 0.5, 0.15, 0.55f),
                (DrumClosedHat, 1, 0.15, 0.7f), (DrumClosedHat, 1.5, 0.15, 0.5f),
                (DrumClosedHat, 2, 0.15, 0.7f), (DrumClosedHat, 2.5, 0.15, 0.55f),
                (DrumClosedHat, 3, 0.15, 0.7f), (DrumClosedHat, 3.5, 0.15, 0.5f));
            // Backbeat snare with quieter claps underneath.
            var snare = Phrase(
                (DrumSnare, 1, 0.2, 0.95f), (DrumSnare, 3, 0.2, 0.8f),
                (DrumClap, 1, 0.2, 0.6f), (DrumClap, 3, 0.2, 0.5f));
            // Only bars 1 and 3 get an open hat at beat 3.75. The other bars concatenate an empty
            // phrase, so the final Concat needs no branch.
            var openHat = (bar % 2 == 1)
                ? Phrase((DrumOpenHat, 3.75, 0.2, 0.75f))
                : Phrase(Array.Empty<(float, double, double, float)>());

            IEnumerable<Note> kick;
            // Every bar keeps a kick on beat 0; only the off-beat kicks change from bar to bar.
            switch (bar)
            {
                case 0:
                    kick = Phrase((DrumKick, 0, 0.2, 1.0f), (DrumKick, 1.75, 0.2, 0.85f), (DrumKick, 2.5, 0.2, 0.9f));
                    break;
                case 1:
                    kick = Phrase((DrumKick, 0, 0.2, 1.0f), (DrumKick, 1.25, 0.2, 0.85f), (DrumKick, 2.75, 0.2, 0.85f), (DrumKick, 3.5, 0.2, 0.9f));
                    break;
                case 2:
                    kick = Phrase((DrumKick, 0, 0.2, 1.0f), (DrumKick, 1.75, 0.2, 0.85f), (DrumKick, 2.5, 0.2, 0.9f), (DrumKick, 3.75, 0.2, 0.8f));
                    break;
                default:
                    kick = Phrase((DrumKick, 0, 0.2, 1.0f), (DrumKick, 0.75, 0.2, 0.8f), (DrumKick, 2, 0.2, 0.9f), (DrumKick, 3.25, 0.2, 0.85f));
                    break;
            }
            // The notes come out grouped by drum and not sorted by start beat.
            return kick.Concat(snare).Concat(hats).Concat(openHat);
        });

        // Synth-drum crash on the downbeat of the drop and the climax.
        var crash = AddPattern(song, "Crash Hit", 1, bar =>
            Phrase((SynthCrash, 0, 3.9, 0.8f)));

        // ---- Place: build → drop → breakdown → climax ----
        PlaceClip(padCh, padChords, 0, 8);
        // Together with the clip at bar 0, the pad's 8-bar clips at 0, 8, 16, 24 and 32 cover all
        // 40 bars. Bars 0–7 carry the pad alone.
        PlaceClip(padCh, padChords, 8, 8);            // build, held throughout
        PlaceClip(epBuildCh, motifSoft, 8, 8);        // only during the build
        PlaceClip(subCh, roots, 8, 8);                // sparse sub roots under the build
        PlaceClip(vintageCh, halfTime, 8, 8);

        // A 1-bar clip is enough, since the crash note lasts 3.9 beats.
        PlaceClip(synthCh, crash, 16, 1);             // crash into the drop
        PlaceClip(padCh, padChords, 16, 8);
        PlaceClip(stabCh, motifStabs, 16, 8);         // motif enters with the drop
        PlaceClip(subCh, dropRoots, 16, 8);
        // Two 4-bar clips at bars 16 and 20 fill the 8-bar drop with the 4-bar bassline.
        for (int bar = 16; bar < 24; bar += 4)
            PlaceClip(bassCh, reeseDrop, bar, 4);     // bassline rides the drop
        PlaceClip(tripleDarkCh, tripleDark, 16, 8);

        PlaceClip(padCh, padChords, 24, 8);           // breakdown: pad stays
        PlaceClip(epBreakdownCh, motifSoft, 24, 4);   // EPs carry the motif for the first 4 bars
        // Starts at bar 28, where the EP clip from bar 24 ends, so the two never play together.
        PlaceClip(arpCh, breakArp, 28, 4);            // chip arp answers it for the last 4
        PlaceClip(droneCh, breakDrone, 24, 8);
        // The same 2-bar half-time pattern returns in the breakdown, filling an 8-bar clip as it
        // does in the build.
        PlaceClip(vintageCh, halfTime, 24, 8);

        // The crash at bar 32 is the same one-bar pattern used at bar 16.
        PlaceClip(synthCh, crash, 32, 1);             // crash into the climax
        PlaceClip(padCh, padChords, 32, 8);
        PlaceClip(stabCh, motifClimax, 32, 4);        // several voices quoting the motif around the pad
        PlaceClip(brassCh, motifClimax, 32, 4);
        PlaceClip(leadCh, motifClimax, 32, 4);
        PlaceClip(subCh, dropRoots, 32, 4);           // Sub + Bass return for the final 4 bars
        PlaceClip(bassCh, reeseDrop, 32, 4);
        // The climax clips run only 4 bars, so from bar 36 until the song ends at bar 40 only the
        // pad keeps playing.
        PlaceClip(tripleDarkCh, tripleDark, 32, 4);

        return song;
    }

    /// <summary>
    /// Single throws if no preset, or more than one, carries the name. A renamed or duplicated
    /// preset then stops the build instead of leaving a role unset.
    /// </summary>
    static Preset Single(List<Preset> presets, string name) => presets.Single(p => p.Name == name);

    /// <summary>One instrument channel: its <paramref name="device"/> baked with <paramref name="preset"/>,
    /// and the default flow wires for its chain.</summary>
    static Channel InstrumentChannel(string name, ChainDevice device, Preset preset, float vol)
    {
        // The preset's values are written into the device before the device joins the channel.
        PresetMath.ApplyValues(device, preset);
        var channel = new Channel { Name = name, MixerVolume = vol, Chain = { device } };
        // DefaultFlowWires reads the chain, so it has to run after the device has been added to
        // it.
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        return channel;
    }

    /// <summary>One drum-kit channel: just the kit device, played like any other instrument.</summary>
    static Channel DrumChannel(string name, ChainDevice device, float vol)
    {
        // Drum kits get no preset, only the kit device and its default wiring.
        var channel = new Channel { Name = name, MixerVolume = vol, Chain = { device } };
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        return channel;
    }

    /// <summary>
    /// Adds the pattern to the song before returning it, so clips placed later can refer to it by
    /// its Id.
    /// </summary>
    static Pattern AddPattern(Song song, string name, int lengthBars, Func<int, IEnumerable<Note>> barNotes)
    {
        var pattern = new Pattern { Name = name, LengthBars = lengthBars };
        for (int bar = 0; bar < lengthBars; bar++)
            pattern.Notes.AddRange(barNotes(bar).Select(n => Offset(n, bar)));
        song.Patterns.Add(pattern);
        return pattern;
    }

    /// <summary>
    /// Sets StartBeats on the note it receives and returns that note. Phrase and Chord build new
    /// notes each time they are enumerated, so the shift never carries over into another bar or
    /// pattern.
    /// </summary>
    static Note Offset(Note note, int bar)
    {
        // Moves the note four beats per bar, which assumes four beats to the bar. A note at beat
        // 1.5 in bar 2 lands at 1.5 + 2 * 4 = 9.5.
        note.StartBeats += bar * 4;
        return note;
    }

    /// <summary>A sequence of notes written as <c>(pitch, startBeats, lengthBeats, velocity)</c> tuples.</summary>
    static IEnumerable<Note> Phrase(params (float pitch, double start, double length, float velocity)[] notes)
    {
        // Each enumeration yields new Note instances, which Offset then shifts in place.
        foreach (var (pitch, start, length, velocity) in notes)
            yield return new Note { Pitch = pitch, StartBeats = start, LengthBeats = length, Velocity = velocity };
    }

    static IEnumerable<Note> Chord(float a, float b, float c, float velocity)
    {
        // A length of 3.9 beats ends each chord 0.1 beat before the next bar's chord starts on
        // beat 0, so consecutive chords never overlap.
        yield return new Note { Pitch = a, StartBeats = 0, LengthBeats = 3.9, Velocity = velocity };
        yield return new Note { Pitch = b, StartBeats = 0, LengthBeats = 3.9, Velocity = velocity };
        yield return new Note { Pitch = c, StartBeats = 0, LengthBeats = 3.9, Velocity = velocity };
    }

    /// <summary>Places <paramref name="pattern"/> on <paramref name="channel"/> starting at <paramref name="bar"/>.</summary>
    static void PlaceClip(Channel channel, Pattern pattern, int bar, int lengthBars) =>
        channel.Clips.Add(new LoopClip { Bar = bar, LengthBars = lengthBars, PatternId = pattern.Id });
}
