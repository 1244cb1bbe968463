/*
 * Assembles a complete 40-bar demo song at 174 BPM from the Core model types, using Cerebrum
 * presets for the melodic parts and hand-wired modular drum devices for kick, snare and hat. Build
 * creates the channels first, generates each pattern bar by bar through AddPattern and PhraseV,
 * places clips on the channels to lay out the arrangement, and then adds macro automation to the
 * pad. Ids tie the pieces together: the kick channel's Id keys the pad and bass sidechains, clips
 * refer to patterns by Id, and wires and automation lanes refer to component Ids, so each
 * referenced object is created before anything points at it.
 */
namespace Selbevex.Audio;

using System;
using System.Collections.Generic;
using System.Linq;
using AutomationLane = Selbevex.Core.AutomationLane;
using AutomationPoint = Selbevex.Core.AutomationPoint;
using ChainDevice = Selbevex.Core.ChainDevice;
using ChainDeviceKind = Selbevex.Core.ChainDeviceKind;
using Channel = Selbevex.Core.Channel;
using LoopClip = Selbevex.Core.LoopClip;
using ModuleInstance = Selbevex.Core.ModuleInstance;
using Note = Selbevex.Core.Note;
using Pattern = Selbevex.Core.Pattern;
using Preset = Selbevex.Core.Preset;
using Song = Selbevex.Core.Song;
using Wire = Selbevex.Core.Wire;

/// <summary>
/// Holds no state, so each call to Build creates new channels, patterns and drum devices.
/// </summary>
public static class CerebrumLiquidDemoSong
{
    /// <summary>
    /// Pitches are note numbers on the scale where C4 is 60 and A4 is 69, the same one
    /// BuildHatDevice converts into. AnyPitch has the same value as C4, so chord and pad notes that
    /// use it carry that pitch, while on drum notes the value reaches no component.
    /// </summary>
    private const float D3 = 50, F3 = 53, G3 = 55, A3 = 57, Bb3 = 58,
        C4 = 60, D4 = 62, E4 = 64, F4 = 65, A4 = 69, Bb4 = 70,
        C5 = 72, D5 = 74, F2 = 41, D2 = 38, G2 = 43, C2 = 36, AnyPitch = 60;

