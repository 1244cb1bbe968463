/*
 * Plays notes and effects through the Engine helpers and checks the rendered output by pitch and
 * by peak level within frame windows. Covered are a graph instrument, the synth drum kit, the
 * stock effects and a gate, an LFO, a dial and an automation lane, the bar producer's restore, and
 * latency summed through a chain. The last test uses LookaheadModules alone for the declared
 * latency, then compares it with what a compensating graph reports.
 */
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

public class EngineTests
{
    [Fact]
    public void A_graph_instrument_plays_each_note_at_its_pitch_and_time_and_is_silent_between()
    {
        // Tuples are start beat, length in beats and pitch: 440 Hz at beat 0 and 880 Hz at beat 2,
        // with four voices so neither note is stolen.
        var (song, channel) = Engine.Song(Engine.Tone(voices: 4), Engine.Notes((0, 1, 69), (2, 1, 81)));
        var (left, right) = Engine.RenderBar(song, channel, 0);

        Assert.InRange(Engine.Hz(left, 2_400, 21_600), 438, 442);
        Assert.True(Engine.Peak(left, 30_000, 47_000) == 0, "silent between the notes");
        Assert.InRange(Engine.Hz(left, 50_400, 69_600), 876, 884);
        Assert.True(Engine.Peak(right, 80_000, 96_000) == 0, "silent after the last note");
        // The first note is also loud, not merely at the right pitch.
        Assert.True(Engine.Peak(left, 0, 24_000) > 8_000);
    }

    [Fact]
    public void The_synth_kit_plays_the_drum_each_note_picks_at_its_time()
    {
        // Note 36 is the kick (a low swept sine), 41 the rim (a high square tap under its noise click).
        var (song, channel) = Engine.Song(SynthDrumKitModule.BuildDevice(), Engine.Notes((0, 0.25, 36), (2, 0.25, 41)));
        var (left, _) = Engine.RenderBar(song, channel, 0);

        // The kick is read as low (30..200 Hz) just after its start.
        Assert.InRange(Engine.Hz(left, 200, 4_000), 30, 200);
        Assert.True(Engine.Peak(left, 40_000, 47_900) == 0, "silent before the second hit");
        // A short window just after beat 2 reads high, from the rim's square tap.
        Assert.InRange(Engine.Hz(left, 48_100, 48_700), 500, 12_000);
        Assert.True(Engine.Peak(left, 48_000, 49_000) > 2_000);
    }

    [Fact]
    public void Effect_devices_change_the_instrument_as_their_parameters_say()
    {
        // A full-scale 880 Hz note over the first half beat, then silence.
        var notes = Engine.Notes((0, 0.5, 81));
        // Renders bar 0 of the tone through the given effects in order and returns the left
        // channel.
        short[] Play(params ChainDevice[] effects)
        {
            var (song, channel) = Engine.Song(Engine.Tone(1), notes, effects);
            return Engine.RenderBar(song, channel, 0).L;
        }
        // Asserts that each SetControl succeeds, so a misspelt control name fails the test instead
        // of being ignored.
        ChainDevice Stock(ModuleDefinition definition, params (string Control, float Value)[] settings)
        {
            var device = StockEffects.DeviceFrom(definition);
            foreach (var (control, value) in settings) Assert.True(StockEffects.SetControl(device, control, value));
            return device;
        }

        var dry = Engine.Peak(Play(), 2_000, 10_000);
        Assert.InRange(dry, 32_000, 32_767);
        // Gain 0.5 halves the full-scale peak: about 16,384.
        Assert.InRange(Engine.Peak(Play(Stock(StockEffects.BuildGain(), ("Gain", 0.5f))), 2_000, 10_000), 16_000, 16_800);
        // Ceiling 0.3 of full scale is 0.3 × 32,767 ≈ 9,830, the top of the allowed range.
        Assert.InRange(Engine.Peak(Play(Stock(StockEffects.BuildLimiter(), ("Ceiling", 0.3f))), 4_000, 10_000), 8_500, 9_831);
        // A 200 Hz cutoff cuts the 880 Hz tone to below an eighth of its dry level.
        Assert.True(Engine.Peak(Play(Stock(StockEffects.BuildFilter(), ("Cutoff", 200f))), 4_000, 10_000) < dry / 8);

        var echo = Play(Stock(StockEffects.BuildDelay(), ("Time", 0.5f), ("Feedback", 0f), ("Mix", 0.5f)));
        // Mix 0.5 gives an echo at about half scale.
        Assert.InRange(Engine.Peak(echo, 26_000, 34_000), 15_000, 17_000);
        // With zero feedback nothing follows the single repeat.
        Assert.True(Engine.Peak(echo, 40_000, 96_000) == 0, "one repeat without feedback");

        // A gate opening at -6 dB passes the full-scale note and shuts a quarter-scale one.
        ChainDevice Gate()
        {
            // Range -90 dB shuts the gate fully when it is closed.
            var gate = Engine.Component("fx.gate", ("threshold", -6f), ("range", -90f), ("release", 0.01f), ("hold", 0f));
            return new ChainDevice
            {
                Name = "Gate", Kind = ChainDeviceKind.Effect, Components = { gate },
                Wires = { Engine.Wire(null, "inL", gate, "inL"), Engine.Wire(null, "inR", gate, "inR"), Engine.Wire(gate, "outL", null, "outL"), Engine.Wire(gate, "outR", null, "outR") },
            };
        }
        Assert.True(Engine.Peak(Play(Gate()), 4_000, 10_000) > 30_000);
        // Gain 0.25 before the gate puts the note near -12 dBFS, under the -6 dB threshold, so the
        // gate stays shut.
        Assert.True(Engine.Peak(Play(Stock(StockEffects.BuildGain(), ("Gain", 0.25f)), Gate()), 4_000, 10_000) == 0);
    }

