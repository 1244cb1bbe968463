/*
 * Renders whole songs through NaiveSongRenderer and checks what reaches the left output by
 * measuring single frequencies over frame windows. Most tests build a song with the Engine helpers
 * or Mix, call Play with a start bar, then Render one or two bars into an interleaved stereo
 * buffer. Left splits that buffer, and At reads the amplitude of one tone inside a window. Each
 * voice plays its own pitch, so a tone's level in a window shows whether its route did its job:
 * group, send, side chain, mute, solo, limiter, filter lane, latency compensation, reverse region
 * or loop. The windows assume 24,000 frames a beat at 120 bpm, which the latency test's onset on
 * beat 1 asserts.
 */
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

public class RenderSongTests
{
    /// <summary>
    /// Aliases of the engine's constants, so every window below is counted in the renderer's own
    /// frames.
    /// </summary>
    private const int Rate = Engine.Rate, Bar = Engine.Bar;

    /// <summary>
    /// Lead (440 Hz on beat 1) and Bass (220 Hz all bar, ducked by Lead) in a group; Lead sends to a return
    /// that shifts by 300 Hz; a muted channel plays 880 Hz.
    /// </summary>
    private static (Song Song, Channel Lead, Channel Bass, Channel Muted) Mix()
    {
        // At 120 bpm a beat is half a second, and the frame windows in the tests rely on that.
        var song = new Song { Bpm = 120 };
        var group = new Channel { Name = "Group" };
        // The return's only effect moves every frequency up 300 Hz, so the lead's 440 Hz reaches
        // the output a second time as 740 Hz, which tells the send apart from the direct path.
        var shift = Engine.Component("fx.freqshift", ("shift", 300f));
        // Each side runs from a null end into the shifter and from the shifter to a null end, the
        // same stereo pass-through shape that Align uses.
        var effect = new ChainDevice
        {
            Name = "Shift", Kind = ChainDeviceKind.Effect, Components = { shift },
            Wires = { Engine.Wire(null, "inL", shift, "inL"), Engine.Wire(null, "inR", shift, "inR"), Engine.Wire(shift, "outL", null, "outL"), Engine.Wire(shift, "outR", null, "outR") },
        };
        var back = new Channel { Name = "Return", IsReturn = true, Chain = { effect } };
        // DefaultFlowWires derives the wires from the chain as it stands, so it runs after the
        // chain is filled; the voices below do the same.
        back.Wires = ChainMath.DefaultFlowWires(back.Chain);
        // Each voice gets its own pattern, a Tone(4) chain and a two-bar clip from bar 0, and is
        // parented to the group. The notes are (start beat, length in beats, MIDI key), so keys
        // 69, 57 and 81 sound at 440, 220 and 880 Hz.
        Channel Voice(string name, params (double, double, float)[] notes)
        {
            var pattern = Engine.Notes(notes);
            song.Patterns.Add(pattern);
            var channel = new Channel { Name = name, Chain = { Engine.Tone(4) }, ParentId = group.Id };
            channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
            channel.Clips.Add(new LoopClip { Bar = 0, LengthBars = 2, PatternId = pattern.Id });
            song.Channels.Add(channel);
            return channel;
        }
        var lead = Voice("Lead", (0, 1, 69));
        var bass = Voice("Bass", (0, 4, 57));
        var muted = Voice("Muted", (0, 4, 81));
        // Kept outside the group, so its silence depends on its own mute flag and not on anything
        // done to the group.
        muted.ParentId = null;
        muted.IsMuted = true;
        // A full-level send, so the lead reaches the master both through the group and through the
        // frequency-shifted return.
        lead.Sends.Add(new ChannelSend { TargetChannelId = back.Id, Level = 1f });
        // The bass ducks under the lead's signal, and BlueFilter puts the blue lane into
        // side-chain mode.
        bass.SideChainSourceId = lead.Id;
        bass.BlueFilter = FilterKind.SideChain;
        // Automation[2] is the blue lane, the same index the high-pass test sets; flattening every
        // segment to 0 fixes that lane's value across the whole clip.
        foreach (var segment in bass.Clips[0].Automation[2].Segments) segment.Start = segment.End = 0f;
        song.Channels.Add(group);
        song.Channels.Add(back);
        return (song, lead, bass, muted);
    }