    /// <summary>
    /// Song lengths and clip positions are in bars and note and automation times are in beats, with
    /// Offset assuming four beats per bar, so beat 28 is the start of bar 7.
    /// </summary>
    public static Song Build()
    {
        var song = new Song
        {
            Name = "Cerebrum Liquid Showcase (liquid DnB demo)",
            Author = "selbevex studio",
            Blurb = "A 40-bar liquid DnB showcase for Cerebrum — a four-voice Rhodes-style chord progression, a mellow sidechained sub bass, atmospheric pad, and soft rolling drums.",
            Bpm = 174, LengthBars = 40,
        };
        // Registers the Cerebrum module definition on the song alongside the channels that use
        // Cerebrum devices.
        song.ModuleDefinitions.Add(CerebrumModule.Build());

        // Single throws unless exactly one preset carries each name, so renaming or duplicating
        // one of these presets makes Build fail.
        var all = CerebrumPresets.BuildAll();
        var ePiano     = all.Single(p => p.Name == "Liquid Epiano");
        var melodyPatch= all.Single(p => p.Name == "Bright Epiano");
        var subBass    = all.Single(p => p.Name == "Liquid Bass");
        var pad        = all.Single(p => p.Name == "Liquid Pad");

        // The drum channels are built first because the pad and bass channels need kick.Id as
        // their sidechain key source.
        var kick = DrumChannel("Kick", BuildKickDevice(), 0.82f);
        var snare = DrumChannel("Snare", BuildSnareDevice(), 0.68f);
        var hat = DrumChannel("Hat", BuildHatDevice(), 0.30f);

        var padCh = CerebrumChannel("Pad", pad, 0.45f, kick.Id, 0.20f);
        var chord = CerebrumChannel("Epiano", ePiano, 0.42f);
        // Chain[0] is the Cerebrum device, because CerebrumChannel adds it first; four voices
        // match the four notes held in every bar of the chord pattern.
        chord.Chain[0].MaxVoices = 4;
        var leadCh = CerebrumChannel("Epiano Lead", melodyPatch, 0.40f);
        // The bass gets a stronger sidechain fader (0.40) than the pad (0.20), and both are keyed
        // from the kick channel.
        var bassCh = CerebrumChannel("Liquid Bass", subBass, 0.80f, kick.Id, 0.40f);

        // Master is the only channel flagged IsMaster, and it gets no chain, clips or wires here.
        song.Channels.Add(new Channel { IsMaster = true, Name = "Master", MixerVolume = 0.75f });
        song.Channels.Add(padCh);
        song.Channels.Add(chord);
        song.Channels.Add(leadCh);
        song.Channels.Add(bassCh);
        song.Channels.Add(kick);
        song.Channels.Add(snare);
        song.Channels.Add(hat);

        // Every bar holds a four-note chord lasting 3.85 beats, ending 0.15 beats before the next
        // bar. Velocities fall from the lowest to the highest voice, for example .75, .647, .561
        // and .471 in bar 0. The default arm serves bar 3, the only index left when the length is
        // 4.
        var chordPattern = AddPattern(song, "Chords", 4, bar => bar switch
        {
            0 => PhraseV((F3, 0, 3.85, .75f), (A3, 0, 3.85, .647f), (AnyPitch, 0, 3.85, .561f), (E4, 0, 3.85, .471f)),
            1 => PhraseV((D3, 0, 3.85, .720f), (F3, 0, 3.85, .619f), (A3, 0, 3.85, .543f), (AnyPitch, 0, 3.85, .446f)),
            2 => PhraseV((G3, 0, 3.85, .720f), (Bb3, 0, 3.85, .619f), (D4, 0, 3.85, .543f), (F4, 0, 3.85, .446f)),
            _ => PhraseV((AnyPitch, 0, 3.85, .75f), (E4, 0, 3.85, .647f), (Bb4, 0, 3.85, .561f), (D5, 0, 3.85, .471f)),
        });

        // Each bar's notes tile it exactly: in bar 0 the F2 notes span beats 0 to 2.75, 2.75 to 3
        // and 3 to 4, so the bass never rests inside the pattern.
        var bassPattern = AddPattern(song, "Liquid bass (roots)", 4, bar => bar switch
        {
            0 => PhraseV((F2, 0, 2.75, .85f), (F2, 2.75, .25, .55f), (F2, 3, 1, .75f)),
            1 => PhraseV((D2, 0, 3, .82f), (D2, 3, .25, .5f), (D2, 3.25, .75, .70f)),
            2 => PhraseV((G2, 0, 2.75, .85f), (G2, 2.75, .25, .55f), (G2, 3, 1, .75f)),
            _ => PhraseV((C2, 0, 3, .82f), (C2, 3, .25, .50f), (C2, 3.25, .75, .70f)),
        });

        // One sustained root per bar, lasting 3.95 beats, leaves a 0.05-beat gap before the next
        // root.
        var padPattern = AddPattern(song, "Pad (root movement)", 4, bar => bar switch
        {
            0 => PhraseV((F3, 0, 3.95, .70f)),
            1 => PhraseV((D3, 0, 3.95, .68f)),
            2 => PhraseV((G3, 0, 3.95, .68f)),
            _ => PhraseV((AnyPitch, 0, 3.95, .70f)),
        });

        // Only bar 3 has notes: four 0.2-beat notes on its last beat, which Offset moves to beats
        // 15, 15.25, 15.5 and 15.75 of the pattern. Every other bar returns an empty phrase and
        // adds nothing.
        var leadPattern = AddPattern(song, "Epiano lead (turnaround answer)", 4,
            bar => bar switch
            {
                3 => PhraseV((D5, 3.00, .2, .7f), (C5, 3.25, .2, .65f), (A4, 3.50, .2, .68f), (F3, 3.75, .2, .6f)),
                _ => PhraseV(),
            });

        // The two-bar drum patterns test for bar 0 and send every other index to the busier
        // phrase, which with a length of 2 means bar 1.
        var kickPattern = AddPattern(song, "Kick (roll)", 2, bar => bar == 0
            ? PhraseV((AnyPitch, 0, .2, .9f), (AnyPitch, 2.75, .2, .55f))
            : PhraseV((AnyPitch, 0, .2, .85f), (AnyPitch, 1.75, .2, .5f), (AnyPitch, 3.25, .2, .55f)));

        // Backbeat on beats 1 and 3; bar 1 adds quieter ghost hits (.32 and .30) a quarter beat
        // before beats 2 and 4.
        var snarePattern = AddPattern(song, "Snare (roll)", 2, bar => bar == 0
            ? PhraseV((AnyPitch, 1, .2, .85f), (AnyPitch, 3, .2, .82f))
            : PhraseV((AnyPitch, 1, .2, .85f), (AnyPitch, 1.75, .15, .32f), (AnyPitch, 3, .2, .82f), (AnyPitch, 3.75, .15, .30f)));

        // Hats fall on every half beat, plus one extra hit at 2.33 in bar 0 and at 1.33 in bar 1.
        // After Offset, bar 1's hits lie between beats 4.0 and 7.5.
        var hatPattern = AddPattern(song, "Hat (roll)", 2, bar => bar == 0
            ? PhraseV((AnyPitch, 0, .1, .70f), (AnyPitch, .5, .1, .50f), (AnyPitch, 1, .1, .60f), (AnyPitch, 1.5, .1, .48f), (AnyPitch, 2, .1, .65f), (AnyPitch, 2.33, .1, .40f), (AnyPitch, 2.5, .1, .48f), (AnyPitch, 3, .1, .62f), (AnyPitch, 3.5, .1, .48f))
            : PhraseV((AnyPitch, 0, .1, .68f), (AnyPitch, .5, .1, .48f), (AnyPitch, 1, .1, .60f), (AnyPitch, 1.33, .1, .38f), (AnyPitch, 1.5, .1, .46f), (AnyPitch, 2, .1, .65f), (AnyPitch, 2.5, .1, .46f), (AnyPitch, 3, .1, .60f), (AnyPitch, 3.5, .1, .46f)));

        // Arrangement: the pad plays alone from bar 0 and the chords join at bar 4. Every part
        // plays bars 8 to 23, and pad and chords carry bars 24 to 31. All parts return for bars 32
        // to 35, and pad and chords finish alone through bar 39. Clip lengths of 4, 8 or 16 bars
        // are set independently of the 2- or 4-bar patterns they reference.
        PlaceClip(padCh, padPattern, 0, 8);
        PlaceClip(chord, chordPattern, 4, 4);
        PlaceClip(padCh, padPattern, 8, 16);
        PlaceClip(chord, chordPattern, 8, 16);
        PlaceClip(leadCh, leadPattern, 8, 16);
        PlaceClip(bassCh, bassPattern, 8, 16);
        PlaceClip(kick, kickPattern, 8, 16);
        PlaceClip(snare, snarePattern, 8, 16);
        PlaceClip(hat, hatPattern, 8, 16);
        PlaceClip(padCh, padPattern, 24, 8);
        PlaceClip(chord, chordPattern, 24, 8);
        // The pad and chord clips at bar 32 run 8 bars, ending exactly at the song's LengthBars of
        // 40.
        PlaceClip(padCh, padPattern, 32, 8);
        PlaceClip(chord, chordPattern, 32, 8);
        PlaceClip(leadCh, leadPattern, 32, 4);
        PlaceClip(bassCh, bassPattern, 32, 4);
        PlaceClip(kick, kickPattern, 32, 4);
        PlaceClip(snare, snarePattern, 32, 4);
        PlaceClip(hat, hatPattern, 32, 4);

        // ---- per-channel Fx Mix / Filter Cutoff macro automation ----
        AddMacroAutomation(padCh, "FX Mix", (0, .3f), (28, .5f));
        // The cutoff points at beats 96, 108 and 124 fall on bars 24, 27 and 31, moving from .32
        // up to .48 and back during the pad-and-chords section. The FX Mix points above span beat
        // 0 to beat 28.
        AddMacroAutomation(padCh, "Filter Cutoff", (96, .32f), (108, .48f), (124, .32f));

        return song;
    }