    [Fact]
    public void An_lfo_a_dial_and_an_automation_lane_move_the_parameters_they_reach()
    {
        // The dial sets the pitch over 60..72; its lane sweeps it across the bar.
        var osc = Engine.Component("gen.wave");
        // The dial's 0.5 is mapped through the wire range 60..72 to pitch 66, which is 440 ×
        // 2^(−3/12) ≈ 370 Hz.
        var dial = Engine.Component("ctl.dial", ("value", 0.5f));
        // The LFO, mapped to 0..1, drives the amplifier's gain as a tremolo.
        var lfo = Engine.Component("mod.lfo", ("rate", 4f));
        var vca = Engine.Component("math.mul");
        var drone = new ChainDevice
        {
            Name = "Drone", Kind = ChainDeviceKind.Effect, Components = { osc, dial, lfo, vca },
            Wires =
            {
                Engine.Wire(dial, "out", osc, "pitch", 60f, 72f), Engine.Wire(osc, "out", vca, "a"),
                Engine.Wire(lfo, "out", vca, "b", 0f, 1f), Engine.Wire(vca, "out", null, "outL"),
            },
        };
        // No notes: the drone is an effect device with its own oscillator, so it sounds without
        // any.
        var (song, channel) = Engine.Song(drone, Engine.Notes());
        var left = Engine.RenderBar(song, channel, 0).L;
        Assert.InRange(Engine.Hz(left, 0, 24_000), 365, 375);
        // The 4 Hz tremolo peaks a sixteenth of a second in and is silent three sixteenths in.
        Assert.True(Engine.Peak(left, 2_800, 3_200) > 32_000);
        Assert.True(Engine.Peak(left, 8_900, 9_100) < 500);

        // A Direct lane sweeps the dial from 0 at beat 0 to 1 at beat 4, moving the pitch from 60
        // (≈262 Hz) to 72 (≈523 Hz).
        channel.AutomationLanes.Add(new AutomationLane
        {
            ModuleInstanceId = dial.Id, ParamId = "value", Transform = LaneTransform.Direct,
            Points = { new AutomationPoint { Beats = 0, Value = 0f }, new AutomationPoint { Beats = 4, Value = 1f } },
        });
        left = Engine.RenderBar(song, channel, 0).L;
        Assert.InRange(Engine.Hz(left, 0, 6_000), 262, 285);
        // By the bar's end the pitch is near 72, a little under 523 Hz since the window precedes
        // the final point.
        Assert.InRange(Engine.Hz(left, 90_000, 96_000), 490, 524);
    }

