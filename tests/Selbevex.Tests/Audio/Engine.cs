/*
 * Builds the small songs the engine tests play: an enveloped sine instrument on one looping
 * channel. Renders a bar through a channel's module graph and measures the 16-bit result by its
 * peak and by its zero-crossing frequency.
 */
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

/// <summary>Songs, devices and measurements the engine tests share (48 kHz, 120 bpm: 96000-frame bars).</summary>
internal static class Engine
{
    public const int Rate = 48_000, Bar = 96_000, Beat = 24_000;

    public static ModuleInstance Component(string type, params (string Port, float Value)[] values)
    {
        var component = new ModuleInstance { ModuleTypeId = type, Name = type };
        foreach (var (port, value) in values) component.Params[port] = value;
        return component;
    }

    /// <summary>
    /// A null module on either end stands for the device's own port, which Tone uses for its pitch,
    /// gate and trigger inputs and its two outputs. The min and max scale values are optional.
    /// </summary>
    public static Wire Wire(ModuleInstance? from, string fromPort, ModuleInstance? to, string toPort, float? min = null, float? max = null) =>
        new() { FromModuleId = from?.Id, FromPortId = fromPort, ToModuleId = to?.Id, ToPortId = toPort, ScaleMin = min, ScaleMax = max };

    /// <summary>A sine oscillator through an envelope, played by the notes.</summary>
    public static ChainDevice Tone(int voices)
    {
        var osc = Component("gen.wave");
        var env = Component("env.adsr", ("attack", 0.001f), ("decay", 0.01f), ("sustain", 1f), ("release", 0.01f));
        // The oscillator multiplied by the envelope gives each voice, and sustain 1 keeps a held
        // note at the oscillator's full level.
        var vca = Component("math.mul");
        return new ChainDevice
        {
            Name = "Tone", Kind = ChainDeviceKind.Instrument, MaxVoices = voices,
            Components = { osc, env, vca },
            Wires =
            {
                Wire(null, "pitch", osc, "pitch"), Wire(null, "gate", env, "gate"), Wire(null, "trigger", env, "trigger"),
                Wire(osc, "out", vca, "a"), Wire(env, "out", vca, "b"),
                Wire(vca, "out", null, "outL"), Wire(vca, "out", null, "outR"),
            },
        };
    }

    /// <summary>A one-bar pattern of (start beat, length in beats, pitch) notes.</summary>
    public static Pattern Notes(params (double Start, double Length, float Pitch)[] notes)
    {
        var pattern = new Pattern();
        foreach (var (start, length, pitch) in notes)
            pattern.Notes.Add(new Note { StartBeats = start, LengthBeats = length, Pitch = pitch });
        return pattern;
    }

    /// <summary>A song with one channel playing the pattern from bar 0 through the devices.</summary>
    public static (Song Song, Channel Channel) Song(ChainDevice instrument, Pattern pattern, params ChainDevice[] effects)
    {
        var channel = new Channel { Name = "Lead", Chain = { instrument } };
        foreach (var effect in effects) channel.Chain.Add(effect);
        // The default wires are taken from the finished chain, after every effect has been added.
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        var song = new Song { Bpm = 120, Channels = { channel }, Patterns = { pattern } };
        channel.Clips.Add(new LoopClip { Bar = 0, LengthBars = 4, PatternId = pattern.Id });
        return (song, channel);
    }

    public static ChannelModuleGraph Graph(Song song, Channel channel) =>
        new(channel, Rate, Bar, song.ModuleDefinitions, beatsPerBar: 4);

    public static (short[] L, short[] R) RenderBar(Song song, Channel channel, int bar, ChannelModuleGraph? graph = null)
    {
        // A graph passed in keeps its state between calls, so consecutive bars can be rendered
        // through one graph.
        graph ??= Graph(song, channel);
        var clip = channel.Clips[0];
        graph.BeginBar(bar, song.Patterns.Find(p => p.Id == clip.PatternId), clip);
        // Spans alternate between 1000 and 3333 frames: 0–1000, 1000–4333, 4333–5333 and so on,
        // with the last one cut off at Bar.
        var (l, r) = (new short[Bar], new short[Bar]);
        // Uneven spans: the result must not depend on how the bar is cut.
        for (int from = 0, step = 1000; from < Bar; from += step, step = step == 1000 ? 3333 : 1000)
            graph.RenderSpan(from, Math.Min(Bar, from + step), l, r);
        return (l, r);
    }

    public static int Peak(short[] samples, int from, int to)
    {
        var peak = 0;
        // Widening to int first keeps Math.Abs from throwing on −32768.
        for (var i = from; i < to; i++) peak = Math.Max(peak, Math.Abs((int)samples[i]));
        return peak;
    }

    /// <summary>The frequency the rising zero crossings in the window give.</summary>
    public static double Hz(short[] samples, int from, int to, int rate = Rate)
    {
        int first = -1, last = -1, count = 0;
        for (var i = from + 1; i < to; i++)
        {
            // Only a step from a negative sample to zero or above counts as a rising crossing.
            if (samples[i - 1] >= 0 || samples[i] < 0) continue;
            if (first < 0) first = i; else count++;
            last = i;
        }
        // The first crossing starts the count and each later one adds a cycle. A 1 kHz tone
        // crosses every 48 frames, so 11 crossings give 10 × 48000 / 480 = 1000 Hz. Fewer than two
        // crossings give 0.
        return count == 0 ? 0 : count * (double)rate / (last - first);
    }
}