    /// <summary>
    /// Calls barNotes once for each bar index from 0 to lengthBars - 1 and shifts every returned
    /// note by its bar with Offset, so each generator writes start times relative to its own bar. A
    /// lengthBars of zero or less adds an empty pattern. The pattern is added to song.Patterns
    /// before it is returned, so callers keep the result only for clip placement.
    /// </summary>
    private static Pattern AddPattern(Song song, string name, int lengthBars, Func<int, IEnumerable<Note>> barNotes)
    {
        var p = new Pattern { Name = name, LengthBars = lengthBars };
        for (var bar = 0; bar < lengthBars; bar++)
            p.Notes.AddRange(barNotes(bar).Select(n => Offset(n, bar)));
        song.Patterns.Add(p);
        return p;
    }

    /// <summary>
    /// Moves a bar-relative note into pattern time at four beats per bar, so a note at beat 3.25 in
    /// bar 3 ends up at 15.25. The note is changed and returned so the method can be used inside
    /// Select.
    /// </summary>
    private static Note Offset(Note note, int bar) { note.StartBeats += bar * 4; return note; }

    /// <summary>
    /// Turns (pitch, start, length, velocity) tuples into Notes through a lazy Select, so new Note
    /// objects are made each time the result is enumerated. AddPattern enumerates each phrase once,
    /// through AddRange.
    /// </summary>
    private static IEnumerable<Note> PhraseV(params (float pitch, double start, double len, float vel)[] notes) =>
        notes.Select(n => new Note { Pitch = n.pitch, StartBeats = n.start, LengthBeats = n.len, Velocity = n.vel });