    /// <summary>
    /// Renders into an interleaved stereo buffer twice as long as frames and keeps only the
    /// even-indexed, left samples.
    /// </summary>
    private static float[] Left(NaiveSongRenderer renderer, int frames)
    {
        var buffer = new float[2 * frames];
        renderer.Render(buffer, frames);
        return Enumerable.Range(0, frames).Select(i => buffer[2 * i]).ToArray();
    }

    /// <summary>
    /// Single-bin DFT amplitude of hz over x[from..to); a full-scale sine reads about 1.
    /// </summary>
    private static double At(float[] x, double hz, int from, int to) => Signals.Amplitude(x.AsSpan(from, to - from), hz, Rate);

    [Fact]
    public void A_song_renders_its_group_send_side_chain_and_mute_at_their_levels()
    {
        var (song, _, _, _) = Mix();
        var renderer = new NaiveSongRenderer(song, Rate, false);
        renderer.Play(0);
        // 2,000–22,000 lies inside the lead's note on beat 0 (frames 0–24,000) and leaves out its
        // first 2,000 frames; 50,000–90,000 lies in beats 2–3, after the note.
        var x = Left(renderer, Bar);

        // A tone at full scale reaches the output at 0.5 x 0.927 x 0.975 per strip (child, group or return,
        // master) and 0.75 from the master fader: 0.138.
        Assert.InRange(At(x, 440, 2_000, 22_000), 0.12, 0.155);
        // 740 Hz is the lead after the return's 300 Hz shift, at the same level as the direct
        // path.
        Assert.InRange(At(x, 740, 2_000, 22_000), 0.12, 0.155);
        Assert.True(At(x, 220, 2_000, 22_000) < 0.01, "the bass is ducked under the lead");
        // Once the lead stops, the bass comes back up to the full per-voice level.
        Assert.InRange(At(x, 220, 50_000, 90_000), 0.12, 0.155);
        Assert.True(At(x, 440, 50_000, 90_000) < 0.002 && At(x, 740, 50_000, 90_000) < 0.002, "silent after the lead's note");
        Assert.True(At(x, 880, 2_000, 90_000) < 0.002, "the muted channel is silent");
    }

    [Fact]
    public void A_side_chain_ducks_from_the_frame_its_source_starts_mid_bar()
    {
        var (song, lead, _, _) = Mix();
        // Moves the lead's note to beat 2, frame 48,000, well inside the single Render call, so
        // the duck has to begin mid-buffer.
        song.Patterns.Find(p => p.Id == lead.Clips[0].PatternId)!.Notes[0].StartBeats = 2;
        var renderer = new NaiveSongRenderer(song, Rate, false);
        renderer.Play(0);
        var x = Left(renderer, Bar);

        // Until 200 frames before the lead's onset the bass is still at full level, and from 600
        // frames after it the bass is ducked.
        Assert.InRange(At(x, 220, 40_000, 47_800), 0.12, 0.155);
        Assert.True(At(x, 220, 48_600, 51_000) < 0.01, "ducked as soon as the lead sounds");
    }

    [Fact]
    public void A_soloed_channel_sounds_through_its_group_and_the_rest_is_silent()
    {
        var (song, _, bass, _) = Mix();
        bass.IsSolo = true;
        // Clearing the side chain takes the lead's duck out of the picture, so the bass level in
        // the window depends only on the solo path.
        bass.SideChainSourceId = null;
        var renderer = new NaiveSongRenderer(song, Rate, false);
        renderer.Play(0);
        var x = Left(renderer, Bar);

        // The soloed bass still passes through its parent group at the normal level.
        Assert.InRange(At(x, 220, 2_000, 22_000), 0.12, 0.155);
        // Neither the lead nor the return it feeds is soloed, so both are silent.
        Assert.True(At(x, 440, 2_000, 22_000) < 0.002 && At(x, 740, 2_000, 22_000) < 0.002, "lead and return are silent");
    }

