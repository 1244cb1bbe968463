/*
 * Renders bars through ChannelModuleGraph, built with the Engine helpers, and checks levels and
 * pitch in frame windows of the output. The rules covered are voice stealing and a one-voice
 * slide, a feedback loop through a buffer, a device nesting a song definition and a sub-device,
 * the downstream-only and merged-playback graph modes, a keyed gate, state adoption between two
 * graphs, and lookahead compensation. Most tests build a song and channel with Engine.Song, render
 * bar 0 and read peaks or frequencies from chosen frame spans. Tap records per-note output.
 * Transport plays straight on for the compensating graph, so its ConsumerSigma depends on the Bar
 * field being set before each bar.
 */
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

/// <summary>The rules the engine's jobs rest on: voices, loops, nesting, graph modes, keys and the helpers around them.</summary>
public class EngineRuleTests
{
    /// <summary>
    /// Voice tap that keeps, for each note id, the last frame index at which that note's left
    /// buffer was non-zero; the right channel is ignored.
    /// </summary>
    private sealed class Tap : INoteVoiceTap
    {
        /// <summary>
        /// A note that never sounds has no entry, so indexing it in an assertion throws rather than
        /// reading zero.
        /// </summary>
        public readonly Dictionary<Guid, int> LastHeard = new();

        /// <summary>
        /// Scans only the span it is handed, and later non-zero frames overwrite earlier ones, so
        /// the entry ends as the last sounding frame seen so far.
        /// </summary>
        public void Voice(Guid noteId, short[] left, short[] right, int frameInBar, int count)
        {
            for (var i = frameInBar; i < frameInBar + count; i++)
                if (left[i] != 0) LastHeard[noteId] = i;
        }
    }

    [Fact]
    public void A_note_past_the_voice_limit_takes_the_oldest_voice_and_one_voice_slides()
    {
        // Tuples read as start beat, length in beats and pitch: three overlapping notes at beats
        // 0, 1 and 2, with the first one lasting the whole bar.
        var pattern = Engine.Notes((0, 4, 60), (1, 3, 64), (2, 2, 67));
        // Two voices for three notes, so the note at beat 2 must take a voice already in use.
        var (song, channel) = Engine.Song(Engine.Tone(voices: 2), pattern);
        var tap = new Tap();
        // The tap is only reachable through the graph constructor, so the graph is built by hand
        // here and passed to RenderBar.
        var graph = new ChannelModuleGraph(channel, Engine.Rate, Engine.Bar, [], beatsPerBar: 4, voiceTap: tap);
        Engine.RenderBar(song, channel, 0, graph);
        // Note 0 would otherwise sound to the bar's end; being the oldest, it is cut when note 2
        // steals its voice at beat 2, within 64 frames either side.
        Assert.InRange(tap.LastHeard[pattern.Notes[0].Id], 2 * Engine.Beat - 64, 2 * Engine.Beat + 64);
        // Notes 1 and 2 both still sound within 100 frames of the bar's end, so neither of them
        // lost its voice.
        Assert.True(tap.LastHeard[pattern.Notes[1].Id] > Engine.Bar - 100);
        Assert.True(tap.LastHeard[pattern.Notes[2].Id] > Engine.Bar - 100);

        // One voice: a note struck while another holds is a slide (heard here only while sliding).
        var osc = Engine.Component("gen.wave");
        // The amplifier multiplies the oscillator by the "slide" input, so output is non-zero only
        // while that input is.
        var vca = Engine.Component("math.mul");
        var mono = new ChainDevice
        {
            Kind = ChainDeviceKind.Instrument, Components = { osc, vca },
            Wires = { Engine.Wire(null, "pitch", osc, "pitch"), Engine.Wire(osc, "out", vca, "a"), Engine.Wire(null, "slide", vca, "b"), Engine.Wire(vca, "out", null, "outL") },
        };
        (song, channel) = Engine.Song(mono, Engine.Notes((0, 3, 69), (1, 2, 81)));
        // Pitch 69 holds from beat 0; pitch 81 is struck at beat 1 while 69 still holds, which the
        // single voice treats as a slide.
        var left = Engine.RenderBar(song, channel, 0).L;
        // Before the second strike there is no slide, so the one-voice device is silent there.
        Assert.True(Engine.Peak(left, 1_000, 23_000) == 0);
        // 876..884 Hz brackets MIDI 81 (880 Hz), so the slide reaches the new pitch rather than
        // staying at 440 Hz.
        Assert.InRange(Engine.Hz(left, 26_000, 46_000), 876, 884);
    }