    /// <summary>
    /// Creates one automation lane on the "value" parameter of the named component in the channel's
    /// first device, with one point per (beats, value) pair in the order given.
    /// </summary>
    private static void AddMacroAutomation(Channel channel, string dialName, params (double beats, float value)[] points)
    {
        // First throws if the first device has no component with exactly this name, so the dial
        // names must match those on the Cerebrum device.
        var dial = channel.Chain[0].Components.First(c => c.Name == dialName);
        var lane = new AutomationLane { ModuleInstanceId = dial.Id, ParamId = "value" };
        foreach (var (beats, value) in points) lane.Points.Add(new AutomationPoint { Beats = beats, Value = value });
        channel.AutomationLanes.Add(lane);
    }

    /// <summary>
    /// With an explicit lengthBars, the clip uses that bar count and sets LengthTicks to -1.
    /// Without one, it takes the pattern's length rounded up to whole bars and copies the pattern's
    /// LengthTicks. Every call in Build passes a length, so all clips here take the first path.
    /// </summary>
    private static void PlaceClip(Channel channel, Pattern pattern, int bar, int? lengthBars = null)
    {
        channel.Clips.Add(new LoopClip
        {
            Bar = bar,
            LengthBars = lengthBars ?? (int)Math.Ceiling(pattern.LengthBars),
            LengthTicks = lengthBars != null ? -1 : pattern.LengthTicks,
            PatternId = pattern.Id,
        });
    }

    // ---- channel / device construction ----
    private static Channel CerebrumChannel(string name, Preset preset, float volume,
        Guid? sidechainKeyChannelId = null, float sidechainFader = 0.3f)
    {
        // Builds a fresh Cerebrum device and overwrites its parameter values from the preset, so
        // each channel gets its own device.
        var device = CerebrumModule.BuildDevice();
        Selbevex.Core.PresetMath.ApplyValues(device, preset);
        var ch = new Channel { Name = name, MixerVolume = volume };
        ch.Chain.Add(device);
        // A sidechain device is added only when a key channel is given. It is placed after the
        // instrument, its first component's fader is set to sidechainFader, and the key source is
        // recorded on the channel. Without a key, the chain holds the instrument alone and
        // sidechainFader is ignored.
        if (sidechainKeyChannelId != null)
        {
            var sc = LegacyEffectModules.CreateSidechainDevice();
            sc.Components[0].Params["fader"] = sidechainFader;
            ch.Chain.Add(sc);
            ch.KeySourceChannelId = sidechainKeyChannelId;
        }
        // The default flow wires are derived from the finished chain, so they are computed only
        // after the optional sidechain device has been appended.
        ch.Wires = Selbevex.Core.ChainMath.DefaultFlowWires(ch.Chain);
        return ch;
    }

