using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The adapters that run the instrument and effect module types the shipped modules use beside the
/// engine's own (<see cref="GraphNodes"/>): each reads its ports by id and calls its state.
/// </summary>
internal static class ModuleNodes
{
    /// <summary><c>gen.wavetable</c>, reading the song's wave bank for <c>wtSource</c>, or its imported table.</summary>
    internal sealed class Wavetable : GraphNodes.Node
    {
        /// <summary>
        /// One oscillator state per node, created with the context's sample rate and kept across
        /// renders so phase and caches carry over between ticks.
        /// </summary>
        private readonly WavetableOscState _state;
        /// <summary>
        /// Port indexes are resolved once here by id, so Render passes cached ints instead of
        /// looking up twenty ports on every tick, as the other nodes do.
        /// </summary>
        private readonly int _pitch, _position, _table, _fmIn, _fmAmount, _voices, _detune, _spread, _warp, _warpAmount, _source,
            _mode, _rmIn, _rmAmount, _syncIn, _sync, _morph, _morphAmount, _out, _syncOut;

        public Wavetable(ModuleInstance i, GraphContext ctx) : base(i, WavetableModules.WavetableDescriptor)
        {
            // With no services, or no wave bank, the bank is null and no extraction cache is made.
            // The cache's flag is true unless services are present and ask to defer heavy loads,
            // so null services also give true.
            var bank = ctx.Services?.WaveBank;
            var extraction = bank is null ? null : new WavetableExtractionCache(bank, ctx.Services?.DeferHeavyLoads != true);
            // Each node gets its own spectral-morph slots, so two wavetable components never share
            // morph cache entries.
            _state = new WavetableOscState(ctx.SampleRate, extraction, ctx.Services, new SpectralMorphCache.Slots());
            (_pitch, _position, _table, _fmIn, _fmAmount, _voices, _detune, _spread) =
                (P("pitch"), P("position"), P("table"), P("fmIn"), P("fmAmount"), P("voices"), P("detune"), P("stereoSpread"));
            (_warp, _warpAmount, _source, _mode, _rmIn, _rmAmount, _syncIn, _sync) =
                (P("warp"), P("warpAmount"), P("wtSource"), P("wtMode"), P("rmIn"), P("rmAmount"), P("syncIn"), P("sync"));
            (_morph, _morphAmount, _out, _syncOut) = (P("morph"), P("morphAmount"), P("out"), P("syncOut"));
        }

        /// <summary>
        /// Choice and count ports arrive as floats and are rounded to the nearest int. MathF.Round
        /// rounds halves to even, so 2.6 gives 3 but 2.5 gives 2.
        /// </summary>
        private int I(int port) => (int)MathF.Round(C(port));

        public override void Render(GraphContext ctx, int n)
        {
            // The component's imported table plays unless a designed recipe bypasses it.
            _state.ImportedTable = Instance!.Params.GetValueOrDefault("importedBypass") >= 0.5f ? null : ImportedWavetable.Read(Instance.ImportedWavetable);
            // Unwired FM, ring-mod and sync inputs are passed as null rather than as a buffer, so
            // the state can tell an unwired input from a silent one.
            _state.Render(C(_pitch), C(_position), I(_table), Wired(_fmIn) ? A(_fmIn) : null, C(_fmAmount), I(_voices), C(_detune),
                C(_spread), I(_warp), C(_warpAmount), I(_source), I(_mode), Wired(_rmIn) ? A(_rmIn) : null, C(_rmAmount),
                Wired(_syncIn) ? A(_syncIn) : null, On(_sync), I(_morph), C(_morphAmount), n, A(_out), OL, OR, A(_syncOut));
        }

        public override void Reset() => _state.Reset();
    }

    /// <summary>
    /// Seeded from the context, so the same seed gives the same noise.
    /// </summary>
    internal sealed class Noise(ModuleInstance i, GraphContext ctx) : GraphNodes.Node(i, WavetableModules.NoiseDescriptor)
    {
        private readonly NoiseOscState _state = new(ctx.Seed);

        /// <summary>
        /// Ports are read by position, not by id: control 0 is rounded to an int, control 1 is
        /// passed as is, and buffer 2 is the output. The order of NoiseDescriptor's ports therefore
        /// has to match these indexes.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => _state.Render((int)MathF.Round(C(0)), C(1), 0, n, A(2));

        public override void Reset() => _state.Reset();
    }

    internal sealed class Eq3(ModuleInstance i, int rate) : GraphNodes.Node(i, Eq3Module.Descriptor)
    {
        private readonly Eq3State _state = new(rate);

