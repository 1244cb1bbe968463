/*
 * Adapters that run each stock module type as a graph node. After the level's Pull has filled a
 * node's input signals, its Render reads them as control values (C, On) or audio buffers (A),
 * calls the type's DSP state for the slice from ctx.Frame to ctx.Frame + n, and writes audio into
 * its output buffers or a control value through Set. The states keep their memory between slices,
 * so Reset is the only way to clear them. In this file only Buffer is a Feedback node: the level
 * runs its RenderOut before every other node and its Render after them, so _delay must be set by
 * RenderOut first.
 */
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The adapters that run each stock module type: read the ports its descriptor names, call its
/// <c>*State</c> with the slice's buffers and values, write its outputs. Positions handed to the
/// states are frames within the bar; buffers are indexed from 0 for the slice's first frame.
/// </summary>
internal static class GraphNodes
{
    /// <summary>A node over a descriptor, with the stereo pair most effects use (-1 where absent).</summary>
    internal abstract class Node : GraphNode
    {
        /// <summary>
        /// Port indexes found once at construction, each -1 when the descriptor lacks that port;
        /// the L, R, OL and OR accessors below only make sense for types whose descriptor has that
        /// port.
        /// </summary>
        protected readonly int InL, InR, OutL, OutR;

        /// <summary>
        /// Find matches direction as well as id, so an output that happens to be named inL is never
        /// taken as the left input.
        /// </summary>
        protected Node(ModuleInstance instance, ModuleDescriptor descriptor) : base(instance, descriptor.Ports)
        {
            InL = Find("inL", PortDirection.Input);
            InR = Find("inR", PortDirection.Input);
            OutL = Find("outL", PortDirection.Output);
            OutR = Find("outR", PortDirection.Output);
        }

        protected float[] L => A(InL);
        protected float[] R => A(InR);
        protected float[] OL => A(OutL);
        protected float[] OR => A(OutR);

        /// <summary>
        /// Blends the dry input back into the outputs the state has already written for n frames.
        /// Wet is clamped to 0..1, and at 1 the outputs are left fully wet. For example, with L =
        /// 0.2, OL = 0.6 and wet = 0.25, the output is 0.2 + 0.4 * 0.25 = 0.3. At wet 0 the output
        /// is the dry input.
        /// </summary>
        protected void Mix(int mixPort, int n)
        {
            var wet = Math.Clamp(C(mixPort), 0f, 1f);
            if (wet >= 1f) return;
            for (var i = 0; i < n; i++)
            {
                OL[i] = L[i] + (OL[i] - L[i]) * wet;
                OR[i] = R[i] + (OR[i] - R[i]) * wet;
            }
        }
    }

    /// <summary>A node built from a render callback over its ports; used for the stateless types.</summary>
    internal sealed class Pure : Node
    {
        /// <summary>
        /// The callback gets the node itself, so it can reach its ports by id through Value, Buffer
        /// and Write.
        /// </summary>
        private readonly Action<Pure, GraphContext, int> _render;

        public Pure(ModuleInstance instance, ModuleDescriptor descriptor, Action<Pure, GraphContext, int> render)
            : base(instance, descriptor) => _render = render;

        public override void Render(GraphContext ctx, int n) => _render(this, ctx, n);

        /// <summary>
        /// Each accessor looks the port up by id on every call through P, which throws
        /// InvalidOperationException when the descriptor has no such port.
        /// </summary>
        public float Value(string id) => C(P(id));
        public float[] Buffer(string id) => A(P(id));
        public void Write(string id, float value) => Set(P(id), value);
        public float[] InLeft => L;
        public float[] InRight => R;
        public float[] OutLeft => OL;
        public float[] OutRight => OR;
    }

    internal sealed class WaveGen(ModuleInstance i, int rate) : Node(i, GraphPrimitives.WaveGenDescriptor)
    {
        private readonly WaveGenState _state = new(rate);
        /// <summary>
        /// Scratch pitch buffer of TickFrames length, so a slice must not be longer than one tick.
        /// </summary>
        private readonly float[] _pitch = new float[ChannelModuleGraph.TickFrames];

