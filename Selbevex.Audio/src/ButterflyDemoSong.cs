/*
 * Builds the built-in demo Song in memory. It registers five module definitions and looks up named
 * presets. It decodes three embedded PCM samples into the wave bank, builds a master plus twenty
 * channels, defines the patterns and then places clips that arrange them over 152 bars. Build is
 * the only public entry; every other method is a stateless helper that returns a new channel,
 * device, pattern, note sequence or byte array. The channel helpers scale each requested volume by
 * the shared Headroom constant, and the synth and drum graphs are wired through W, where a null
 * module id stands for the device's own port. Patterns must exist before clips are placed, because
 * PlaceClip stores only the pattern's Id.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Selbevex's built-in demo song "Butterfly" — a liquid DnB arrangement in F minor at 172 BPM
/// ported from a REAPER project: the synth patches rebuilt as module graphs, the piano lines
/// played by the built-in grand, the break/crash/swell samples seeded into the song's wave
/// bank, and all 152 bars of notes and clips. Returned as a new unsaved Song.
/// </summary>
public static class ButterflyDemoSong
{
    // Pitch aliases — F minor vocabulary (flats spelled flat).
    private const float Bb0 = 22f, F1 = 29f, Ab1 = 32f, Bb1 = 34f;
    /// <summary>
    /// The values are MIDI note numbers, with C4 at 60; the octave-1 and octave-2 constants serve
    /// the bass and sub parts.
    /// </summary>
    private const float F2 = 41f, Ab2 = 44f, Bb2 = 46f;
    private const float C4 = 60f, Eb4 = 63f, F4 = 65f, G4 = 67f, Ab4 = 68f, Bb4 = 70f;
    private const float C5 = 72f, D5 = 74f, Eb5 = 75f, F5 = 77f;

    // Wave-bank slot pitches: slot 0 break, 1 crash, 2 swell.
    private const float SlotBreak = 0f, SlotCrash = 1f, SlotSwell = 2f;
    /// <summary>
    /// Every drum note uses this pitch. None of the four drum graphs wires the device-level pitch
    /// input, so the value does not change how they sound.
    /// </summary>
    private const float AnyPitch = 60f;
    // Fixed headroom for all summing.
    private const float Headroom = 0.7f;

    /// <summary>
    /// Returns a new Song on each call. The steps run in dependency order: module definitions and
    /// presets first, then the wave bank, channels and patterns, and last the clips that refer to
    /// pattern Ids.
    /// </summary>
    public static Song Build()
    {
        var song = new Song
        {
            Name = "Butterfly (liquid DnB port)",
            Author = "selbevex studio",
            Blurb = "A 152-bar liquid DnB arrangement in F minor at 172 BPM, ported note-for-note from a REAPER project — synth patches rebuilt as module graphs, the piano lines played by the built-in YDP sampled grand, plus the original break/crash/swell samples in the wave bank.",
            Bpm = 172,
            LengthBars = 152,
        };
        // Registers the definitions of the five modules whose devices the instrument channels
        // below are built from.
        song.ModuleDefinitions.Add(RhodineModule.Build());
        song.ModuleDefinitions.Add(FreyjaModule.Build());
        song.ModuleDefinitions.Add(NovaModule.Build());
        song.ModuleDefinitions.Add(LadderOneModule.Build());
        song.ModuleDefinitions.Add(GrandPianoModule.Build());

        // Each lookup rebuilds the module's full preset list and keeps the one whose name matches
        // exactly. Enumerable.Single throws if that name is missing or appears more than once, so
        // a renamed preset stops Build here.
        var grand = Single(GrandPianoPresets.BuildAll(), "Concert Grand");
        var ep = Single(RhodinePresets.BuildAll(), "Bright EP");
        var leadStrings = Single(FreyjaPresets.BuildAll(), "Juno Strings");
        var reeseLead = Single(NovaPresets.BuildAll(), "Reese Lead");
        var pluck = Single(LadderOnePresets.BuildAll(), "Analog Pluck");

        // Sixteen beats at the song tempo, in frames at 44100 Hz. At 172 BPM one beat is 60/172 ≈
        // 0.34884 s, or 15383.72 frames, and sixteen beats round to 246140 frames. That matches
        // the 4-bar crash pattern built below.
        var totalFrames = (int)Math.Round(16.0 * (60.0 / song.Bpm) * 44100.0);
        // Slot order is what the clips' wave pitches target — break (0) / crash (1) / swell (2).
        song.WaveBank.Entries.Add(new WaveBankEntry { Name = "Butterfly break", Pcm = MonoToStereo(DecodeBase64(ButterflySampleData.BreakPcmMonoBase64Utf8)), SampleRate = 44100 });
        // PadToFrames counts four bytes per frame, so the crash buffer ends up at least 246140 × 4
        // = 984560 bytes long.
        song.WaveBank.Entries.Add(new WaveBankEntry { Name = "Crash", Pcm = PadToFrames(DecodeBase64(ButterflySampleData.CrashPcmBase64Utf8), totalFrames), SampleRate = 44100 });
        song.WaveBank.Entries.Add(new WaveBankEntry { Name = "Swell riser", Pcm = DecodeBase64(ButterflySampleData.SwellPcmBase64Utf8), SampleRate = 22050 });

        // Synth channels — channel volumes are multiplied by the 0.7 headroom.
        // Pluck — sine pluck with reverb and echo.
        var pluckPad = ChainChannel("Pluck", BuildSinePluckDevice("Pluck", attack: 0.004f, decay: 0.24f, release: 0.12f, gain: 0.55f), 0.6f);
        pluckPad.Chain.Add(ReverbDevice(0.4f));
        pluckPad.Chain.Add(EchoDevice(3f, 0.22f));
        // Rebuilds the flow wires over the whole chain. ChainChannel derived them when the chain
        // held only the synth, before the reverb and echo were appended.
        pluckPad.Wires = ChainMath.DefaultFlowWires(pluckPad.Chain);

        // Pluck B — sine pluck with reverb only, gain 0.5.
        var variationPad = ChainChannel("Pluck B", BuildSinePluckDevice("Pluck B", attack: 0.002f, decay: 0.45f, release: 0.25f, gain: 0.5f), 0.5f);
        variationPad.Chain.Add(ReverbDevice(0.35f));
        // The wires are rebuilt for the same reason as for Pluck, now covering the appended
        // reverb.
        variationPad.Wires = ChainMath.DefaultFlowWires(variationPad.Chain);

        // Low Pad — saw + sub oscillator under one envelope.
        var lowPad = ChainChannel("Pad", BuildLowPadDevice(), 0.3f);

        // Sub — slow-swelling oscillator through a lowpass.
        var sub = ChainChannel("Sub", BuildSubSwellDevice(), 0.23f);

        // Bass Sub — oscillator + saturator.
        var bassSub = ChainChannel("Bass Sub", BuildBassSubDevice(), 0.36f);

        // Bass Move — Nova with the Wobble Bass preset.
        var wobblePreset = Single(NovaPresets.BuildAll(), "Wobble Bass");
        // Bass Move and Bass Sub later play the same drop-bass pattern over the same bars, so this
        // Nova patch layers on top of the saturated sub.
        var bassMove = InstrumentChannel("Bass Move", NovaModule.BuildDevice(), wobblePreset, 0.25f);

        // Instrument channels.
        var piano = InstrumentChannel("Piano", GrandPianoModule.BuildDevice(), grand, 0.38f);
        // Piano and Piano 2 share one preset object, applied to two separate grand devices.
        var piano2 = InstrumentChannel("Piano 2", GrandPianoModule.BuildDevice(), grand, 0.4f);
        // ChainChannel multiplies by Headroom again, so Keys ends at 1 × 0.7 × 0.7 = 0.49.
        var keys = InstrumentChannel("Keys", RhodineModule.BuildDevice(), ep, 1f * Headroom);
        // The lead gets the full unit volume, which becomes 0.7 after ChainChannel applies
        // Headroom.
        var lead = InstrumentChannel("Lead", FreyjaModule.BuildDevice(), leadStrings, 1f);
        // Reese — Nova Reese Lead, lowpassed.
        var reese = InstrumentChannel("Reese", NovaModule.BuildDevice(), reeseLead, 0.32f);
        // The filter is appended after the instrument, and the wires are then rebuilt so the chain
        // runs through it.
        reese.Chain.Add(LowPassDevice(5000f));
        reese.Wires = ChainMath.DefaultFlowWires(reese.Chain);
        // Arp — LadderOne pluck through a 1.05 gain stage.
        var arp = InstrumentChannel("Arp", LadderOneModule.BuildDevice(), pluck, 1f);
        // A 1.05 gain stage follows the LadderOne device; the wires are rebuilt after it is
        // appended.
        arp.Chain.Add(GainDevice(1.05f));
        arp.Wires = ChainMath.DefaultFlowWires(arp.Chain);
        // Arp Sub — sine pluck sub.
        var arpSub = ChainChannel("Arp Sub", BuildSinePluckDevice("Arp Sub", attack: 0.005f, decay: 0.3f, release: 0.18f, gain: Headroom), 1f);
        // The sine pluck's own output scale is already ±Headroom, and this stage multiplies by
        // 1.15 on top of that.
        arpSub.Chain.Add(GainDevice(1.15f));
        arpSub.Wires = ChainMath.DefaultFlowWires(arpSub.Chain);

        // Wave channels — volume × the 0.7 headroom.
        var brk = WaveChannel("Break", 0.74f);
        // WaveChannel applies Headroom, giving the Break 0.74 × 0.7 = 0.518, the Crash 0.385 and
        // the Swell 0.434.
        var crash = WaveChannel("Crash", 0.55f);
        var swell = WaveChannel("Swell", 0.62f);

        // Percussion — synthesized drum machines.
        var kick = ChainChannel("Kick", BuildKickDevice(), 1f);
        // The drums take the same ChainChannel path as the synths: each graph is an instrument
        // device driven by the gate and trigger of the pattern's notes.
        var snare = ChainChannel("Snare", BuildSnareDevice(), 1f);
        var hat = ChainChannel("Hat", BuildHatDevice(), 0.85f);
        var perc = ChainChannel("Perc", BuildPercDevice(), 0.83f);

        // Master first, then every channel in mixer order.
        song.Channels.Add(new Channel { IsMaster = true, Name = "Master", MixerVolume = 0.75f });
        // The order of these Add calls sets the mixer order.
        song.Channels.Add(pluckPad);
        song.Channels.Add(variationPad);
        song.Channels.Add(lowPad);
        song.Channels.Add(sub);
        song.Channels.Add(bassSub);
        song.Channels.Add(bassMove);
        song.Channels.Add(piano);
        song.Channels.Add(piano2);
        song.Channels.Add(keys);
        song.Channels.Add(lead);
        song.Channels.Add(reese);
        song.Channels.Add(arp);
        song.Channels.Add(arpSub);
        song.Channels.Add(brk);
        song.Channels.Add(crash);
        song.Channels.Add(swell);
        song.Channels.Add(kick);
        song.Channels.Add(snare);
        song.Channels.Add(hat);
        song.Channels.Add(perc);

        // The unique patterns (pitch, start beat, length in beats, velocity).
        // PLUCK FIGURE — F4 throughout, doubled by C5, then Eb5, then F5.
        var pluckFigure = AddPattern(song, "Pluck figure", 8, PhraseV(
            (F4, 0, .5, 1f), (F4, 1.5, .5, 1f), (F4, 3, .5, 1f), (F4, 4.5, .5, 1f), (F4, 6, .5, 1f), (F4, 7.5, .5, 1f),
            (F4, 9, .5, 1f), (F4, 10.5, .5, 1f), (F4, 12, .5, 1f), (F4, 13.5, .5, 1f), (F4, 15, .5, 1f),
            (F4, 16, .5, 1f), (F4, 17.5, .5, 1f), (F4, 19, .5, 1f), (F4, 20.5, .5, 1f), (F4, 22, .5, 1f), (F4, 23.5, .5, 1f),
            (F4, 25, .5, 1f), (F4, 26.5, .5, 1f), (F4, 28, .5, 1f), (F4, 29.5, .5, 1f), (F4, 31, .5, 1f),
            (C5, 0, .5, 1f), (C5, 1.5, .5, 1f), (C5, 3, .5, 1f), (C5, 4.5, .5, 1f), (C5, 6, .5, 1f), (C5, 7.5, .5, 1f),
            (C5, 9, .5, 1f), (C5, 10.5, .5, 1f), (C5, 12, .5, 1f), (C5, 13.5, .5, 1f), (C5, 15, .5, 1f),
            (Eb5, 16, .5, 1f), (Eb5, 17.5, .5, 1f), (Eb5, 19, .5, 1f), (Eb5, 20.5, .5, 1f), (Eb5, 22, .5, 1f), (Eb5, 23.5, .5, 1f),
            (F5, 25, .5, 1f), (F5, 26.5, .5, 1f), (F5, 28, .5, 1f), (F5, 29.5, .5, 1f), (F5, 31, .5, 1f)));

        // PAD F–Ab–Bb: F for 16 beats, then Ab and Bb for 8 each.
        var padPattern = AddPattern(song, "Pad F-Ab-Bb", 8, PhraseV(
            (F2, 0, 16, 1f), (Ab2, 16, 8, 1f), (Bb2, 24, 8, 1f)));

        // SUB SWELL — the same F–Ab–Bb blocks lower down.
        var subSwellPattern = AddPattern(song, "Sub swell F-Ab-Bb", 8, PhraseV(
            (F1, 0, 16, 1f), (Ab1, 16, 8, 1f), (Bb0, 24, 8, 1f)));

        // DROP BASS F–Ab–Bb, with Bb dropped an octave.
        var dropBassPattern = AddPattern(song, "Drop bass F-Ab-Bb", 8, PhraseV(
            (F2, 0, 16, 1f), (Ab2, 16, 8, 1f), (Bb1, 24, 8, 1f)));

        // PIANO RIFF (2 bars).
        var pianoRiff = AddPattern(song, "Piano riff", 2, PhraseV(
            (F4, 0, .5, 1f), (Eb4, 1.5, .5, 1f), (C4, 3, .5, 1f), (Eb4, 4, .5, 1f), (Ab4, 5, .5, 1f), (F4, 6.5, .5, 1f)));

        // PIANO LINE (4 bars).
        var pianoLine = AddPattern(song, "Piano line", 4, PhraseV(
            (F4, 0, .5, .97f), (Ab4, 1, .5, 1f), (Bb4, 2, .5, 1f), (Eb5, 2.5, .5, 1f), (G4, 3.5, .5, 1f),
            (F4, 9, .5, .97f), (Ab4, 10, .5, 1f), (Bb4, 10.5, .5, 1f), (C5, 11.5, .5, 1f), (Ab4, 12.5, .5, 1f), (Eb5, 13.5, .5, 1f), (G4, 14.5, .5, 1f)));

        // KEYS LINE (4 bars).
        var keysLine = AddPattern(song, "Keys line", 4, PhraseV(
            (F4, 0, 1, .97f), (Ab4, 1, 1, 1f), (Bb4, 2, 1, 1f), (Eb5, 2.5, 1, 1f), (G4, 3.5, 1, 1f),
            (F4, 9, 1, .97f), (Ab4, 10, 1, 1f), (Bb4, 10.5, 1, 1f), (C5, 11.5, 1, 1f), (Ab4, 12.5, 1, 1f), (Eb5, 13.5, 1, 1f), (G4, 14.5, 1, 1f)));

        // DROP MELODY (4 bars).
        var dropMelody = AddPattern(song, "Drop melody", 4, PhraseV(
            (F5, 0, .5, 1f), (Eb5, 1.5, .5, 1f), (C5, 3, .5, 1f), (D5, 5, .5, 1f), (Eb5, 6.5, .5, 1f),
            (F5, 8, .5, 1f), (Eb5, 9.5, .5, 1f), (C5, 11, .5, 1f), (D5, 13, .5, 1f), (Bb4, 14.5, .5, 1f)));

        // REESE F–Eb–Bb: 16+8+8.
        var reesePattern = AddPattern(song, "Reese F-Eb-Bb", 8, PhraseV(
            (F4, 0, 16, 1f), (Eb4, 16, 8, 1f), (Bb4, 24, 8, 1f)));

        // ARP — F4×10 / Bb4×5 / Eb5×2 / F5×3 starting on beat 1.
        var arpPattern = AddPattern(song, "Arp", 8, PhraseV(
            (F4, 1, 1, 1f), (F4, 2.5, 1, 1f), (F4, 4, 1, 1f), (F4, 5.5, 1, 1f), (F4, 7, 1, 1f),
            (F4, 9, 1, 1f), (F4, 10.5, 1, 1f), (F4, 12, 1, 1f), (F4, 13.5, 1, 1f), (F4, 15, 1, 1f),
            (Bb4, 17, 1, 1f), (Bb4, 18.5, 1, 1f), (Bb4, 20, 1, 1f), (Bb4, 21.5, 1, 1f), (Bb4, 23, 1, 1f),
            (Eb5, 25, 1, 1f), (Eb5, 26.5, 1, 1f),
            (F5, 28, 1, 1f), (F5, 29.5, 1, 1f), (F5, 31, 1, 1f)));

        // ARP SUB — the same rhythm three octaves down.
        var arpSubPattern = AddPattern(song, "Arp sub", 8, PhraseV(
            (F1, 1, 1, 1f), (F1, 2.5, 1, 1f), (F1, 4, 1, 1f), (F1, 5.5, 1, 1f), (F1, 7, 1, 1f),
            (F1, 9, 1, 1f), (F1, 10.5, 1, 1f), (F1, 12, 1, 1f), (F1, 13.5, 1, 1f), (F1, 15, 1, 1f),
            (Bb1, 17, 1, 1f), (Bb1, 18.5, 1, 1f), (Bb1, 20, 1, 1f), (Bb1, 21.5, 1, 1f), (Bb1, 23, 1, 1f),
            (39f, 25, 1, 1f), (39f, 26.5, 1, 1f),
            (F2, 28, 1, 1f), (F2, 29.5, 1, 1f), (F2, 31, 1, 1f)));

        // KICK — the broken kick pattern, with short hits at beats 20 and 29.75.
        var kickPattern = AddPattern(song, "Kick", 8, PhraseV(
            (AnyPitch, 0, .4, 1f), (AnyPitch, 2.5, .4, 1f), (AnyPitch, 4.5, .4, 1f), (AnyPitch, 6.5, .4, 1f),
            (AnyPitch, 8, .4, 1f), (AnyPitch, 10.5, .4, 1f), (AnyPitch, 12.5, .4, 1f), (AnyPitch, 14.5, .4, 1f),
            (AnyPitch, 16, .4, 1f), (AnyPitch, 18.5, .4, 1f), (AnyPitch, 20, .25, 1f), (AnyPitch, 20.5, .4, 1f), (AnyPitch, 22.5, .4, 1f), (AnyPitch, 24, .4, 1f),
            (AnyPitch, 26.5, .4, 1f), (AnyPitch, 28, .4, 1f), (AnyPitch, 29.75, .25, 1f)));

        // SNARE — the backbeat (beats 2 and 4 of each bar), with a soft last hit.
        var snarePattern = AddPattern(song, "Snare", 8, PhraseV(
            (AnyPitch, 1, .4, 1f), (AnyPitch, 3, .4, 1f), (AnyPitch, 5, .4, 1f), (AnyPitch, 7, .4, 1f),
            (AnyPitch, 9, .4, 1f), (AnyPitch, 11, .4, 1f), (AnyPitch, 13, .4, 1f), (AnyPitch, 15, .4, 1f),
            (AnyPitch, 17, .4, 1f), (AnyPitch, 19, .4, 1f), (AnyPitch, 21, .4, 1f), (AnyPitch, 23, .4, 1f),
            (AnyPitch, 25, .4, 1f), (AnyPitch, 27, .4, 1f), (AnyPitch, 29, .4, 1f),
            (AnyPitch, 30.5, .4, 1f), (AnyPitch, 31.25, .25, 0.34f)));

        // HAT — the offbeat hats.
        var hatPattern = AddPattern(song, "Hat", 8, PhraseV(
            (AnyPitch, .5, .3, 1f), (AnyPitch, 1.5, .3, 1f), (AnyPitch, 3.5, .3, 1f), (AnyPitch, 4, .3, 1f),
            (AnyPitch, 5.5, .3, 1f), (AnyPitch, 7.5, .3, 1f), (AnyPitch, 8.5, .3, 1f), (AnyPitch, 9.5, .3, 1f),
            (AnyPitch, 11.5, .3, 1f), (AnyPitch, 12, .3, 1f), (AnyPitch, 13.5, .3, 1f), (AnyPitch, 15.5, .3, 1f),
            (AnyPitch, 16.5, .3, 1f), (AnyPitch, 17.5, .3, 1f), (AnyPitch, 19.5, .3, 1f), (AnyPitch, 20, .3, 1f),
            (AnyPitch, 21.5, .3, 1f), (AnyPitch, 23.5, .3, 1f), (AnyPitch, 24.5, .3, 1f), (AnyPitch, 25.5, .3, 1f),
            (AnyPitch, 27.5, .3, 1f), (AnyPitch, 28.5, .3, 1f), (AnyPitch, 29.5, .3, 1f), (AnyPitch, 31, .3, 1f)));

        // PERC — the tick on beat 3 of each bar.
        var percPattern = AddPattern(song, "Perc", 8, PhraseV(
            (AnyPitch, 2, .4, 1f), (AnyPitch, 6, .4, 1f), (AnyPitch, 10, .4, 1f), (AnyPitch, 14, .4, 1f),
            (AnyPitch, 18, .4, 1f), (AnyPitch, 22, .4, 1f), (AnyPitch, 26, .4, 1f), (AnyPitch, 30, .4, 1f),
            (AnyPitch, 31.5, .4, 1f)));

        // ── Wave patterns — one note per wave-bank slot.
        var breakOp = new Pattern { Name = "Break loop", LengthBars = 4 };
        // The wave patterns are built inline rather than through AddPattern. Each holds one note
        // whose pitch is a wave-bank slot index, so the order of the wave-bank entries added above
        // must not change.
        breakOp.Notes.Add(new Note { Pitch = SlotBreak, StartBeats = 0, LengthBeats = 15.9, Velocity = 1 });
        // The break note runs 15.9 of the pattern's 16 beats and ends just before the pattern
        // does.
        song.Patterns.Add(breakOp);
        var crashHit = new Pattern { Name = "Crash hit", LengthBars = 4 };
        // The crash note runs 15.5 beats. That fits inside the 16 beats of frames the crash PCM
        // was padded to.
        crashHit.Notes.Add(new Note { Pitch = SlotCrash, StartBeats = 0, LengthBeats = 15.5, Velocity = 1 });
        song.Patterns.Add(crashHit);
        var swellBar = new Pattern { Name = "Swell riser", LengthBars = 8 };
        // The swell pattern is 8 bars long, and its single note covers 31.9 of its 32 beats.
        swellBar.Notes.Add(new Note { Pitch = SlotSwell, StartBeats = 0, LengthBeats = 31.9, Velocity = 1 });
        song.Patterns.Add(swellBar);

        // ── Placement ──
        PlaceClip(pluckPad, pluckFigure, 0, 40); PlaceClip(pluckPad, pluckFigure, 72, 16); PlaceClip(pluckPad, pluckFigure, 104, 48);
        // Pluck B doubles the same figure for the first 24 bars, with its own envelope and reverb.
        PlaceClip(variationPad, pluckFigure, 0, 24);
        // The pad covers bars 8–72 and 88–136.
        PlaceClip(lowPad, padPattern, 8, 64); PlaceClip(lowPad, padPattern, 88, 48);
        // The sub swells cover bars 24–40 and 72–88, two lengths of the 8-bar pattern each.
        PlaceClip(sub, subSwellPattern, 24, 16); PlaceClip(sub, subSwellPattern, 72, 16);
        // The drop spans are bars 40–72 and 104–136. Bass Sub, Bass Move and Lead all use them.
        PlaceClip(bassSub, dropBassPattern, 40, 32); PlaceClip(bassSub, dropBassPattern, 104, 32);
        PlaceClip(bassMove, dropBassPattern, 40, 32); PlaceClip(bassMove, dropBassPattern, 104, 32);
        // The riff pattern is 2 bars long, so 24 bars hold twelve lengths of it and 48 bars hold
        // twenty-four.
        PlaceClip(piano, pianoRiff, 16, 24); PlaceClip(piano, pianoRiff, 88, 48);
        PlaceClip(piano2, pianoLine, 24, 16);
        PlaceClip(keys, keysLine, 72, 16);
        PlaceClip(lead, dropMelody, 40, 32); PlaceClip(lead, dropMelody, 104, 32);
        // The Reese plays bars 56–72 and then 88 to the end of the song.
        PlaceClip(reese, reesePattern, 56, 16); PlaceClip(reese, reesePattern, 88, 64);
        // Arp and Arp Sub share the closing 32 bars. Their patterns have the same rhythm, with the
        // sub three octaves lower (F4 65 → F1 29, Eb5 75 → 39).
        PlaceClip(arp, arpPattern, 120, 32);
        PlaceClip(arpSub, arpSubPattern, 120, 32);
        // The break covers bars 24–72 and 104–152.
        PlaceClip(brk, breakOp, 24, 48); PlaceClip(brk, breakOp, 104, 48);
        // Each crash clip spans one 4-bar pattern length, starting at each listed section
        // boundary.
        foreach (var xf in new[] { 40, 88, 104, 120, 136 }) PlaceClip(crash, crashHit, xf, 4);
        // The swells end at bars 40, 88, 104 and 136, and each of those is also a crash start.
        PlaceClip(swell, swellBar, 32, 8); PlaceClip(swell, swellBar, 80, 8); PlaceClip(swell, swellBar, 96, 8); PlaceClip(swell, swellBar, 128, 8);
        // Percussion: the drums play bars 40–88 and 104–152.
        foreach (var pc in new[] { kick, snare, hat, perc })
        {
            // Chooses the pattern by reference identity, so each drum channel gets its own pattern
            // inside one loop.
            var p = ReferenceEquals(pc, kick) ? kickPattern : ReferenceEquals(pc, snare) ? snarePattern : ReferenceEquals(pc, hat) ? hatPattern : percPattern;
            // The drums play bars 40–88 and 104–152.
            PlaceClip(pc, p, 40, 48);
            PlaceClip(pc, p, 104, 48);
        }

        // The song is returned unsaved.
        return song;
    }

    /// <summary>
    /// Decodes UTF-8 Base64 bytes straight from a span without building a string.
    /// </summary>
    private static byte[] DecodeBase64(ReadOnlySpan<byte> utf8Base64)
    {
        // Sizes the buffer for the largest possible output, three bytes for every four input
        // bytes.
        var buffer = new byte[Base64.GetMaxDecodedFromUtf8Length(utf8Base64.Length)];
        // isFinalBlock lets the decoder accept trailing '=' padding; written receives the real
        // number of decoded bytes.
        Base64.DecodeFromUtf8(utf8Base64, buffer, out _, out var written, isFinalBlock: true);
        // A padded input decodes to fewer bytes than the buffer holds. For example, 8 input bytes
        // ending in "==" give a 6-byte buffer with 4 written, and the range copies out those 4
        // bytes. When nothing is left over, the buffer itself is returned.
        return written == buffer.Length ? buffer : buffer[..written];
    }

    /// <summary>
    /// Treats each pair of bytes as one sample and writes it twice, as left then right. For
    /// example, [a,b,c,d] becomes [a,b,a,b,c,d,c,d], so the output is always twice as long as the
    /// input.
    /// </summary>
    private static byte[] MonoToStereo(byte[] mono)
    {
        var stereo = new byte[mono.Length * 2];
        // i steps over whole 2-byte samples, and output frame i/2 starts at byte i × 2.
        for (var i = 0; i < mono.Length; i += 2)
        {
            stereo[i * 2] = mono[i];
            stereo[i * 2 + 1] = mono[i + 1];
            stereo[i * 2 + 2] = mono[i];
            stereo[i * 2 + 3] = mono[i + 1];
        }
        return stereo;
    }

    private static byte[] PadToFrames(byte[] stereo, int frames)
    {
        // Four bytes per frame: two channels of two bytes each.
        var total = frames * 4;
        // Input that is already long enough is returned unchanged, not truncated.
        if (stereo.Length >= total) return stereo;
        // The new array starts zero-filled, so the bytes after the copied data are silence.
        var padded = new byte[total];
        stereo.CopyTo(padded, 0);
        return padded;
    }

    /// <summary>
    /// Throws through Enumerable.Single when no preset, or more than one, has the given name.
    /// </summary>
    private static Preset Single(List<Preset> presets, string name) => presets.Single(p => p.Name == name);

    // Channel builders — the mixer volume × the 0.7 headroom.

    /// <summary>
    /// Applies the preset's values to the device and wraps it in a chain channel.
    /// </summary>
    private static Channel InstrumentChannel(string name, ChainDevice device, Preset preset, float volume)
    {
        // The preset values go onto the device before it is wrapped; ChainChannel then applies
        // Headroom to the volume.
        PresetMath.ApplyValues(device, preset);
        return ChainChannel(name, device, volume);
    }

    private static Channel ChainChannel(string name, ChainDevice device, float volume)
    {
        // The collection initializer adds the device to the Channel's existing Chain. The
        // requested volume is multiplied by Headroom, so a volume of 0.6 becomes 0.42.
        var channel = new Channel { Name = name, MixerVolume = volume * Headroom, Chain = { device } };
        // Callers that append devices later must call DefaultFlowWires again, because these wires
        // are built from the chain as it stands now.
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        return channel;
    }

    private static Channel WaveChannel(string name, float volume)
    {
        var channel = ModuleRegistry.CreateWaveChannel(name, false);
        // The wave channel from the registry is kept as created; only its volume is overwritten,
        // scaled by Headroom.
        channel.MixerVolume = volume * Headroom;
        return channel;
    }

    // Effect devices.

    /// <summary>
    /// A legacy gain device set to the given gain.
    /// </summary>
    private static ChainDevice GainDevice(float gain)
    {
        // The gain module is taken to be the device's first component.
        var device = LegacyGainModule.CreateDevice();
        device.Components[0].Params["gain"] = gain;
        return device;
    }

    private static ChainDevice LowPassDevice(float cutoffHz)
    {
        // In this file, kind 0 marks the filters named LP, kind 1 those named HP and kind 2 those
        // named BP.
        var filter = new ModuleInstance { ModuleTypeId = "fx.multifilter" };
        filter.Params["kind"] = 0f;
        filter.Params["cutoff"] = cutoffHz;
        // The resonance is set from Headroom, so it is 0.7.
        filter.Params["resonance"] = Headroom;
        // The wires with a null module on one side connect the device's inL and inR to the filter,
        // and the filter's outputs back to the device's outL and outR.
        return new ChainDevice
        {
            Name = "Low Pass",
            Kind = ChainDeviceKind.Effect,
            Components = { filter },
            Wires =
            {
                new Wire { ToModuleId = filter.Id, ToPortId = "inL", FromPortId = "inL" },
                new Wire { ToModuleId = filter.Id, ToPortId = "inR", FromPortId = "inR" },
                new Wire { FromModuleId = filter.Id, FromPortId = "outL", ToPortId = "outL" },
                new Wire { FromModuleId = filter.Id, FromPortId = "outR", ToPortId = "outR" },
            },
        };
    }

    /// <summary>
    /// Legacy reverb device with preset 1 and the given wet amount.
    /// </summary>
    private static ChainDevice ReverbDevice(float amount)
    {
        var device = LegacyEffectModules.CreateReverbDevice();
        // Both the preset and the wet amount are written into the device's first component.
        device.Components[0].Params["preset"] = 1f;
        device.Components[0].Params["amount"] = amount;
        return device;
    }

    /// <summary>
    /// Legacy echo device with the same tick delay on both sides and the given amount.
    /// </summary>
    private static ChainDevice EchoDevice(float ticks, float amount)
    {
        var device = LegacyEffectModules.CreateEchoDevice();
        // Setting ticks and ticksR to the same value gives equal delays on the left and right.
        device.Components[0].Params["ticks"] = ticks;
        device.Components[0].Params["ticksR"] = ticks;
        device.Components[0].Params["amount"] = amount;
        return device;
    }

    // Pattern + placement helpers.

    private static Pattern AddPattern(Song song, string name, int lengthBars, IEnumerable<Note> notes)
    {
        // Appends the pattern to the song and returns it, so its Id can be passed to PlaceClip.
        var pattern = new Pattern { Name = name, LengthBars = lengthBars };
        pattern.Notes.AddRange(notes);
        song.Patterns.Add(pattern);
        return pattern;
    }

    /// <summary>
    /// Turns (pitch, start, length, velocity) tuples into notes.
    /// </summary>
    private static IEnumerable<Note> PhraseV(params (float Pitch, double Start, double Len, float Vel)[] notes)
    {
        // This is an iterator, so the notes are only created when AddPattern's AddRange enumerates
        // it. The tuples are copied as given, with no check on range or order.
        foreach (var (pitch, start, len, vel) in notes)
        {
            yield return new Note { Pitch = pitch, StartBeats = start, LengthBeats = len, Velocity = vel };
        }
    }

    private static void PlaceClip(Channel channel, Pattern pattern, int bar, int lengthBars)
    {
        // Records only the pattern's Id, the starting bar and the span in bars; the pattern object
        // itself is not stored.
        channel.Clips.Add(new LoopClip { Bar = bar, LengthBars = lengthBars, PatternId = pattern.Id });
    }

    // ── Synth and drum graphs ───────────────────

    /// <summary>
    /// Pluck synth graph: oscillator × envelope → both outputs, scaled by gain.
    /// </summary>
    private static ChainDevice BuildSinePluckDevice(string name, float attack, float decay, float release, float gain)
    {
        // With sustain at 0 the level falls to zero after attack and decay even while the gate is
        // held, which is what makes the sound a pluck.
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = name + " Env" };
        env.Params["attack"] = attack; env.Params["decay"] = decay; env.Params["sustain"] = 0f; env.Params["release"] = release;
        var osc = new ModuleInstance { ModuleTypeId = "gen.wave", Name = name + " Osc" };
        osc.Params["wave"] = 0f;
        var vca = new ModuleInstance { ModuleTypeId = "math.mul", Name = name + " VCA" };
        // Voices are capped at two per device.
        var device = new ChainDevice { Name = name, Kind = ChainDeviceKind.Instrument, MaxVoices = 2, Components = { env, osc, vca } };
        // The device-level pitch, gate and trigger inputs drive the oscillator and envelope, and
        // the VCA multiplies the oscillator by the envelope.
        device.Wires.Add(W(null, "pitch", osc.Id, "pitch"));
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        device.Wires.Add(W(osc.Id, "out", vca.Id, "a"));
        device.Wires.Add(W(env.Id, "out", vca.Id, "b"));
        // The same mono signal goes to both outputs with a ±gain scale, so the gain argument sets
        // the output level.
        device.Wires.Add(W(vca.Id, "out", null, "outL", -gain, gain));
        device.Wires.Add(W(vca.Id, "out", null, "outR", -gain, gain));
        return device;
    }

    /// <summary>
    /// Low pad: a lowpassed saw plus a sub oscillator, both under one envelope.
    /// </summary>
    private static ChainDevice BuildLowPadDevice()
    {
        // The saw and the sub oscillator each pass through their own VCA, but both VCAs share this
        // single envelope.
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Pad Env" };
        env.Params["attack"] = 0.25f; env.Params["decay"] = 0.3f; env.Params["sustain"] = 0.85f; env.Params["release"] = 0.5f;
        var saw = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Pad Saw" }; saw.Params["wave"] = 1f;
        var lp = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Pad LP" };
        lp.Params["kind"] = 0f; lp.Params["cutoff"] = 650f;
        lp.Params["resonance"] = Headroom;
        var vca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Pad Saw VCA" };
        var sub = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Pad Sub Osc" }; sub.Params["wave"] = 0f;
        var subVca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Pad Sub VCA" };
        var device = new ChainDevice { Name = "Low Pad", Kind = ChainDeviceKind.Instrument, Components = { env, saw, lp, vca, sub, subVca } };
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        device.Wires.Add(W(null, "pitch", saw.Id, "pitch"));
        // The saw's pitch wire is unscaled, while the sub's uses −12 to 115. That range is the
        // same 127-step width as 0–127, moved down by 12.
        device.Wires.Add(W(null, "pitch", sub.Id, "pitch", -12f, 115f));
        device.Wires.Add(W(saw.Id, "out", lp.Id, "inL"));
        device.Wires.Add(W(saw.Id, "out", lp.Id, "inR"));
        // Only the filter's left output feeds the VCA; the right output is left unconnected.
        device.Wires.Add(W(lp.Id, "outL", vca.Id, "a"));
        device.Wires.Add(W(env.Id, "out", vca.Id, "b"));
        device.Wires.Add(W(sub.Id, "out", subVca.Id, "a"));
        device.Wires.Add(W(env.Id, "out", subVca.Id, "b"));
        // Two wires land on each output port, saw at ±0.5 and sub at ±0.45.
        device.Wires.Add(W(vca.Id, "out", null, "outL", -0.5f, 0.5f));
        device.Wires.Add(W(vca.Id, "out", null, "outR", -0.5f, 0.5f));
        device.Wires.Add(W(subVca.Id, "out", null, "outL", -0.45f, 0.45f));
        device.Wires.Add(W(subVca.Id, "out", null, "outR", -0.45f, 0.45f));
        return device;
    }

    /// <summary>
    /// Sub swell: an oscillator through a lowpass, swelled by a slow envelope
    /// (A2.5 D0.5 S1 R0.8), scaled by 0.8.
    /// </summary>
    private static ChainDevice BuildSubSwellDevice()
    {
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Sub Env" };
        // An attack of 2.5 is the longest in the file, giving the slow swell, and sustain 1 then
        // holds the full level for as long as the gate is on.
        env.Params["attack"] = 2.5f; env.Params["decay"] = 0.5f; env.Params["sustain"] = 1f; env.Params["release"] = 0.8f;
        var osc = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Sub Osc" }; osc.Params["wave"] = 2f;
        var lp = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Sub LP" };
        lp.Params["kind"] = 0f; lp.Params["cutoff"] = 260f;
        lp.Params["resonance"] = Headroom;
        var vca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Sub VCA" };
        var device = new ChainDevice { Name = "Sub Swell", Kind = ChainDeviceKind.Instrument, Components = { env, osc, lp, vca } };
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        device.Wires.Add(W(null, "pitch", osc.Id, "pitch"));
        device.Wires.Add(W(osc.Id, "out", lp.Id, "inL"));
        device.Wires.Add(W(osc.Id, "out", lp.Id, "inR"));
        device.Wires.Add(W(lp.Id, "outL", vca.Id, "a"));
        device.Wires.Add(W(env.Id, "out", vca.Id, "b"));
        // The output is scaled to ±0.8 on both sides.
        device.Wires.Add(W(vca.Id, "out", null, "outL", -0.8f, 0.8f));
        device.Wires.Add(W(vca.Id, "out", null, "outR", -0.8f, 0.8f));
        return device;
    }

    /// <summary>
    /// Bass sub: an oscillator × envelope into a saturator (drive 0.45).
    /// </summary>
    private static ChainDevice BuildBassSubDevice()
    {
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Bass Env" };
        // A short attack and a 0.9 sustain keep the bass near full level while the note is held.
        env.Params["attack"] = 0.03f; env.Params["decay"] = 0.2f; env.Params["sustain"] = 0.9f; env.Params["release"] = 0.15f;
        var osc = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Bass Osc" }; osc.Params["wave"] = 0f;
        var vca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Bass VCA" };
        var sat = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Bass Saturator" };
        // The saturator mix is set from Headroom, so it is 0.7.
        sat.Params["drive"] = 0.45f; sat.Params["character"] = 0f; sat.Params["mix"] = Headroom;
        var device = new ChainDevice { Name = "Bass Sub", Kind = ChainDeviceKind.Instrument, Components = { env, osc, vca, sat } };
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        // The pitch range is the same −12 to 115 used for the pad's sub oscillator.
        device.Wires.Add(W(null, "pitch", osc.Id, "pitch", -12f, 115f));
        device.Wires.Add(W(osc.Id, "out", vca.Id, "a"));
        device.Wires.Add(W(env.Id, "out", vca.Id, "b"));
        // The signal is scaled to ±0.85 before it enters the saturator, and the saturator's
        // outputs go straight to the device's outputs.
        device.Wires.Add(W(vca.Id, "out", sat.Id, "inL", -0.85f, 0.85f));
        device.Wires.Add(W(vca.Id, "out", sat.Id, "inR", -0.85f, 0.85f));
        device.Wires.Add(W(sat.Id, "outL", null, "outL"));
        device.Wires.Add(W(sat.Id, "outR", null, "outR"));
        return device;
    }

    /// <summary>
    /// Kick: an envelope-swept oscillator plus a short filtered-noise click, summed into a
    /// saturator.
    /// </summary>
    private static ChainDevice BuildKickDevice()
    {
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Kick Env" };
        // Every drum envelope has sustain 0, so each hit decays on its own whatever the note
        // length.
        env.Params["attack"] = 0.001f; env.Params["decay"] = 0.15f; env.Params["sustain"] = 0f; env.Params["release"] = 0.06f;
        var osc = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Kick Osc" };
        osc.Params["wave"] = 0f;
        var vca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Kick VCA" };
        var clickEnv = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Kick Click Env" };
        clickEnv.Params["attack"] = 0.0005f; clickEnv.Params["decay"] = 0.012f; clickEnv.Params["sustain"] = 0f; clickEnv.Params["release"] = 0.008f;
        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Kick Click Noise" };
        noise.Params["type"] = 0f; noise.Params["level"] = Headroom;
        var filter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Kick Click Filter" };
        filter.Params["kind"] = 1f; filter.Params["cutoff"] = 3000f; filter.Params["resonance"] = 1f;
        var clickVca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Kick Click VCA" };
        var sat = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Kick Saturator" };
        sat.Params["drive"] = 0.15f; sat.Params["character"] = 0f; sat.Params["mix"] = 0.4f;
        var device = new ChainDevice
        {
            Name = "Kick",
            Kind = ChainDeviceKind.Instrument,
            Components = { env, osc, vca, clickEnv, noise, filter, clickVca, sat },
        };
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        // The envelope that shapes the amplitude also drives the oscillator pitch within 31 to 46,
        // so the pitch moves with each hit.
        device.Wires.Add(W(env.Id, "out", osc.Id, "pitch", 31f, 46f));
        device.Wires.Add(W(osc.Id, "out", vca.Id, "a"));
        device.Wires.Add(W(env.Id, "out", vca.Id, "b"));
        // The click envelope listens to the same gate and trigger as the body, so both start
        // together.
        device.Wires.Add(W(null, "gate", clickEnv.Id, "gate"));
        device.Wires.Add(W(null, "trigger", clickEnv.Id, "trigger"));
        device.Wires.Add(W(noise.Id, "out", filter.Id, "inL"));
        device.Wires.Add(W(noise.Id, "out", filter.Id, "inR"));
        // Only the left output of the click filter reaches the click VCA.
        device.Wires.Add(W(filter.Id, "outL", clickVca.Id, "a"));
        device.Wires.Add(W(clickEnv.Id, "out", clickVca.Id, "b"));
        // The body and the click both feed the saturator's inputs; two wires land on each input.
        device.Wires.Add(W(vca.Id, "out", sat.Id, "inL"));
        device.Wires.Add(W(vca.Id, "out", sat.Id, "inR"));
        device.Wires.Add(W(clickVca.Id, "out", sat.Id, "inL"));
        device.Wires.Add(W(clickVca.Id, "out", sat.Id, "inR"));
        device.Wires.Add(W(sat.Id, "outL", null, "outL"));
        device.Wires.Add(W(sat.Id, "outR", null, "outR"));
        return device;
    }

    /// <summary>
    /// Snare: bandpassed noise (≈4600Hz) plus a tonal shell, both scaled by velocity, through
    /// a saturator.
    /// </summary>
    private static ChainDevice BuildSnareDevice()
    {
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Snare Env" };
        env.Params["attack"] = 0.001f; env.Params["decay"] = 0.15f; env.Params["sustain"] = 0f; env.Params["release"] = 0.08f;
        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Snare Noise" };
        noise.Params["type"] = 0f; noise.Params["level"] = 1f;
        var filter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Snare BP" };
        // The bandpass at 4600 and the shell oscillator share one envelope.
        filter.Params["kind"] = 2f; filter.Params["cutoff"] = 4600f; filter.Params["resonance"] = 0.9f;
        var noiseVca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Snare Noise VCA" };
        var shell = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Snare Shell Osc" };
        shell.Params["wave"] = 0f;
        // The shell pitch is fixed by a parameter; the device's pitch input is not wired to it.
        shell.Params["pitch"] = 57.9f;
        var shellVca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Snare Shell VCA" };
        var vel = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Snare Vel VCA" };
        var sat = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Snare Saturator" };
        sat.Params["drive"] = 0.1f; sat.Params["character"] = 0f; sat.Params["mix"] = 0.3f;
        var device = new ChainDevice
        {
            Name = "Snare",
            Kind = ChainDeviceKind.Instrument,
            Components = { env, noise, filter, noiseVca, shell, shellVca, vel, sat },
        };
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        device.Wires.Add(W(noise.Id, "out", filter.Id, "inL"));
        device.Wires.Add(W(noise.Id, "out", filter.Id, "inR"));
        device.Wires.Add(W(filter.Id, "outL", noiseVca.Id, "a"));
        device.Wires.Add(W(env.Id, "out", noiseVca.Id, "b"));
        // The shell is scaled to ±0.6 before its VCA.
        device.Wires.Add(W(shell.Id, "out", shellVca.Id, "a", -0.6f, 0.6f));
        device.Wires.Add(W(env.Id, "out", shellVca.Id, "b"));
        // The noise and shell VCAs both feed input a of one multiplier, whose input b is the note
        // velocity.
        device.Wires.Add(W(noiseVca.Id, "out", vel.Id, "a"));
        device.Wires.Add(W(shellVca.Id, "out", vel.Id, "a"));
        // Among the drum graphs only the snare takes velocity, so the last 0.34-velocity hit of
        // the snare pattern plays at about a third of full level.
        device.Wires.Add(W(null, "velocity", vel.Id, "b"));
        device.Wires.Add(W(vel.Id, "out", sat.Id, "inL"));
        device.Wires.Add(W(vel.Id, "out", sat.Id, "inR"));
        device.Wires.Add(W(sat.Id, "outL", null, "outL"));
        device.Wires.Add(W(sat.Id, "outR", null, "outR"));
        return device;
    }

    /// <summary>
    /// Hat: noise through a 3500Hz highpass and a 9500Hz lowpass, under a short envelope.
    /// </summary>
    private static ChainDevice BuildHatDevice()
    {
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Hat Env" };
        // The decay of 0.06 and release of 0.04 are the shortest of the drums apart from the
        // kick's click.
        env.Params["attack"] = 0.002f; env.Params["decay"] = 0.06f; env.Params["sustain"] = 0f; env.Params["release"] = 0.04f;
        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Hat Noise" };
        noise.Params["type"] = 0f; noise.Params["level"] = 0.8f;
        var hp = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Hat HP" };
        hp.Params["kind"] = 1f; hp.Params["cutoff"] = 3500f; hp.Params["resonance"] = 0.8f;
        var lp = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Hat LP" };
        lp.Params["kind"] = 0f; lp.Params["cutoff"] = 9500f; lp.Params["resonance"] = Headroom;
        var vca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Hat VCA" };
        var device = new ChainDevice { Name = "Hat", Kind = ChainDeviceKind.Instrument, Components = { env, noise, hp, lp, vca } };
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        device.Wires.Add(W(noise.Id, "out", hp.Id, "inL"));
        device.Wires.Add(W(noise.Id, "out", hp.Id, "inR"));
        // The highpass feeds the lowpass in stereo, and only the lowpass's left output reaches the
        // VCA; the VCA then feeds both device outputs.
        device.Wires.Add(W(hp.Id, "outL", lp.Id, "inL"));
        device.Wires.Add(W(hp.Id, "outR", lp.Id, "inR"));
        device.Wires.Add(W(lp.Id, "outL", vca.Id, "a"));
        device.Wires.Add(W(env.Id, "out", vca.Id, "b"));
        device.Wires.Add(W(vca.Id, "out", null, "outL"));
        device.Wires.Add(W(vca.Id, "out", null, "outR"));
        return device;
    }

    /// <summary>
    /// Perc: 220Hz bandpassed noise plus a low tone, under one envelope.
    /// </summary>
    private static ChainDevice BuildPercDevice()
    {
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Perc Env" };
        env.Params["attack"] = 0.003f; env.Params["decay"] = 0.12f; env.Params["sustain"] = 0f; env.Params["release"] = 0.06f;
        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Perc Noise" };
        noise.Params["type"] = 0f; noise.Params["level"] = 0.8f;
        var lp = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Perc BP" };
        // The variable is named lp but the filter is kind 2, named BP, centred at 220 with
        // resonance 1.2.
        lp.Params["kind"] = 2f; lp.Params["cutoff"] = 220f; lp.Params["resonance"] = 1.2f;
        var tone = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Perc Tone" };
        tone.Params["wave"] = 0f;
        // The tone pitch is a fixed parameter with no pitch wire, as with the snare shell.
        tone.Params["pitch"] = 45.8f;
        var toneVca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Perc Tone VCA" };
        var noiseVca = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Perc Noise VCA" };
        var device = new ChainDevice
        {
            Name = "Perc",
            Kind = ChainDeviceKind.Instrument,
            Components = { env, noise, lp, tone, toneVca, noiseVca },
        };
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        device.Wires.Add(W(noise.Id, "out", lp.Id, "inL"));
        device.Wires.Add(W(noise.Id, "out", lp.Id, "inR"));
        device.Wires.Add(W(lp.Id, "outL", noiseVca.Id, "a"));
        device.Wires.Add(W(env.Id, "out", noiseVca.Id, "b"));
        // The tone is scaled to ±0.5; the noise passes unscaled.
        device.Wires.Add(W(tone.Id, "out", toneVca.Id, "a", -0.5f, 0.5f));
        device.Wires.Add(W(env.Id, "out", toneVca.Id, "b"));
        // The noise and tone VCAs both go straight to outL and outR, with no saturator, so two
        // wires land on each output.
        device.Wires.Add(W(noiseVca.Id, "out", null, "outL"));
        device.Wires.Add(W(noiseVca.Id, "out", null, "outR"));
        device.Wires.Add(W(toneVca.Id, "out", null, "outL"));
        device.Wires.Add(W(toneVca.Id, "out", null, "outR"));
        return device;
    }

    /// <summary>
    /// Builds one Wire. A null module id addresses the device's own port rather than a component's.
    /// ScaleMin and ScaleMax stay null unless both bounds are passed, as in the ±gain output wires.
    /// </summary>
    private static Wire W(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) => new()
        {
            FromModuleId = from,
            FromPortId = fromPort,
            ToModuleId = to,
            ToPortId = toPort,
            ScaleMin = scaleMin,
            ScaleMax = scaleMax,
        };
}