    /// <summary>
    /// Works like CerebrumChannel without preset or sidechain: the prebuilt drum device becomes the
    /// only device in the chain.
    /// </summary>
    private static Channel DrumChannel(string name, ChainDevice device, float volume)
    {
        var ch = new Channel { Name = name, MixerVolume = volume };
        ch.Chain.Add(device);
        ch.Wires = Selbevex.Core.ChainMath.DefaultFlowWires(ch.Chain);
        return ch;
    }

    /// <summary>
    /// A kick voice made of two enveloped layers, a tone whose pitch follows its envelope and a
    /// short filtered noise click, both feeding one saturator.
    /// </summary>
    private static ChainDevice BuildKickDevice()
    {
        var kickEnv = new ModuleInstance
        {
            ModuleTypeId = "env.adsr", Name = "Kick Env",
            Params =
            {
                ["attack"] = 0.001f, ["decay"] = 0.13f, ["sustain"] = 0f, ["release"] = 0.08f,
            },
        };
        var tone = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Kick Osc",
            Params = { ["wave"] = 0 } };
        var mul = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Kick Tone Gain" };
        var clickEnv = new ModuleInstance
        {
            ModuleTypeId = "env.adsr", Name = "Kick Click Env",
            Params =
            {
                ["attack"] = 0.0005f, ["decay"] = 0.012f, ["sustain"] = 0f, ["release"] = 0.008f,
            },
        };
        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Kick Click Noise",
            Params = { ["type"] = 0f, ["level"] = 0.6f } };
        var filter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Kick Click Filter",
            Params = { ["kind"] = 1f, ["cutoff"] = 3000f, ["resonance"] = 1f } };
        var gain = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Kick Click Gain" };
        var sat = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Kick Saturator",
            Params = { ["drive"] = 0.12f, ["character"] = 0f, ["mix"] = 0.35f } };
        var device = new ChainDevice
        {
            Name = "Kick", Kind = ChainDeviceKind.Generator,
            Components = { kickEnv, tone, mul, clickEnv, noise, filter, gain, sat },
        };
        // Both envelopes are driven from the device's gate and trigger inputs, so every note
        // starts the body and the click together.
        device.Wires.Add(W(null, "gate", kickEnv.Id, "gate", null, null));
        device.Wires.Add(W(null, "trigger", kickEnv.Id, "trigger", null, null));
        // The body envelope also drives the oscillator's pitch through a wire scaled between 30
        // and 48, so the pitch moves with the envelope instead of coming from the note.
        device.Wires.Add(W(kickEnv.Id, "out", tone.Id, "pitch", 30f, 48f));
        // The multiplier applies the same envelope to the tone's level, so one envelope shapes
        // both the pitch and the loudness of the body.
        device.Wires.Add(W(tone.Id, "out", mul.Id, "a", null, null));
        device.Wires.Add(W(kickEnv.Id, "out", mul.Id, "b", null, null));
        device.Wires.Add(W(null, "gate", clickEnv.Id, "gate", null, null));
        device.Wires.Add(W(null, "trigger", clickEnv.Id, "trigger", null, null));
        // The mono noise feeds both filter inputs, but only the filter's left output is used for
        // the click.
        device.Wires.Add(W(noise.Id, "out", filter.Id, "inL", null, null));
        device.Wires.Add(W(noise.Id, "out", filter.Id, "inR", null, null));
        device.Wires.Add(W(filter.Id, "outL", gain.Id, "a", null, null));
        device.Wires.Add(W(clickEnv.Id, "out", gain.Id, "b", null, null));
        // Body and click each reach both saturator inputs, so the two layers meet in the saturator
        // on both sides; its outputs become the device outputs.
        device.Wires.Add(W(mul.Id, "out", sat.Id, "inL", null, null));
        device.Wires.Add(W(mul.Id, "out", sat.Id, "inR", null, null));
        device.Wires.Add(W(gain.Id, "out", sat.Id, "inL", null, null));
        device.Wires.Add(W(gain.Id, "out", sat.Id, "inR", null, null));
        device.Wires.Add(W(sat.Id, "outL", null, "outL", null, null));
        device.Wires.Add(W(sat.Id, "outR", null, "outR", null, null));
        return device;
    }

    /// <summary>
    /// A snare voice in which one envelope shapes filtered noise on each side and a fixed-pitch
    /// shell oscillator. These merge in a comb and then pass through a saturator and a reverb to
    /// the device outputs.
    /// </summary>
    private static ChainDevice BuildSnareDevice()
    {
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Snare Env",
            Params = { ["attack"] = 0.001f, ["decay"] = 0.15f, ["sustain"] = 0f, ["release"] = 0.09f } };
        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Snare Noise",
            Params = { ["type"] = 0f, ["level"] = 1f } };
        var filter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Snare Filter",
            Params = { ["kind"] = 2f, ["cutoff"] = 1500f, ["resonance"] = 1.4f } };
        var mulL = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Snare Noise Gain L" };
        var mulR = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Snare Noise Gain R" };
        // The shell's pitch is fixed at 52.5 on the component, and no wire carries the note pitch,
        // so every snare hit has the same tone.
        var shell = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Snare Shell Osc",
            Params = { ["wave"] = 0, ["pitch"] = 52.5f } };
        var shellMul = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Snare Shell Gain" };
        var comb = new ModuleInstance { ModuleTypeId = "fx.comb", Name = "Snare Comb",
            Params = { ["delayMs"] = 3f, ["feedback"] = 0.25f, ["feedforward"] = 0.1f, ["mix"] = 0.1f } };
        var sat = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Snare Saturator",
            Params = { ["drive"] = 0.08f, ["character"] = 0f, ["mix"] = 0.25f } };
        var reverb = new ModuleInstance { ModuleTypeId = "fx.reverb2", Name = "Snare Reverb",
            Params = { ["size"] = 0.25f, ["damping"] = 0.6f, ["mix"] = 0.12f } };
        var device = new ChainDevice
        {
            Name = "Snare", Kind = ChainDeviceKind.Generator,
            Components = { env, noise, filter, mulL, mulR, shell, shellMul, comb, sat, reverb },
        };
        device.Wires.Add(W(null, "gate", env.Id, "gate", null, null));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger", null, null));
        device.Wires.Add(W(noise.Id, "out", filter.Id, "inL", null, null));
        device.Wires.Add(W(noise.Id, "out", filter.Id, "inR", null, null));
        // Left and right filter outputs get separate multipliers, both fed by the one envelope,
        // which keeps the noise in stereo up to the comb.
        device.Wires.Add(W(filter.Id, "outL", mulL.Id, "a", null, null));
        device.Wires.Add(W(env.Id, "out", mulL.Id, "b", null, null));
        device.Wires.Add(W(filter.Id, "outR", mulR.Id, "a", null, null));
        device.Wires.Add(W(env.Id, "out", mulR.Id, "b", null, null));
        device.Wires.Add(W(shell.Id, "out", shellMul.Id, "a", null, null));
        device.Wires.Add(W(env.Id, "out", shellMul.Id, "b", null, null));
        device.Wires.Add(W(mulL.Id, "out", comb.Id, "inL", null, null));
        // The enveloped shell is added to both comb inputs, alongside the left and right noise.
        device.Wires.Add(W(shellMul.Id, "out", comb.Id, "inL", null, null));
        device.Wires.Add(W(mulR.Id, "out", comb.Id, "inR", null, null));
        device.Wires.Add(W(shellMul.Id, "out", comb.Id, "inR", null, null));
        device.Wires.Add(W(comb.Id, "outL", sat.Id, "inL", null, null));
        device.Wires.Add(W(comb.Id, "outR", sat.Id, "inR", null, null));
        // The effects run comb, then saturator, then reverb; only the reverb writes to the device
        // outputs.
        device.Wires.Add(W(sat.Id, "outL", reverb.Id, "inL", null, null));
        device.Wires.Add(W(sat.Id, "outR", reverb.Id, "inR", null, null));
        device.Wires.Add(W(reverb.Id, "outL", null, "outL", null, null));
        device.Wires.Add(W(reverb.Id, "outR", null, "outR", null, null));
        return device;
    }

    /// <summary>
    /// A hat voice built from six fixed-pitch oscillators plus quiet noise. These pass through two
    /// filters in series, then one envelope multiplier per side, then a light saturator.
    /// </summary>
    private static ChainDevice BuildHatDevice()
    {
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Hat Env",
            Params = { ["attack"] = 0.001f, ["decay"] = 0.05f, ["sustain"] = 0f, ["release"] = 0.03f } };
        // 205/304/369/522/540/800 Hz metallic, non-harmonic partial stack.
        var partialHzs = new[] { 205f, 304f, 369f, 522f, 540f, 800f };
        var oscs = new List<ModuleInstance>();
        // Converts each frequency to a note number with 69 + 12·log2(Hz / 440): 205 Hz gives about
        // 55.78 and 800 Hz about 79.35. The oscillator names count from 1.
        for (var i = 0; i < partialHzs.Length; i++)
            oscs.Add(new ModuleInstance { ModuleTypeId = "gen.wave", Name = $"Hat Osc {i + 1}",
                Params = { ["wave"] = 2, ["pitch"] = 69f + 12 * MathF.Log2(partialHzs[i] / 440f) } });
        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Hat Noise",
            Params = { ["type"] = 0f, ["level"] = 0.15f } };
        var hp = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Hat Filter HP",
            Params = { ["kind"] = 1f, ["cutoff"] = 2400f, ["resonance"] = 0.8f } };
        var bp = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Hat Filter BP",
            Params = { ["kind"] = 2f, ["cutoff"] = 5500f, ["resonance"] = 0.6f } };
        var mulL = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Hat Gain L" };
        var mulR = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Hat Gain R" };
        var sat = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Hat Saturator",
            Params = { ["drive"] = 0.06f, ["character"] = 0f, ["mix"] = 0.15f } };
        // The components run in this order: the envelope, the six oscillators in partial order,
        // then the noise, filters, gains and saturator.
        var device = new ChainDevice
        {
            Name = "Hat", Kind = ChainDeviceKind.Generator,
            Components = { env },
        };
        device.Components.AddRange(oscs);
        device.Components.Add(noise);
        device.Components.Add(hp);
        device.Components.Add(bp);
        device.Components.Add(mulL);
        device.Components.Add(mulR);
        device.Components.Add(sat);
        device.Wires.Add(W(null, "gate", env.Id, "gate", null, null));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger", null, null));
        foreach (var osc in oscs)
        {
            // Each oscillator reaches both high-pass inputs through a wire scaled to the -0.1 to
            // 0.1 range. The noise, at level 0.15, is wired without scaling.
            device.Wires.Add(W(osc.Id, "out", hp.Id, "inL", -0.1f, 0.1f));
            device.Wires.Add(W(osc.Id, "out", hp.Id, "inR", -0.1f, 0.1f));
        }
        device.Wires.Add(W(noise.Id, "out", hp.Id, "inL", null, null));
        device.Wires.Add(W(noise.Id, "out", hp.Id, "inR", null, null));
        // The high-pass and band-pass filters run in series on each side, and the envelope is
        // applied only after both filters.
        device.Wires.Add(W(hp.Id, "outL", bp.Id, "inL", null, null));
        device.Wires.Add(W(hp.Id, "outR", bp.Id, "inR", null, null));
        device.Wires.Add(W(bp.Id, "outL", mulL.Id, "a", null, null));
        device.Wires.Add(W(env.Id, "out", mulL.Id, "b", null, null));
        device.Wires.Add(W(bp.Id, "outR", mulR.Id, "a", null, null));
        device.Wires.Add(W(env.Id, "out", mulR.Id, "b", null, null));
        device.Wires.Add(W(mulL.Id, "out", sat.Id, "inL", null, null));
        device.Wires.Add(W(mulR.Id, "out", sat.Id, "inR", null, null));
        device.Wires.Add(W(sat.Id, "outL", null, "outL", null, null));
        device.Wires.Add(W(sat.Id, "outR", null, "outR", null, null));
        return device;
    }

    /// <summary>
    /// Shorthand for building a Wire. A null from or to id refers to the device's own port, as on
    /// the gate, trigger and output wires. scaleMin and scaleMax stay null unless a range is given,
    /// as on the kick pitch and hat oscillator wires.
    /// </summary>
    private static Wire W(Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) =>
        new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = scaleMin, ScaleMax = scaleMax };
}