        public override void Render(GraphContext ctx, int n)
        {
            // Ports in descriptor order: pitch, wave, fmIn, fmAmount, out.
            Array.Fill(_pitch, C(0), 0, n);
            // The pitch control is spread as a constant over the slice. The FM buffer is handed
            // over only when fmIn has a wire, and null otherwise. The wave is written into the
            // buffer of port 4.
            _state.Render(_pitch, C(1), Wired(2) ? A(2) : null, C(3), ctx.Frame, ctx.Frame + n, A(4));
        }

        public override void Reset() => _state.Reset();
    }

    internal sealed class Adsr(ModuleInstance i, int rate) : Node(i, GraphPrimitives.AdsrDescriptor)
    {
        private readonly AdsrState _state = new(rate);

        /// <summary>
        /// Arguments follow descriptor order: the tick, controls 0 to 6, the frame range, the
        /// trigger phase, then controls 7 and 8. The returned envelope level becomes port 9's
        /// control value.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => Set(9, _state.Render(ctx.Tick, C(0), C(1), C(2), C(3), C(4), C(5), C(6),
            ctx.Frame, ctx.Frame + n, ctx.TriggerPhase, C(7), C(8)));

        public override void Reset() => _state.Reset();
    }

    internal sealed class Glide(ModuleInstance i) : Node(i, GraphPrimitives.GlideDescriptor)
    {
        private readonly GlideState _state = new();

        /// <summary>
        /// Passes the slice length in seconds. For example, 480 frames at 48000 Hz is 0.01 s, so
        /// the glide advances by real time rather than by slice count.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => Set(2, _state.Render(C(0), C(1), n / (float)ctx.SampleRate));

        public override void Reset() => _state.Reset();
    }

    /// <summary><c>util.buffer</c>: a delay of at least one control tick, so a loop through it is legal.</summary>
    internal sealed class Buffer(ModuleInstance i, int rate) : Node(i, GraphPrimitives.BufferDescriptor)
    {
        private readonly BufferState _state = new(rate);
        private readonly int _rate = rate;
        /// <summary>
        /// Holds the delay chosen by RenderOut for the current slice, so Render appends with the
        /// same length it read with. It starts at one tick.
        /// </summary>
        private int _delay = ChannelModuleGraph.TickFrames;

        public override bool Feedback => true;

        public override void RenderOut(GraphContext ctx, int n)
        {
            // The delay is control 1 in seconds times the rate, rounded, then clamped to at least
            // one tick and at most MaxBufferSeconds. For example, 0.5 s at 48000 Hz gives 24000
            // frames. The one-tick floor means the read never needs input that this slice has not
            // yet appended.
            _delay = Math.Clamp((int)MathF.Round(C(1) * _rate), ChannelModuleGraph.TickFrames, (int)(GraphPrimitives.MaxBufferSeconds * _rate));
            _state.RenderOut(_delay, ctx.Frame, ctx.Frame + n, A(3));
            // Keeps the output's Ctl equal to its last frame, matching what GraphInput.Fill does
            // for the audio signals it fills.
            Io[3].Ctl = A(3)[n - 1];
        }

        /// <summary>
        /// Runs after every other node in the level, so A(0) holds this slice's input. Both input
        /// and output are appended with feedback clamped to 0..0.99.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => _state.Append(A(0), A(3), Math.Clamp(C(2), 0f, 0.99f), _delay, ctx.Frame, ctx.Frame + n);

        public override void Reset() => _state.Reset();
    }

    /// <summary><c>ctl.selector</c>: the step index, 0..count-1; a scaled wire reads it over that range.</summary>
    internal sealed class Selector(ModuleInstance i) : Node(i, GraphPrimitives.SelectorDescriptor)
    {
        /// <summary>
        /// At least 2 steps. The count is rounded, so 4.4 gives 4 steps and a valid index of 0..3.
        /// </summary>
        private int Steps => Math.Max(2, (int)MathF.Round(C(1)));

        /// <summary>
        /// The index is rounded, then clamped to the step range. For example, 2.6 gives 3, and 7
        /// with 4 steps gives 3.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => Set(2, Math.Clamp(MathF.Round(C(0)), 0, Steps - 1));

        /// <summary>
        /// A scaled wire therefore maps the steps evenly. With 4 steps wired to 0..1, step 3
        /// delivers 1 and step 1 delivers about 0.333.
        /// </summary>
        public override (float Min, float Max) OutputRange(int port) => (0f, Steps - 1);
    }

    /// <summary><c>util.align</c> and <c>test.peek</c>: a fixed delay of their declared frames.</summary>
    internal sealed class Align(ModuleInstance i, ModuleDescriptor d) : Node(i, d)
    {
        /// <summary>
        /// The delay length is read from the instance once, when the node is built.
        /// </summary>
        private readonly FixedDelayState _state = new(LookaheadModules.FramesOf(i));

        public override void Render(GraphContext ctx, int n) => _state.Render(L, R, ctx.Frame, ctx.Frame + n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    /// <summary><c>synth.basic</c>: its per-tick inputs are laid out on the bar's tick grid.</summary>
    internal sealed class Basic : Node
    {
        private readonly BasicSynth _synth;
        /// <summary>
        /// One array per synth input, holding a value per tick of the bar.
        /// </summary>
        private readonly float[][] _ticks = new float[BasicSynth.InputCount][];
        private readonly float[] _mono = new float[ChannelModuleGraph.TickFrames];

        public Basic(ModuleInstance i, GraphContext ctx) : base(i, BasicSynth.Descriptor)
        {
            _synth = new BasicSynth(ctx.SampleRate);
            // One slot per tick of the bar plus two spare. For example, a 96000-frame bar with
            // 480-frame ticks gives 202 slots, so slot t + 1 stays in range at the last tick.
            var ticks = ctx.BarFrames / ChannelModuleGraph.TickFrames + 2;
            for (var p = 0; p < _ticks.Length; p++) _ticks[p] = new float[ticks];
        }

        public override void Render(GraphContext ctx, int n)
        {
            var t = ctx.Tick;
            // Each input's current control goes into both slot t and slot t + 1. The slot after
            // this tick therefore already holds the current value until the next tick overwrites
            // it.
            for (var p = 0; p < _ticks.Length; p++) _ticks[p][t] = _ticks[p][t + 1] = C(p);
            _synth.RenderSpan(_ticks, _ticks[0].Length, ChannelModuleGraph.TickFrames, ctx.Frame, ctx.Frame + n, _mono);
            // The synth renders mono, and that one buffer is copied to both outputs.
            Array.Copy(_mono, OL, n);
            Array.Copy(_mono, OR, n);
        }

        public override void Reset() => _synth.Reset();
    }

    internal sealed class MultiFilter(ModuleInstance i, int rate) : Node(i, SynthEffectModules.MultiFilterDescriptor)
    {
        private readonly MultiFilterState _state = new(rate);

        public override void Render(GraphContext ctx, int n)
        {
            // The mode is truncated by the int cast, so 2.7 selects 2. On(6) is true at 0.5 or
            // above. Mix then blends the dry input back by port 7.
            _state.Render((int)C(2), C(3), C(4), C(5), On(6), L, R, ctx.Frame, ctx.Frame + n, OL, OR);
            Mix(7, n);
        }

        public override void Reset() => _state.Reset();
    }

    internal sealed class Phaser(ModuleInstance i, int rate) : Node(i, SynthEffectModules.PhaserDescriptor)
    {
        private readonly PhaserState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(2), C(3), C(4), L, R, ctx.Frame, ctx.Frame + n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Formant(ModuleInstance i, int rate) : Node(i, SynthEffectModules.FormantDescriptor)
    {
        private readonly FormantFilterState _state = new(rate);

        public override void Render(GraphContext ctx, int n)
        {
            // These ports are looked up by id on each slice rather than by fixed index.
            _state.Render(C(P("vowel")), C(P("resonance")), C(P("shift")), C(P("lows")), C(P("highs")), L, R, n, OL, OR);
            Mix(P("mix"), n);
        }

        public override void Reset() => _state.Reset();
    }

    internal sealed class Gate(ModuleInstance i, int rate) : Node(i, GateModule.Descriptor)
    {
        private readonly GateState _state = new(rate);

        /// <summary>
        /// Besides the stereo pair, ports 2 and 3 are read as audio buffers and port 4 as an on/off
        /// switch. The remaining settings are controls 5 to 10 and switch 11.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => _state.Render(C(5), C(6), C(7), C(8), C(9), C(10), On(11),
            L, R, A(2), A(3), On(4), n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Gate2(ModuleInstance i, int rate) : Node(i, Gate2Module.Descriptor)
    {
        private readonly Gate2State _state = new(rate);

        /// <summary>
        /// Same layout as Gate, with one more control at port 12.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => _state.Render(C(5), C(6), C(7), C(8), C(9), C(10), On(11), C(12),
            L, R, A(2), A(3), On(4), n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Limiter(ModuleInstance i, int rate) : Node(i, LimiterModule.Descriptor)
    {
        private readonly LimiterState _state = new(rate);
        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("ceiling")), C(P("release")), C(P("lookahead")), C(P("gain")),
            L, R, ctx.Frame, ctx.Frame + n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Limiter2(ModuleInstance i, int rate) : Node(i, Limiter2Module.Descriptor)
    {
        private readonly Limiter2State _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("inGain")), C(P("threshold")), C(P("release")),
            C(P("lookahead")), C(P("hold")), C(P("detect")), C(P("range")), C(P("outGain")), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Gain2(ModuleInstance i, int rate) : Node(i, Gain2Module.Descriptor)
    {
        private readonly Gain2State _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("gain")), C(P("pan")), C(P("invertL")), C(P("invertR")),
            C(P("mono")), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Haas(ModuleInstance i, int rate) : Node(i, HaasModule.Descriptor)
    {
        private readonly HaasState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("delay")), C(P("channel")), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class FrequencyShifter(ModuleInstance i, int rate) : Node(i, FrequencyShifterModule.Descriptor)
    {
        private readonly FrequencyShifterState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("shift")), C(P("spread")), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Loudness(ModuleInstance i, int rate) : Node(i, LoudnessModule.Descriptor)
    {
        private readonly LoudnessState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Flanger2(ModuleInstance i, int rate) : Node(i, Flanger2Module.Descriptor)
    {
        private readonly Flanger2State _state = new(rate);

        /// <summary>
        /// The tempo-sync settings are read alongside ctx.Clock. The state also writes an audio
        /// buffer to the phase port.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("delay")), C(P("depth")), C(P("rate")), C(P("sync")),
            C(P("division")), C(P("feedback")), C(P("stereo")), C(P("scroll")), C(P("mix")), ctx.Clock, L, R, n, OL, OR, A(P("phase")));

        public override void Reset() => _state.Reset();
    }

    internal sealed class Phaser2(ModuleInstance i, int rate) : Node(i, Phaser2Module.Descriptor)
    {
        private readonly Phaser2State _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("order")), C(P("centre")), C(P("depth")), C(P("rate")),
            C(P("sync")), C(P("division")), C(P("spread")), C(P("feedback")), C(P("mix")), ctx.Clock, L, R, n, OL, OR, A(P("phase")));

        public override void Reset() => _state.Reset();
    }

    internal sealed class PitchShift2(ModuleInstance i, int rate) : Node(i, PitchShift2Module.Descriptor)
    {
        private readonly PitchShift2State _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("pitch")), C(P("jitter")), C(P("grain")), C(P("mix")),
            L, R, n, OL, OR, A(P("phase")));

        public override void Reset() => _state.Reset();
    }

    internal sealed class Resonator(ModuleInstance i, int rate) : Node(i, ResonatorModule.Descriptor)
    {
        private readonly ResonatorState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("pitch")), C(P("keytrack")), C(P("key")), C(P("decay")),
            C(P("intensity")), C(P("timbre")), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Reverser(ModuleInstance i, int rate) : Node(i, ReverserModule.Descriptor)
    {
        private readonly ReverserState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("time")), C(P("sync")), C(P("division")), C(P("crossfade")),
            C(P("mix")), ctx.Clock, L, R, n, OL, OR, A(P("phase")));

        public override void Reset() => _state.Reset();
    }

    internal sealed class RingMod2(ModuleInstance i, int rate) : Node(i, RingMod2Module.Descriptor)
    {
        private readonly RingMod2State _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("frequency")), C(P("bias")), C(P("rectify")), C(P("spread")),
            L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Reverb2(ModuleInstance i, int rate) : Node(i, Reverb2Module.Descriptor)
    {
        private readonly Reverb2State _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("size")), C(P("damping")), C(P("mix")),
            L, R, ctx.Frame, ctx.Frame + n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    /// <summary>The legacy one-knob effects (filter, bit crush, clipper, rate crush, echo).</summary>
    internal sealed class Legacy : Node
    {
        /// <summary>
        /// The state is held as object. Render and Reset both dispatch on its runtime type, so a
        /// state type added to the constructor must also be added to both switches.
        /// </summary>
        private readonly object _state;
        private readonly int _amount;

        public Legacy(ModuleInstance i, ModuleDescriptor d, GraphContext ctx) : base(i, d)
        {
            _amount = P("amount");
            // Any type id not matched here gets an echo state, sized from the bar's frame count
            // rather than the sample rate.
            _state = d.TypeId switch
            {
                LegacyEffectModules.FilterTypeId => new FilterEffectState(ctx.SampleRate),
                LegacyEffectModules.BitCrushTypeId => new BitCrushState(ctx.SampleRate),
                LegacyEffectModules.ClipperTypeId => new ClipperState(ctx.SampleRate),
                LegacyEffectModules.RateCrushTypeId => new RateCrushState(ctx.SampleRate),
                _ => new EchoEffectState(ctx.BarFrames),
            };
        }

        public override void Render(GraphContext ctx, int n)
        {
            int from = ctx.Frame, to = ctx.Frame + n;
            // The amount buffer is passed only when the amount port has a wire, and null
            // otherwise.
            var ramp = Wired(_amount) ? A(_amount) : null;
            switch (_state)
            {
                // The filter kind is a switch, so it reads as on at 0.5 or above.
                case FilterEffectState f: f.Render(On(P("kind")), C(_amount), ramp, L, R, from, to, OL, OR); break;
                case BitCrushState b: b.Render(C(_amount), ramp, L, R, from, to, OL, OR); break;
                case ClipperState c: c.Render(C(_amount), ramp, L, R, from, to, OL, OR); break;
                case RateCrushState r: r.Render(C(_amount), ramp, L, R, from, to, OL, OR); break;
                case EchoEffectState e: e.Render(C(P("ticks")), C(P("ticksR")), C(_amount), ramp, L, R, from, to, OL, OR); break;
            }
        }

        public override void Reset()
        {
            switch (_state)
            {
                case FilterEffectState f: f.Reset(); break;
                case BitCrushState b: b.Reset(); break;
                case ClipperState c: c.Reset(); break;
                case RateCrushState r: r.Reset(); break;
                case EchoEffectState e: e.Reset(); break;
            }
        }
    }

    internal sealed class Saturator(ModuleInstance i, int rate) : Node(i, SaturatorModule.Descriptor)
    {
        private readonly SaturatorState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(2), C(3), C(4), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Delay(ModuleInstance i, int rate) : Node(i, DelayModule.Descriptor)
    {
        private readonly DelayState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(2), C(3), On(4), C(5), C(6), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Comb(ModuleInstance i, int rate) : Node(i, CombModule.Descriptor)
    {
        private readonly CombState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(2), C(3), C(4), On(5), C(6), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class Ensemble(ModuleInstance i, int rate) : Node(i, EnsembleModule.Descriptor)
    {
        private readonly EnsembleState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(2), C(3), C(4), C(5), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    /// <summary><c>fx.crossover</c> (ports inL, inR, freq, lowL, lowR, highL, highR) and <c>fx.allpass</c>.</summary>
    internal sealed class Crossover(ModuleInstance i, ModuleDescriptor d, int rate) : Node(i, d)
    {
        private readonly CrossoverState _state = new(rate);

        public override void Render(GraphContext ctx, int n)
        {
            // The allpass variant is recognised by having an outL port, and it writes the stereo
            // pair. Otherwise the input is split into the buffers of ports 3 to 6.
            if (OutL >= 0) _state.Allpass(C(2), L, R, n, OL, OR);
            else _state.Split(C(2), L, R, n, A(3), A(4), A(5), A(6));
        }

        public override void Reset() => _state.Reset();
    }

    internal sealed class Lfo(ModuleInstance i, GraphContext ctx) : Node(i, ModulationModules.LfoDescriptor)
    {
        /// <summary>
        /// Seeded from the context, so a rebuilt graph with the same seed repeats the same random
        /// sequence.
        /// </summary>
        private readonly LfoState _state = new(ctx.Seed);

        public override void Render(GraphContext ctx, int n)
        {
            var ticks = C(4);
            // A ticks control of 1 or more selects a tempo-synced length of ticks / TicksPerBar
            // bars. Below 1, the free length in bars from control 3 is used. The period in frames
            // is then bars times BarFrames.
            var bars = ticks >= 1f ? ticks / ModulationModules.TicksPerBar : C(3);
            // A drawn shape is used only when the instance has at least two shape points, and null
            // otherwise.
            var shape = Instance!.Params.GetValueOrDefault("shapePoints") >= 2f ? LfoShape.Read(Instance) : null;
            // The mode is rounded and clamped to 0..3 before the cast. For example, 4.2 becomes
            // mode 3.
            Set(6, _state.Render(C(0), (int)MathF.Round(C(1)), On(2), bars * ctx.BarFrames, (LfoMode)Math.Clamp((int)MathF.Round(C(5)), 0, 3),
                shape, ctx.SongFrame, ctx.SampleRate, ctx.WorldPhase, n));
        }

        public override void Reset() => _state.Reset();
    }

    internal sealed class Follower(ModuleInstance i, int rate) : Node(i, ModulationModules.FollowerDescriptor)
    {
        private readonly FollowerState _state = new(rate);

        /// <summary>
        /// The detected level from the stereo input becomes port 4's control value.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => Set(4, _state.Render(C(2), C(3), L, R, n));

        public override void Reset() => _state.Reset();
    }

    internal sealed class Drift(ModuleInstance i, GraphContext ctx) : Node(i, ModulationModules.DriftDescriptor)
    {
        private readonly DriftState _state = new(ctx.Seed);

        /// <summary>
        /// Advances by the slice's length in frames at the context's sample rate. The value goes to
        /// port 1.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => Set(1, _state.Render(C(0), n, ctx.SampleRate));

        public override void Reset() => _state.Reset();
    }

    internal sealed class Pad(ModuleInstance i, GraphContext ctx) : Node(i, PadModule.Descriptor)
    {
        /// <summary>
        /// Seeded like the Lfo and Drift nodes, and renders stereo from nine controls with no audio
        /// input.
        /// </summary>
        private readonly PadState _state = new(ctx.SampleRate, ctx.Seed);

        public override void Render(GraphContext ctx, int n) =>
            _state.Render(C(0), C(1), C(2), C(3), C(4), C(5), C(6), C(7), C(8), n, OL, OR);

        public override void Reset() => _state.Reset();
    }
}