    [Fact]
    public void The_bar_producer_renders_a_bar_again_identically_from_a_restored_state()
    {
        // A note held over the bar line into an echo, so the second bar depends on the first.
        var delay = StockEffects.DeviceFrom(StockEffects.BuildDelay());
        // A two-beat note from beat 3 runs into the next bar and the delay repeats it, so bar 1
        // depends on bar 0's state.
        var (song, channel) = Engine.Song(Engine.Tone(2), Engine.Notes((3, 2, 69)), delay);
        var producer = new ChannelBarProducer(song, channel, Engine.Rate, Engine.Bar);

        // Bar 0 is produced and advanced past before bar 1 is produced.
        Assert.True(producer.ProduceNext(0));
        Assert.True(producer.Advance(0));
        Assert.True(producer.ProduceNext(Engine.Bar));
        // Copied so the comparison holds whatever the second ProduceNext does to the Next arrays.
        var first = ((short[])producer.Next.Left.Clone(), (short[])producer.Next.Right.Clone());
        Assert.True(Engine.Peak(first.Item1, 0, 20_000) > 10_000);

        // Producing bar 1 again restores the saved state once and yields identical samples.
        Assert.True(producer.ProduceNext(Engine.Bar));
        Assert.Equal(1, producer.Restores);
        Assert.Equal(first.Item1, producer.Next.Left);
        Assert.Equal(first.Item2, producer.Next.Right);
        Assert.False(producer.ProduceNext(3 * Engine.Bar));
    }

    [Fact]
    public void The_longest_latency_path_through_a_chain_is_what_it_declares()
    {
        // An align module whose declared latency is the given frame count.
        ModuleInstance Align(int frames) => Engine.Component(LookaheadModules.AlignTypeId, (LookaheadModules.FramesParam, frames));
        // In → 64 → 128 → out and in → 32 → out: the longer path wins.
        ModuleInstance a = Align(64), b = Align(128), c = Align(32);
        var device = new ChainDevice
        {
            Kind = ChainDeviceKind.Effect, Components = { a, b, c },
            Wires =
            {
                Engine.Wire(null, "inL", a, "inL"), Engine.Wire(a, "outL", b, "inL"), Engine.Wire(b, "outL", null, "outL"),
                Engine.Wire(null, "inL", c, "inL"), Engine.Wire(c, "outL", null, "outL"),
            },
        };
        // Serial latencies add and parallel paths take the longer one: 64 + 128 = 192 beats 32.
        Assert.Equal(192, LookaheadModules.DeviceLatencyFrames(device, [], Engine.Rate));

        // A lane holding a look-ahead limiter counts through the lane.
        var core = Engine.Component(Limiter2Module.TypeId);
        var rack = new ChainDevice { Kind = ChainDeviceKind.Effect };
        var lane = ModuleChain.Create("Lane", 0, 0);
        lane.Chain.Add(new ChainDevice
        {
            Kind = ChainDeviceKind.Effect, Components = { core },
            Wires = { Engine.Wire(null, "inL", core, "inL"), Engine.Wire(core, "outL", null, "outL") },
        });
        rack.Components.Add(lane);
        rack.Wires.Add(Engine.Wire(null, "inL", lane, "inL"));
        rack.Wires.Add(Engine.Wire(lane, "outL", null, "outL"));
        var limiter = Limiter2Module.LatencyFrames(Engine.Rate);
        Assert.Equal(limiter, LookaheadModules.DeviceLatencyFrames(rack, [], Engine.Rate));

        // Both devices are in the chain, so their latencies add: 192 plus the limiter's.
        var (song, channel) = Engine.Song(Engine.Tone(1), Engine.Notes(), device, rack);
        Assert.True(LookaheadModules.ChainDeclaresLatency(channel, [], Engine.Rate));
        var graph = new ChannelModuleGraph(channel, Engine.Rate, Engine.Bar, [], lookahead: LookaheadMode.Compensate);
        Assert.Equal(192 + limiter, graph.LookaheadLeadFrames);
        Assert.Equal(new LookaheadReport(192 + limiter, true, null), graph.Lookahead);
        Assert.True(graph.HasLookaheadPipeline);
    }
}