    /// <summary>
    /// Feedback loop test. Each pass through the buffer halves the signal, so successive echoes
    /// should read half the level of the one before.
    /// </summary>
    [Fact]
    public void A_loop_through_a_buffer_repeats_and_fades()
    {
        // sum = tone + buffer/2; buffer = sum a quarter second late.
        var tone = Engine.Tone(1);
        // Reuses the tone's component at index 2 as the signal source, and adds a multiplier as
        // the summing point plus a 0.25 s buffer.
        var (vca, sum, buffer) = (tone.Components[2], Engine.Component("math.mul"), Engine.Component("util.buffer", ("time", 0.25f)));
        tone.Components.AddRange([sum, buffer]);
        // Drops the tone's wires to the device output so that its sound reaches the output only
        // through the sum.
        tone.Wires.RemoveAll(w => w.ToModuleId is null);
        tone.Wires.AddRange([
            Engine.Wire(vca, "out", sum, "a"), Engine.Wire(buffer, "out", sum, "a", -0.5f, 0.5f), Engine.Wire(sum, "out", buffer, "in"),
            Engine.Wire(sum, "out", null, "outL"),
        ]);
        // A quarter-beat note keeps the dry tone out of the later windows, so they hold only the
        // echoes.
        var (song, channel) = Engine.Song(tone, Engine.Notes((0, 0.25, 69)));
        var left = Engine.RenderBar(song, channel, 0).L;
        // The windows sit 12,000 frames apart, one buffer delay each: expected peaks are first,
        // first/2 and first/4, each within ±300.
        var first = Engine.Peak(left, 1_000, 5_000);
        Assert.InRange(Engine.Peak(left, 13_000, 17_000), first / 2 - 300, first / 2 + 300);
        Assert.InRange(Engine.Peak(left, 25_000, 29_000), first / 4 - 300, first / 4 + 300);
    }

    [Fact]
    public void A_device_plays_a_song_definition_and_a_sub_device_nested_in_it()
    {
        // The definition wraps one tone and gets a fresh id; it is referenced by the type id
        // "user." plus that id.
        var inner = Engine.Tone(1);
        var definition = ModuleRegistry.WrapDevice(inner);
        definition.Id = Guid.NewGuid();
        var sub = Engine.Tone(1);
        var device = new ChainDevice { Kind = ChainDeviceKind.Instrument, MaxVoices = 2, SubDevices = { sub } };
        var byDefinition = new ModuleInstance { ModuleTypeId = "user." + definition.Id };
        // The placeholder's id and type both come from the sub-device's id, which is what
        // IsDevicePlaceholder recognises.
        var placeholder = new ModuleInstance { Id = sub.Id, ModuleTypeId = "user." + sub.Id };
        Assert.True(ModuleRegistry.IsDevicePlaceholder(placeholder));
        device.Components.AddRange([byDefinition, placeholder]);
        foreach (var nested in new[] { byDefinition, placeholder })
        {
            // Each nested part gets the note's pitch, gate and trigger, and sends its left output
            // at half scale.
            foreach (var port in new[] { "pitch", "gate", "trigger" }) device.Wires.Add(Engine.Wire(null, port, nested, port));
            device.Wires.Add(Engine.Wire(nested, "outL", null, "outL", -0.5f, 0.5f));
        }
        var (song, channel) = Engine.Song(device, Engine.Notes((0, 1, 69)));
        // The definition is added only after the song is built, but before the graph that resolves
        // "user." types from song.ModuleDefinitions.
        song.ModuleDefinitions.Add(definition);
        var left = Engine.RenderBar(song, channel, 0, new ChannelModuleGraph(channel, Engine.Rate, Engine.Bar, song.ModuleDefinitions)).L;
        // Two half-scale copies of the same tone add up to full scale.
        Assert.InRange(Engine.Peak(left, 2_000, 20_000), 32_000, 32_767);

        // A device built from the definition has fresh ids, its wires and placeholder following them.
        var copy = ModuleRegistry.DeviceFromDefinition(ModuleRegistry.WrapDevice(device));
        // The copy is made from a wrap of the outer device; its placeholder stays second among its
        // components.
        Assert.Equal(ChainDeviceKind.Instrument, copy.Kind);
        Assert.DoesNotContain(copy.Components, c => device.Components.Exists(d => d.Id == c.Id));
        Assert.True(ModuleRegistry.IsDevicePlaceholder(copy.Components[1]));
        // The placeholder's new id matches the copied sub-device's new id, so the link between
        // them survives the copy.
        Assert.Equal(copy.Components[1].Id, copy.SubDevices[0].Id);
        // Every wire has at least one end on a copied component, so no wire still points at an old
        // id; wires to the device ports pass through their other end.
        Assert.All(copy.Wires, w => Assert.Contains(copy.Components, c => c.Id == w.ToModuleId || c.Id == w.FromModuleId));
    }