        /// <summary>
        /// Ports are looked up by id on every render; the stereo input L/R and output OL/OR buffers
        /// go straight through.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("lowGain")), C(P("lowFreq")), C(P("midGain")),
            C(P("midFreq")), C(P("midQ")), C(P("highGain")), C(P("highFreq")), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class DiodeLadder(ModuleInstance i, int rate) : GraphNodes.Node(i, DiodeLadderModule.Descriptor)
    {
        private readonly DiodeLadderState _state = new(rate);

        /// <summary>
        /// The topology port is read as an on/off flag, not as a numeric choice.
        /// </summary>
        public override void Render(GraphContext ctx, int n) =>
            _state.Render(C(P("cutoff")), C(P("resonance")), C(P("drive")), On(P("topology")), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    /// <summary><c>fx.compressor</c>: its key pair when <c>useKeySource</c> is on (wired, or the channel's key).</summary>
    internal sealed class Compressor(ModuleInstance i, int rate) : GraphNodes.Node(i, SynthEffectModules.CompressorDescriptor)
    {
        private readonly CompressorState _state = new(rate);

        public override void Render(GraphContext ctx, int n)
        {
            // Keying needs useKeySource on and either a wire into keyL or a key on the channel.
            // Only keyL's wiring is checked, and keyR follows it. When not keyed, both key buffers
            // are passed as null.
            var keyed = On(P("useKeySource")) && (Wired(P("keyL")) || ctx.HasKey);
            _state.Render(L, R, keyed ? A(P("keyL")) : null, keyed ? A(P("keyR")) : null, C(P("threshold")), C(P("ratio")),
                C(P("knee")), On(P("detect")), C(P("attack")), C(P("release")), C(P("makeup")), C(P("makeupDb")),
                On(P("autoMakeup")), C(P("scHighPass")), n, OL, OR);
        }

        public override void Reset() => _state.Reset();
    }

    internal sealed class Plate(ModuleInstance i, int rate) : GraphNodes.Node(i, PlateModule.Descriptor)
    {
        private readonly PlateState _state = new(rate);

        public override void Render(GraphContext ctx, int n) => _state.Render(C(P("predelay")), C(P("bandwidth")), C(P("lowcut")),
            C(P("diffusion")), C(P("size")), C(P("decay")), C(P("damping")), C(P("modDepth")), C(P("modRate")), C(P("width")),
            C(P("mix")), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    internal sealed class PitchShift(ModuleInstance i, int rate) : GraphNodes.Node(i, PitchShiftModule.Descriptor)
    {
        private readonly PitchShift2State _state = new(rate);
        /// <summary>
        /// Scratch buffer sized to one graph tick of frames, handed to the state as its last
        /// argument, so n must not exceed TickFrames.
        /// </summary>
        private readonly float[] _phase = new float[ChannelModuleGraph.TickFrames];

        public override void Render(GraphContext ctx, int n)
        {
            // Switched off, n frames are copied straight from input to output and the state is not
            // rendered for this tick.
            if (!On(P("on")))
            {
                Array.Copy(L, OL, n);
                Array.Copy(R, OR, n);
                return;
            }
            // The rate port is converted to semitones before shifting. The wave channel's player
            // rate arrives here, so a slot played at a changed speed is shifted back by the
            // matching interval. Grain and the remaining settings are fixed.
            _state.Render(PitchShiftModule.Semitones(C(P("rate"))), 0f, PitchShift2Module.GrainDefault, 1f, L, R, n, OL, OR, _phase);
        }

        public override void Reset() => _state.Reset();
    }

    /// <summary><c>fx.chorus</c>: the ensemble's lines at their stock rate, depth and width, blended by <c>mix</c>.</summary>
    internal sealed class Chorus(ModuleInstance i, int rate) : GraphNodes.Node(i, SynthEffectModules.ChorusDescriptor)
    {
        private readonly EnsembleState _state = new(rate);

        /// <summary>
        /// Only mix comes from a port; the ensemble's other three settings are fixed constants.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => _state.Render(0.6f, 0.5f, 1f, C(P("mix")), L, R, n, OL, OR);

        public override void Reset() => _state.Reset();
    }

    /// <summary><c>fx.flanger</c>: the flanger's stock sweep, blended by <c>mix</c>.</summary>
    internal sealed class Flanger(ModuleInstance i, int rate) : GraphNodes.Node(i, SynthEffectModules.FlangerDescriptor)
    {
        private readonly Flanger2State _state = new(rate);

        /// <summary>
        /// Only mix is read from a port. Every other setting is the flanger module's stock value or
        /// a constant, and the context's clock is passed for its synced timing.
        /// </summary>
        public override void Render(GraphContext ctx, int n) => _state.Render(Flanger2Module.DelayDefault, 0.5f, Flanger2Module.RateDefault,
            0f, Flanger2Module.DefaultDivision, 0.5f, 0.25f, 0f, C(P("mix")), ctx.Clock, L, R, n, OL, OR, null);

        public override void Reset() => _state.Reset();
    }

    internal sealed class StringVoice(ModuleInstance i, GraphContext ctx) : GraphNodes.Node(i, StringModule.Descriptor)
    {
        /// <summary>
        /// Seeded from the context, like Noise, so excitation noise repeats for a given seed.
        /// </summary>
        private readonly StringState _state = new(ctx.SampleRate, ctx.Seed);

        public override void Render(GraphContext ctx, int n) =>
            _state.Render(C(P("pitch")), C(P("trigger")), C(P("decay")), C(P("damping")), C(P("position")), On(P("excite")), n, A(P("out")));

        public override void Reset() => _state.Reset();
    }

    internal sealed class WaveBankPlayer(ModuleInstance i, GraphContext ctx) : GraphNodes.Node(i, WaveBankPlayerModule.Descriptor)
    {
        private readonly WaveBankPlayerState _state = new(ctx.SampleRate);

        public override void Render(GraphContext ctx, int n)
        {
            // The bank may be null when no services are present. The bar length in frames is
            // FramesPerBeat times BeatsPerBar, for example 22050 × 4 = 88200.
            _state.Render(ctx.Services?.WaveBank, (int)MathF.Round(C(P("sample"))), On(P("gate")), C(P("trigger")), C(P("speed")),
                C(P("offset")), On(P("fit")), On(P("oneShot")), ctx.FramesPerBeat * ctx.BeatsPerBar, n, OL, OR);
            // Published after Render, so the rate port reflects the playback rate of this same
            // block.
            Set(P("rate"), _state.Rate);
        }

        public override void Reset() => _state.Reset();
    }
}