    [Fact]
    public void The_master_legacy_limiter_holds_the_mix_under_its_ceiling()
    {
        // A one-channel song with a 440 Hz note held for the whole bar.
        var (song, _) = Engine.Song(Engine.Tone(4), Engine.Notes((0, 4, 69)));
        var limiter = LegacyLimiterModule.CreateDevice(legacyStaging: true);
        // (0.25 − 0.1) / 0.9 ≈ 0.1667 is the normalized value that a 0.1 + 0.9 v scale maps to a
        // ceiling of 0.25.
        limiter.Components.Find(c => c.Name == "Ceiling")!.Params["value"] = (0.25f - 0.1f) / 0.9f;
        // A master channel that carries only the limiter.
        song.Channels.Add(new Channel { Name = "Master", IsMaster = true, Chain = { limiter } });
        var renderer = new NaiveSongRenderer(song, Rate, false);
        renderer.Play(0);

        // The peak is read from the second half of the bar only.
        var peak = Left(renderer, Bar).Skip(Bar / 2).Max(Math.Abs);
        Assert.InRange(peak, 0.02, 0.2);
        // A gain under 0.9 shows that the limiter is pulling the level down, and not just that the
        // tone is quiet.
        Assert.True(renderer.LimiterGain < 0.9f);
    }

    [Fact]
    public void A_high_pass_lane_sets_its_cutoff_even_where_the_low_pass_sits()
    {
        // Blue at 0.59335 gives the high pass 11880 Hz before its quartering (2970.75 Hz), just where the
        // low pass stands with the red lane at rest (0.99 of 12 kHz).
        var (song, channel) = Engine.Song(Engine.Tone(4), Engine.Notes((0, 4, 111)));
        // Key 111 sounds at 440 × 2^(42/12) ≈ 4,978 Hz, above the quartered high-pass cutoff and
        // under the low-pass one, so it should pass between the two.
        channel.BlueFilter = FilterKind.HighPass;
        foreach (var segment in channel.Clips[0].Automation[2].Segments) segment.Start = segment.End = 0.59335f;
        var renderer = new NaiveSongRenderer(song, Rate, false);
        renderer.Play(0);

        // Measured from frame 10,000 on, past the note's start.
        Assert.InRange(At(Left(renderer, Bar), 4_978, 10_000, 90_000), 0.3, 0.6);
    }

    /// <summary>
    /// A pass-through effect around one util.align component set to 1,000 frames and wired like the
    /// return's shifter; the latency tests use it as the device that declares latency.
    /// </summary>
    private static ChainDevice Align()
    {
        var align = Engine.Component("util.align", ("frames", 1_000f));
        return new ChainDevice
        {
            Name = "Align", Kind = ChainDeviceKind.Effect, Components = { align },
            Wires = { Engine.Wire(null, "inL", align, "inL"), Engine.Wire(null, "inR", align, "inR"), Engine.Wire(align, "outL", null, "outL"), Engine.Wire(align, "outR", null, "outR") },
        };
    }

    [Fact]
    public void Devices_that_declare_latency_are_compensated_on_a_channel_and_on_a_group_bus()
    {
        // Renders one bar in 4,096-frame blocks, so compensation has to carry across many Render
        // calls; where the last block runs past the bar, Math.Min copies only the part that fits.
        int Onset(Song song)
        {
            var renderer = new NaiveSongRenderer(song, Rate, false);
            renderer.Play(0);
            var x = new float[2 * Bar];
            for (int from = 0; from < Bar; from += 4_096)
            {
                var block = new float[2 * 4_096];
                renderer.Render(block, 4_096);
                Array.Copy(block, 0, x, 2 * from, Math.Min(block.Length, x.Length - 2 * from));
            }
            // FindIndex counts interleaved samples, so halving it gives a frame; if no sample
            // rises above 0.01 the result is −1 / 2 = 0, which falls outside the expected range.
            return Array.FindIndex(x, v => Math.Abs(v) > 0.01f) / 2;
        }

        var (song, _) = Engine.Song(Engine.Tone(4), Engine.Notes((1, 1, 69)), Align());
        // The note on beat 1 still starts at frame 24,000 with 1,000 frames of declared latency in
        // the chain.
        Assert.InRange(Onset(song), 24_000, 24_020);
        var (bussed, child) = Engine.Song(Engine.Tone(4), Engine.Notes((1, 1, 69)));
        // The same Align sits on a bus that the child channel is parented to, so the compensation
        // has to reach through the group.
        var bus = new Channel { Name = "Bus", Chain = { Align() } };
        bus.Wires = ChainMath.DefaultFlowWires(bus.Chain);
        child.ParentId = bus.Id;
        bussed.Channels.Add(bus);
        Assert.InRange(Onset(bussed), 24_000, 24_020);
    }