    [Fact]
    public void External_input_feeds_the_first_effect_and_the_split_graphs_take_their_halves()
    {
        // A gain effect at 0.5 sits after the tone, so the three graph modes can be told apart by
        // level.
        var gain = StockEffects.DeviceFrom(StockEffects.BuildGain());
        StockEffects.SetControl(gain, "Gain", 0.5f);
        var (song, channel) = Engine.Song(Engine.Tone(1), Engine.Notes((0, 4, 69)), gain);
        // Renders bar 0 of one graph. When input is given, the same array feeds both external
        // input channels before the render. Only the left channel is returned.
        short[] Render(ChannelModuleGraph graph, short[]? input)
        {
            var (l, r) = (new short[Engine.Bar], new short[Engine.Bar]);
            graph.BeginBar(0, song.Patterns[0], channel.Clips[0]);
            if (input is not null) graph.SetExternalAudioInputSpan(input, input, 0, Engine.Bar);
            graph.RenderSpan(0, Engine.Bar, l, r);
            return l;
        }
        // Constant 8,000 input for the whole bar, so any frame of the downstream output can be
        // read.
        var input = Enumerable.Repeat((short)8_000, Engine.Bar).ToArray();

        // The downstream-only graph runs just the effects on the external input: 8,000 × 0.5 =
        // 4,000 at frame 50,000, ±10.
        var downstream = Render(new ChannelModuleGraph(channel, Engine.Rate, Engine.Bar, [], isDownstreamOnly: true), input);
        Assert.InRange(downstream[50_000], 3_990, 4_010);
        // The merged-playback graph runs the instrument alone: full scale, with neither the gain
        // nor the input applied.
        var generator = Render(new ChannelModuleGraph(channel, Engine.Rate, Engine.Bar, [], isMergedPlayback: true), input);
        Assert.InRange(Engine.Peak(generator, 2_000, 20_000), 32_000, 32_767);
        // The whole graph adds the input to the tone at the gain: (32,767 + 8,000) × 0.5 ≈ 20,383
        // is the top of the expected peak.
        var whole = Render(Engine.Graph(song, channel), input);
        Assert.InRange(Engine.Peak(whole, 2_000, 20_000), 19_000, 20_500);
    }

    [Fact]
    public void A_keyed_gate_opens_only_while_the_channel_key_plays()
    {
        // A keyed gate with a -20 dB threshold opens on the key signal rather than on the audio
        // passing through it; zero hold and 10 ms release let it shut soon after the key stops.
        var gate = Engine.Component("fx.gate", ("useKeySource", 1f), ("threshold", -20f), ("hold", 0f), ("release", 0.01f));
        var device = new ChainDevice
        {
            Kind = ChainDeviceKind.Effect, Components = { gate },
            Wires = { Engine.Wire(null, "inL", gate, "inL"), Engine.Wire(null, "inR", gate, "inR"), Engine.Wire(gate, "outL", null, "outL") },
        };
        var (song, channel) = Engine.Song(Engine.Tone(1), Engine.Notes((0, 4, 69)), device);
        // The key is 16,000 (about -6 dBFS, above the threshold) for the first beat and zero after
        // it.
        var key = new short[Engine.Bar];
        for (var i = 0; i < Engine.Beat; i++) key[i] = 16_000;
        var (l, r) = (new short[Engine.Bar], new short[Engine.Bar]);
        var graph = Engine.Graph(song, channel);
        graph.BeginBar(0, song.Patterns[0], channel.Clips[0]);
        // The key feeds both channels with a key fader of 1; the tone plays the whole bar, so any
        // silence comes from the gate.
        graph.RenderSpan(0, Engine.Bar, l, r, key, key, 1f);
        // The first window lies in the keyed stretch, where the full-scale tone passes.
        Assert.True(Engine.Peak(l, 10_000, 20_000) > 30_000);
        // Once the key has ended and the release has passed, the gate stays shut.
        Assert.True(Engine.Peak(l, 40_000, 90_000) == 0);
    }

    [Fact]
    public void A_graph_adopting_a_twins_running_state_sounds_on_mid_note()
    {
        // The donor renders the first 10,000 frames of a one-beat note. The twin never calls
        // BeginBar; after AdoptStateFrom it carries on from the donor's place, so the note is
        // still sounding.
        var (song, channel) = Engine.Song(Engine.Tone(1), Engine.Notes((0, 1, 69)));
        var donor = Engine.Graph(song, channel);
        var (l, r) = (new short[Engine.Bar], new short[Engine.Bar]);
        donor.BeginBar(0, song.Patterns[0], channel.Clips[0]);
        donor.RenderSpan(0, 10_000, l, r);
        var twin = Engine.Graph(song, channel);
        twin.AdoptStateFrom(donor);
        twin.RenderSpan(10_000, 12_000, l, r);
        Assert.True(twin.IsActive && Engine.Peak(l, 10_000, 12_000) > 30_000);
    }

    /// <summary>A transport that plays straight on, the stream frame being the song frame.</summary>
    private sealed class Transport(Song song, Channel channel) : ILookaheadHost
    {
        /// <summary>
        /// Bar index the test sets before each bar; ConsumerSigma adds it to the frame within the
        /// bar.
        /// </summary>
        public int Bar;
        public void BeginBar(ChannelModuleGraph graph, int bar) => graph.BeginBar(bar, song.Patterns[0], channel.Clips[0]);
        public bool BarHasClips(int bar) => true;
        /// <summary>
        /// Arms at once, at any position.
        /// </summary>
        public void Arm(long position, ref bool armed) => armed = true;
        public LookaheadTransportStep Step(ref long position, ref bool armed, int span)
        {
            // Moves the stream position on by exactly each span, so stream frames and song frames
            // stay equal.
            position += span;
            return LookaheadTransportStep.Continue;
        }
        public bool ConsumerArmed => true;
        public void FeedPre(ChannelModuleGraph pre, int from, int to, long sigma, long songFrame) { }
        /// <summary>
        /// No key is offered to the pre graph, with a neutral fader of 1.
        /// </summary>
        public bool TryKeyForPre(ChannelModuleGraph pre, int from, int to, long sigma, long songFrame, out short[] keyL, out short[] keyR, out float keyFader)
        {
            (keyL, keyR, keyFader) = (null, null, 1f);
            return false;
        }
        /// <summary>
        /// Song frame of the consumer, for example bar 1, frame 10 → Engine.Bar + 10.
        /// </summary>
        public long ConsumerSigma(int frameInBar) => (long)Bar * Engine.Bar + frameInBar;
        public void PreWrapped(ChannelModuleGraph pre) { }
        public void PreRestarted(ChannelModuleGraph pre) { }
    }

    [Fact]
    public void A_compensating_graph_renders_ahead_by_its_lead_so_its_output_lines_up()
    {
        // Align with a 4,800-frame latency, the delay that compensation must cancel.
        var align = Engine.Component(LookaheadModules.AlignTypeId, (LookaheadModules.FramesParam, 4_800f));
        var device = new ChainDevice
        {
            Kind = ChainDeviceKind.Effect, Components = { align },
            Wires = { Engine.Wire(null, "inL", align, "inL"), Engine.Wire(align, "outL", null, "outL") },
        };
        // Notes at beat 1 and at beat 3 (1.5 beats long, crossing into the second bar), so both
        // bars carry sound.
        var (song, channel) = Engine.Song(Engine.Tone(2), Engine.Notes((1, 1, 69), (3, 1.5, 72)), device);
        // Plain graph: its output arrives 4,800 frames late.
        var latent = Engine.Graph(song, channel);
        var compensated = new ChannelModuleGraph(channel, Engine.Rate, Engine.Bar, [], lookahead: LookaheadMode.Compensate);
        var transport = new Transport(song, channel);
        // Compensate mode makes the graph render ahead through this host.
        compensated.LookaheadHost = transport;
        var (late, lined) = (new short[2 * Engine.Bar], new short[2 * Engine.Bar]);
        for (var bar = 0; bar < 2; bar++)
        {
            Array.Copy(Engine.RenderBar(song, channel, bar, latent).L, 0, late, bar * Engine.Bar, Engine.Bar);
            // Set before the compensated render so ConsumerSigma names the right bar.
            transport.Bar = bar;
            Array.Copy(Engine.RenderBar(song, channel, bar, compensated).L, 0, lined, bar * Engine.Bar, Engine.Bar);
        }
        // The late output, from 4,800 frames past beat 1, matches the compensated output from beat
        // 1 onward without its last 4,800 frames; both slices are 2·Bar − Beat − 4,800 long.
        Assert.Equal(late[(4_800 + Engine.Beat)..], lined[Engine.Beat..^4_800]);
        // Compensated sound starts right on beat 1, where the note begins.
        Assert.True(Engine.Peak(lined, Engine.Beat, Engine.Beat + 2_000) > 30_000);
    }
}