    [Fact]
    public void A_note_on_beat_0_sounds_behind_a_device_that_declares_latency_as_without_it()
    {
        // Renders only the first beat of a song whose note starts at beat 0, with the given
        // effects in its chain.
        float[] FirstBeat(params ChainDevice[] effects)
        {
            var renderer = new NaiveSongRenderer(Engine.Song(Engine.Tone(4), Engine.Notes((0, 1, 69)), effects).Song, Rate, false);
            renderer.Play(0);
            return Left(renderer, Engine.Beat);
        }

        var plain = FirstBeat();
        Assert.True(Signals.Rms(plain) > 0.05);
        // Exact sample equality: compensation neither delays nor trims a note that starts at frame
        // 0.
        Assert.Equal(plain, FirstBeat(Align()));
    }

    [Fact]
    public void A_master_nrt_region_plays_the_mix_it_covers_backwards()
    {
        // A note on beat 1 (frames 24,000–48,000), and a master whose NRT lane reverses beats 4–8,
        // the whole of bar 1; MixAheadActive is expected with that region in place.
        var (song, _) = Engine.Song(Engine.Tone(4), Engine.Notes((1, 1, 69)));
        var master = new Channel { Name = "Master", IsMaster = true };
        var reverse = new TfxSlot { ModuleTypeId = "nrt.reverse" };
        master.TfxLanes.Add(new TfxLane { Placement = TfxPlacement.Nrt, Slots = { reverse }, Regions = { new TfxRegion { StartBeats = 4, LengthBeats = 4, SlotId = reverse.Id } } });
        song.Channels.Add(master);
        var renderer = new NaiveSongRenderer(song, Rate, false);
        renderer.Play(0);
        var x = Left(renderer, 2 * Bar);

        Assert.True(renderer.MixAheadActive);
        // Beat 2's note plays forward in bar 0 and, reversed, on beat 3 of bar 1.
        Assert.InRange(Array.FindIndex(x, v => Math.Abs(v) > 0.01f), 24_000, 24_020);
        // Reversing [4, 8) maps beat b to 12 − b, so a note at beats 5–6 comes out at beats 6–7,
        // which start at Bar + 48,000 frames.
        Assert.InRange(Array.FindIndex(x, Bar, v => Math.Abs(v) > 0.01f), Bar + 47_000, Bar + 48_100);
        Assert.True(At(x, 440, Bar + 50_000, Bar + 70_000) > 0.25, "the note itself");
    }

    [Fact]
    public void Play_starts_at_its_bar_the_song_loops_back_and_without_the_loop_stops()
    {
        // Two one-bar patterns: key 69 (440 Hz) for bar 0 and key 76 (440 × 2^(7/12) ≈ 659.26 Hz)
        // for bar 1.
        var first = Engine.Notes((0, 4, 69));
        var second = Engine.Notes((0, 4, 76));
        var (song, channel) = Engine.Song(Engine.Tone(4), first);
        song.Patterns.Add(second);
        // Trims the first clip to bar 0, so each bar holds one pitch only.
        channel.Clips[0].LengthBars = 1;
        channel.Clips.Add(new LoopClip { Bar = 1, LengthBars = 1, PatternId = second.Id });
        var renderer = new NaiveSongRenderer(song, Rate, false);

        // Starting at bar 1 makes the 659.26 Hz bar play first.
        renderer.Play(1);
        Assert.Equal(1.0, renderer.PositionBars);
        var x = Left(renderer, 2 * Bar);
        Assert.True(At(x, 659.26, 10_000, 80_000) > 0.1 && At(x, 440, 10_000, 80_000) < 0.002, "bar 1 first");
        // The second rendered bar is bar 0 again: with Loop not yet changed, playback wraps at the
        // song's end.
        Assert.True(At(x, 440, Bar + 10_000, Bar + 80_000) > 0.1, "then back round to bar 0");

        // With the loop off, the song ends after bar 1.
        renderer.Loop = TransportLoop.Off;
        renderer.Play(1);
        x = Left(renderer, 2 * Bar);
        Assert.True(At(x, 659.26, 10_000, 80_000) > 0.1);
        Assert.False(renderer.Playing);
        // Everything after the last bar is exact zeros, and Playing has turned false.
        Assert.Equal(0f, x.Skip(Bar).Max(Math.Abs));
    }
}
