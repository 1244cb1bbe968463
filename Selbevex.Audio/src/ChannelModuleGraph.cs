using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The module graph of one channel: its chain's devices (each a level of components) joined by
/// the channel's wires, rendered span by span into 16-bit stereo. The bar's notes (from
/// <see cref="BeginBar"/> or <see cref="BeginBarClips"/>) play the devices the channel's note
/// wires reach, a voice per note; audio fed in with <see cref="SetExternalAudioInput"/> enters
/// the chain's first effect; automation lanes move the parameters they name. Control values
/// change once per 64-frame tick, so a bar renders alike however it is cut into spans.
/// </summary>
public sealed class ChannelModuleGraph
{
    /// <summary>Frames per control tick: gates, triggers, automation and control ports update at this rate.</summary>
    public const int TickFrames = 64;

    private const string Left = ChainMath.DefOutLeftPort, Right = ChainMath.DefOutRightPort;

    private readonly Channel _channel;
    private readonly int _barFrames;
    private readonly GraphContext _ctx;
    private readonly LookaheadMode _lookahead;
    private readonly INoteVoiceTap? _voiceTap;
    private readonly NoteAttribution _attribution;
    private readonly Func<ChannelModuleGraph>? _preFactory;
    private readonly string _shape;
    private Runtime _rt;
    private short[]? _extL, _extR, _ownL, _ownR;

    /// <param name="channel">The channel whose chain and wires the graph runs.</param>
    /// <param name="definitions">The song's module definitions that <c>user.</c> components name.</param>
    /// <param name="graphServices">The song's wave bank, content and timing, for the modules that read them.</param>
    /// <param name="isMergedPlayback">Only the devices the notes play, their output to the bus (a split bar's generator).</param>
    /// <param name="isDownstreamOnly">Only the devices the notes do not play, fed by the external input.</param>
    /// <param name="cachedWavetableExtraction">The renderer's shared wavetable-extraction cache; not read by the stock types here.</param>
    /// <param name="protectMixerSet">Keeps the graph from setting the channel's mixer; no stock type here sets it.</param>
    /// <param name="worldPhase">Free-running modulators follow the song position.</param>
    /// <param name="acceptsGroupInput">Reported back through <see cref="AcceptsGroupInput"/>.</param>
    /// <param name="sharedAudioOut">The renderer's shared output; not read by the graph.</param>
    /// <param name="beatsPerBar">The song's beats per bar, which place the notes.</param>
    /// <param name="segments">The beats the bar divides into as the bar producer gives them; 0 takes <paramref name="beatsPerBar"/>.</param>
    /// <param name="voiceTap">Hears each voice's audio, named by the note it plays.</param>
    /// <param name="lookahead">Whether the graph renders ahead to compensate the latency its devices declare.</param>
    /// <param name="lookaheadDecline">Why a graph that declares latency stays latent.</param>
    /// <param name="attribution">Which note the tap hears a voice's output under (per voice when null).</param>
    public ChannelModuleGraph(Channel channel, int sampleRate, int barFrames, IReadOnlyList<ModuleDefinition> definitions,
        GraphServices? graphServices = null, bool isMergedPlayback = false, bool isDownstreamOnly = false,
        object? cachedWavetableExtraction = null, bool protectMixerSet = false, bool worldPhase = false,
        bool acceptsGroupInput = false, object? sharedAudioOut = null, int beatsPerBar = SongTiming.DefaultBeatsPerBar,
        int segments = 0, INoteVoiceTap? voiceTap = null, LookaheadMode lookahead = LookaheadMode.Latent,
        string? lookaheadDecline = null, NoteAttribution? attribution = null)
    {
        ArgumentNullException.ThrowIfNull(channel);
        if (barFrames <= 0) throw new ArgumentOutOfRangeException(nameof(barFrames));
        _channel = channel;
        _barFrames = barFrames;
        _ctx = new GraphContext(sampleRate, barFrames, segments > 0 ? segments : beatsPerBar, definitions, graphServices, worldPhase);
        _voiceTap = voiceTap;
        _attribution = attribution ?? NoteAttribution.PerVoice;
        AcceptsGroupInput = acceptsGroupInput;
        _shape = Shape(channel, isMergedPlayback, isDownstreamOnly);
        _rt = Build(isMergedPlayback, isDownstreamOnly);

        if (LookaheadModules.ChainDeclaresLatency(channel, definitions, sampleRate))
        {
            var lead = channel.Chain.Sum(d => LookaheadModules.DeviceLatencyFrames(d, definitions, sampleRate));
            _lookahead = lookahead;
            LookaheadLeadFrames = lookahead == LookaheadMode.Compensate ? lead : 0;
            Lookahead = new LookaheadReport(lead, lookahead == LookaheadMode.Compensate, lookaheadDecline);
            if (HasLookaheadPipeline)
                _preFactory = () => new ChannelModuleGraph(channel, sampleRate, barFrames, definitions, graphServices,
                    isMergedPlayback, isDownstreamOnly, cachedWavetableExtraction, protectMixerSet, worldPhase, acceptsGroupInput,
                    sharedAudioOut, beatsPerBar, segments, voiceTap, LookaheadMode.Latent, lookaheadDecline, attribution);
        }
    }

    public bool AcceptsGroupInput { get; }

    /// <summary>The lead the graph renders ahead by; 0 unless it compensates a declared latency.</summary>
    public int LookaheadLeadFrames { get; }

    /// <summary>What the graph does with its chain's declared latency; null when nothing declares one.</summary>
    public LookaheadReport? Lookahead { get; }

    /// <summary>True when the graph compensates a latency by rendering ahead through <see cref="LookaheadHost"/>.</summary>
    public bool HasLookaheadPipeline => _lookahead == LookaheadMode.Compensate && LookaheadLeadFrames > 0;

    /// <summary>Begins the ahead-running copy's bars and feeds it input and key; without one the graph renders latent.</summary>
    internal ILookaheadHost? LookaheadHost { get; set; }

    /// <summary>True while the graph makes sound: a voice still sounds, or this bar or the last was not silent.</summary>
    public bool IsActive => _rt.Heard || _rt.HeardBefore || _rt.Voiced.Exists(v => v.Sounding);

    /// <summary>Snaps a span end up to the next tick boundary of the bar, never past <paramref name="limit"/>.</summary>
    public static int TickAlignedEnd(int from, int end, int limit)
    {
        if (end >= limit) return limit;
        var aligned = Math.Max(end, from + 1);
        aligned = (aligned + TickFrames - 1) / TickFrames * TickFrames;
        return Math.Min(aligned, limit);
    }

    /// <summary>A lane's value through its transform; a plain (null) lane's value passes unchanged.</summary>
    public static float ApplyLaneTransform(LaneTransform? transform, float value) =>
        transform is { } t ? LaneTransformMath.ToParam(t, value) : value;

    /// <summary>Opens a bar: the pattern's notes that start in it (through the clip's placement) are scheduled.</summary>
    public void BeginBar(int bar, Pattern? pattern, LoopClip? clip)
    {
        OpenBar(bar);
        if (pattern is not null && clip is not null) Schedule(pattern, clip);
    }

    /// <summary>Opens a bar playing the notes of several clips at once.</summary>
    public void BeginBarClips(int bar, IReadOnlyList<MergedNoteSource> sources)
    {
        OpenBar(bar);
        foreach (var source in sources) Schedule(source.Pattern, source.Clip);
    }

    private void OpenBar(int bar)
    {
        _rt.Bar = bar;
        _rt.Tick = -1;
        _rt.Notes.Clear();
        _rt.HeardBefore = _rt.Heard;
        _rt.Heard = false;
        _extL = _extR = null;
        if (_ownL is not null)
        {
            Array.Clear(_ownL);
            Array.Clear(_ownR!);
        }
    }

    /// <summary>The audio the chain's first effect hears (null for none), read frame for frame as the bar renders.</summary>
    public void SetExternalAudioInput(short[]? left, short[]? right)
    {
        _extL = left;
        _extR = right;
    }

    /// <summary>Copies one span of external input, for input that becomes ready span by span.</summary>
    public void SetExternalAudioInputSpan(short[] left, short[] right, int from, int to)
    {
        _ownL ??= new short[_barFrames];
        _ownR ??= new short[_barFrames];
        Array.Copy(left, from, _ownL, from, to - from);
        Array.Copy(right, from, _ownR, from, to - from);
        _extL = _ownL;
        _extR = _ownR;
    }

    public void RenderSpan(int from, int to, short[] outL, short[] outR) => RenderSpan(from, to, outL, outR, null, null, 1f);

    /// <summary>
    /// Renders frames <paramref name="from"/>..<paramref name="to"/> of the bar into the outputs
    /// (overwriting them). The key pair, scaled by its fader, is what keyed modules hear on an
    /// unwired key input.
    /// </summary>
    public void RenderSpan(int from, int to, short[] outL, short[] outR, short[]? keyL, short[]? keyR, float keyFader)
    {
        if (HasLookaheadPipeline && LookaheadHost is { } host)
            RenderAhead(host, from, to, outL, outR);
        else
            RenderNow(from, to, outL, outR, keyL, keyR, keyFader);
    }

    private void RenderNow(int from, int to, short[] outL, short[] outR, short[]? keyL, short[]? keyR, float keyFader)
    {
        var rt = _rt;
        _ctx.Bar = rt.Bar;
        for (var frame = from; frame < to;)
        {
            var tick = frame / TickFrames;
            var end = Math.Min(to, (tick + 1) * TickFrames);
            var n = end - frame;
            _ctx.Frame = frame;
            if (tick != rt.Tick)
            {
                rt.Tick = tick;
                BeginTick(rt, tick);
            }
            External(rt.ExtL, _extL, frame, n);
            External(rt.ExtR, _extR, frame, n);
            _ctx.HasKey = keyL is not null && keyR is not null;
            for (var i = 0; _ctx.HasKey && i < n; i++)
            {
                _ctx.KeyL[i] = keyL![frame + i] / 32768f * keyFader;
                _ctx.KeyR[i] = keyR![frame + i] / 32768f * keyFader;
            }
            _ctx.VoiceTap = _attribution == NoteAttribution.None ? null : _voiceTap;
            _ctx.PerVoice = _attribution == NoteAttribution.PerVoice;
            rt.Level.Render(_ctx, n);
            Write(rt.Level, Left, outL, frame, n, ref rt.Heard);
            Write(rt.Level, Right, outR, frame, n, ref rt.Heard);
            frame = end;
        }
    }

    private static void External(GraphSignal signal, short[]? from, int frame, int n)
    {
        if (from is null)
        {
            signal.Hold(0f);
            return;
        }
        signal.Prev = signal.Ctl;
        for (var i = 0; i < n; i++) signal.Buf[i] = from[frame + i] / 32768f;
        signal.Ctl = signal.Buf[n - 1];
        signal.Filled = float.NaN;
    }

    private static void Write(GraphLevel level, string port, short[] into, int frame, int n, ref bool heard)
    {
        if (!level.Outputs.TryGetValue(port, out var output))
        {
            Array.Clear(into, frame, n);
            return;
        }
        for (var i = 0; i < n; i++)
        {
            var sample = (short)(Math.Clamp(output.Signal.Buf[i], -1f, 1f) * 32767f);
            into[frame + i] = sample;
            heard |= sample != 0;
        }
    }

    /// <summary>A tick opens: ended notes release, notes starting in it strike, lanes move their parameters.</summary>
    private void BeginTick(Runtime rt, int tick)
    {
        var start = tick * TickFrames;
        var songStart = (long)rt.Bar * _barFrames + start;
        foreach (var voiced in rt.Voiced) voiced.BeginTick(songStart);
        foreach (var note in rt.Notes)
            if (note.Frame >= start && note.Frame < start + TickFrames)
                foreach (var voiced in rt.Voiced) voiced.NoteOn(note, songStart, note.Frame - start);

        foreach (var lane in _channel.AutomationLanes)
        {
            if (lane.ModuleInstanceId is not { } id || !rt.Builder.ByInstance.TryGetValue(id, out var nodes)) continue;
            rt.RegionCursors.TryGetValue(lane.Id, out var cursor);
            var value = AutomationLaneSampling.SampleAt(lane, _ctx.Beat, ref cursor);
            rt.RegionCursors[lane.Id] = cursor;
            foreach (var node in nodes)
            {
                var port = node.FindInput(lane.ParamId);
                if (port < 0) continue;
                var p = node.Ports[port];
                // A plain lane holds 0..1 over the parameter's range; a legacy transform gives the value itself.
                node.Inputs[port]!.Automated = lane.Transform is null or LaneTransform.Direct && p.Max > p.Min
                    ? p.Min + value * (p.Max - p.Min)
                    : value;
            }
        }
    }

    /// <summary>Schedules the notes of <paramref name="pattern"/> that start in the open bar, as the clip places and repeats it.</summary>
    private void Schedule(Pattern pattern, LoopClip clip)
    {
        var bpb = _ctx.BeatsPerBar;
        var patternBeats = pattern.LengthBars * bpb;
        if (!(patternBeats > 0)) patternBeats = bpb;
        var ratio = ClipPlacementMath.TempoRatio(clip);
        var startBeat = ClipPlacementMath.StartBeatsFromAnchor(clip, bpb);
        var endBeat = ClipPlacementMath.EndBeatsFromAnchor(clip, bpb);
        var offset = ClipPlacementMath.ContentOffsetBeats(clip, bpb);
        // Beats here count from the clip's anchor bar.
        var barBeat = (double)(_rt.Bar - clip.Bar) * bpb;
        var from = Math.Max(barBeat, startBeat);
        var to = Math.Min(barBeat + bpb, endBeat);
        if (to <= from) return;
        double Content(double beat) => offset + (beat - startBeat) * ratio;
        double c0 = Content(from), c1 = Content(to);
        var barStart = (long)_rt.Bar * _barFrames;
        foreach (var note in pattern.Notes)
        {
            if (note.StartBeats >= patternBeats || note.StartBeats < 0) continue;
            for (var k = Math.Ceiling((c0 - note.StartBeats) / patternBeats); ; k++)
            {
                var content = note.StartBeats + k * patternBeats;
                if (content >= c1) break;
                var beat = startBeat + (content - offset) / ratio;
                var endAt = Math.Min(beat + note.LengthBeats / ratio, endBeat);
                var frame = (int)Math.Round((beat - barBeat) * _ctx.FramesPerBeat);
                if (frame >= _barFrames) continue;
                _rt.Notes.Add(new VoiceNode.Note(note.Id, frame, barStart + (long)Math.Round((endAt - barBeat) * _ctx.FramesPerBeat),
                    note.Pitch, note.Velocity, note.SliceOffset, (float)note.LengthBeats, note.Bend, ratio / _ctx.FramesPerBeat));
            }
        }
        _rt.Notes.Sort((a, b) => a.Frame.CompareTo(b.Frame));
    }

    /// <summary>Takes the graph's running state (voices, envelopes, delay lines, filters) as it stands.</summary>
    public ChannelStateSnapshot CaptureState(long frame)
    {
        var state = GraphStateCopy.Copy(_rt, out var bytes);
        return new ChannelStateSnapshot(frame, state, bytes);
    }

    /// <summary>Puts the graph back to a captured state; the snapshot stays usable.</summary>
    public void RestoreState(ChannelStateSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        _rt = GraphStateCopy.Copy((Runtime)snapshot.State, out _);
    }

    /// <summary>Takes over another graph's running state when it runs the same channel graph; otherwise nothing changes.</summary>
    public void AdoptStateFrom(ChannelModuleGraph donor)
    {
        ArgumentNullException.ThrowIfNull(donor);
        if (!ReferenceEquals(donor, this) && donor._shape == _shape)
            _rt = GraphStateCopy.Copy(donor._rt, out _);
    }

    // ---- Building -------------------------------------------------------------------------

    private Runtime Build(bool merged, bool downstream)
    {
        var builder = new GraphBuilder(_ctx);
        var rt = new Runtime { Builder = builder, ExtL = new GraphSignal(true), ExtR = new GraphSignal(true) };
        var noteFed = NoteFed(_channel);
        bool Keep(ChainDevice d) => merged ? noteFed.Contains(d.Id) : !downstream || !noteFed.Contains(d.Id);

        var nodes = new List<(Guid, GraphNode?)>();
        foreach (var module in _channel.Modules) nodes.Add((module.Id, builder.Node(module)));
        foreach (var device in _channel.Chain.Where(Keep))
        {
            builder.Unavailable = null;
            GraphNode node = noteFed.Contains(device.Id)
                ? new VoiceNode(device, builder)
                : new LevelNode(null, builder.Device(device, null), device);
            // A device with a component that cannot run here is bypassed: its input passes through.
            if ((device.BypassReason = builder.Unavailable) is not null)
                node = new LevelNode(null, GraphLevel.Compose([], [new Wire { FromPortId = ChainMath.BusInLeftPort, ToPortId = Left },
                    new Wire { FromPortId = ChainMath.BusInRightPort, ToPortId = Right }], null));
            else if (node is VoiceNode voiced) rt.Voiced.Add(voiced);
            nodes.Add((device.Id, node));
        }

        var kept = nodes.Where(n => n.Item2 is not null).Select(n => n.Item1).ToHashSet();
        var wires = new List<Wire>();
        foreach (var wire in _channel.Wires)
        {
            if (wire.FromModuleId is null && noteFed.Contains(wire.ToModuleId ?? Guid.Empty) && IsNotePort(wire.FromPortId)) continue;
            if (wire.FromModuleId is { } from && !kept.Contains(from)) continue;
            var copy = Copy(wire);
            if (wire.ToModuleId is { } to && !kept.Contains(to))
            {
                // In a generator-only graph, what fed a left-out effect goes to the bus instead.
                if (!merged || Bus(wire.ToPortId) is not { } port) continue;
                copy.ToModuleId = null;
                copy.ToPortId = port;
            }
            else if (wire.ToModuleId is null)
            {
                if (Bus(wire.ToPortId) is not { } port) continue;
                copy.ToPortId = port;
            }
            wires.Add(copy);
        }
        // Audio fed in from outside enters the first effect, or the bus when there is none.
        if (!wires.Exists(w => w.FromModuleId is null && w.FromPortId is ChainMath.BusInLeftPort))
        {
            var consumer = ChainMath.FirstAudioConsumer(_channel.Chain);
            var target = consumer is not null && kept.Contains(consumer.Id) ? consumer.Id : (Guid?)null;
            wires.Add(new Wire { FromPortId = ChainMath.BusInLeftPort, ToModuleId = target, ToPortId = target is null ? Left : ChainMath.BusInLeftPort });
            wires.Add(new Wire { FromPortId = ChainMath.BusInRightPort, ToModuleId = target, ToPortId = target is null ? Right : ChainMath.BusInRightPort });
        }

        rt.Level = GraphLevel.Compose(nodes, wires, id => id switch
        {
            ChainMath.BusInLeftPort => rt.ExtL,
            ChainMath.BusInRightPort => rt.ExtR,
            _ => new GraphSignal(true),
        });
        return rt;
    }

    /// <summary>The devices a channel wire carries the notes to.</summary>
    private static HashSet<Guid> NoteFed(Channel channel) => channel.Wires
        .Where(w => w.FromModuleId is null && w.ToModuleId is not null && IsNotePort(w.FromPortId))
        .Select(w => w.ToModuleId!.Value).ToHashSet();

    private static bool IsNotePort(string port) => port is ChainMath.NotesPitchPort or ChainMath.NotesGatePort
        or ChainMath.NotesTriggerPort or ChainMath.NotesVelocityPort or ChainMath.NotesOffsetPort
        or ChainMath.NotesLengthPort or ChainMath.NotesSlidePort;

    /// <summary>The channel bus takes a chain's output on inL/inR (or outL/outR).</summary>
    private static string? Bus(string port) => port switch
    {
        ChainMath.BusInLeftPort or Left => Left,
        ChainMath.BusInRightPort or Right => Right,
        _ => null,
    };

    private static Wire Copy(Wire wire) => new()
    {
        Id = wire.Id, FromModuleId = wire.FromModuleId, FromPortId = wire.FromPortId,
        ToModuleId = wire.ToModuleId, ToPortId = wire.ToPortId, ScaleMin = wire.ScaleMin, ScaleMax = wire.ScaleMax,
    };

    /// <summary>The graph's structure, so only a graph built alike adopts another's state.</summary>
    private static string Shape(Channel channel, bool merged, bool downstream)
    {
        var text = new System.Text.StringBuilder($"{merged}{downstream}");
        void Device(ChainDevice device)
        {
            text.Append('[').Append(device.Id).Append(device.MaxVoices);
            foreach (var c in device.Components)
            {
                text.Append(c.Id).Append(c.ModuleTypeId);
                foreach (var member in c.Chain) Device(member);
            }
            foreach (var w in device.Wires) text.Append(w.FromModuleId).Append(w.FromPortId).Append(w.ToModuleId).Append(w.ToPortId);
            foreach (var sub in device.SubDevices) Device(sub);
            text.Append(']');
        }
        foreach (var m in channel.Modules) text.Append(m.Id).Append(m.ModuleTypeId);
        foreach (var device in channel.Chain) Device(device);
        foreach (var w in channel.Wires) text.Append(w.FromModuleId).Append(w.FromPortId).Append(w.ToModuleId).Append(w.ToPortId);
        return text.ToString();
    }

    // ---- Look-ahead -----------------------------------------------------------------------

    private ChannelModuleGraph? _pre;
    private short[] _ringL = [], _ringR = [], _preL = [], _preR = [];
    private long _preSigma, _prePos, _consumed = -1;
    private bool _preArmed, _prePrimed;
    private int _preBar = -1;

    /// <summary>
    /// A compensating graph: a copy of it runs <see cref="LookaheadLeadFrames"/> ahead in song
    /// time, its bars begun, its input and key fed by the host, into a ring kept on the output
    /// timeline; the devices' own latency brings its output back in line, and this span reads it.
    /// </summary>
    private void RenderAhead(ILookaheadHost host, int from, int to, short[] outL, short[] outR)
    {
        var frames = to - from;
        if (!host.ConsumerArmed)
        {
            Array.Clear(outL, from, frames);
            Array.Clear(outR, from, frames);
            _prePrimed = false;
            return;
        }
        if (_pre is null)
        {
            _pre = _preFactory!();
            var size = 1;
            while (size < 2 * (_barFrames + LookaheadLeadFrames + 4096)) size <<= 1;
            _ringL = new short[size];
            _ringR = new short[size];
            _preL = new short[_barFrames];
            _preR = new short[_barFrames];
        }
        var sigma = host.ConsumerSigma(from);
        if (!_prePrimed || sigma != _consumed)
        {
            // The copy starts at the play position and its first lead frames, already played, are left behind.
            _prePos = (long)_rt.Bar * _barFrames + from;
            _preArmed = false;
            host.Arm(_prePos, ref _preArmed);
            _preSigma = sigma - LookaheadLeadFrames;
            _preBar = -1;
            _prePrimed = true;
            host.PreRestarted(_pre);
        }
        var mask = _ringL.Length - 1;
        while (_preSigma < sigma + frames)
        {
            var bar = (int)(_prePos / _barFrames);
            var frame = (int)(_prePos % _barFrames);
            var end = TickAlignedEnd(frame, frame + (int)Math.Min(sigma + frames - _preSigma, _barFrames - frame), _barFrames);
            if (bar != _preBar)
            {
                host.BeginBar(_pre, bar);
                _preBar = bar;
            }
            if (_preArmed && (host.BarHasClips(bar) || _pre.IsActive))
            {
                host.FeedPre(_pre, frame, end, _preSigma, _prePos);
                var keyed = host.TryKeyForPre(_pre, frame, end, _preSigma, _prePos, out var keyL, out var keyR, out var fader);
                _pre.RenderNow(frame, end, _preL, _preR, keyed ? keyL : null, keyed ? keyR : null, keyed ? fader : 1f);
            }
            else
            {
                Array.Clear(_preL, frame, end - frame);
                Array.Clear(_preR, frame, end - frame);
            }
            for (var i = frame; i < end; i++)
            {
                _ringL[(_preSigma + i - frame) & mask] = _preL[i];
                _ringR[(_preSigma + i - frame) & mask] = _preR[i];
            }
            _preSigma += end - frame;
            if (!_preArmed) continue;
            switch (host.Step(ref _prePos, ref _preArmed, end - frame))
            {
                case LookaheadTransportStep.Wrapped:
                    host.PreWrapped(_pre);
                    _preBar = -1;
                    break;
                case LookaheadTransportStep.Stopped:
                    _preArmed = false;
                    break;
            }
        }
        for (var i = 0; i < frames; i++)
        {
            outL[from + i] = _ringL[(sigma + i) & mask];
            outR[from + i] = _ringR[(sigma + i) & mask];
        }
        _consumed = sigma + frames;
    }

    /// <summary>Everything a snapshot holds: the built graph with its states, and where the bar stands.</summary>
    private sealed class Runtime
    {
        public GraphLevel Level = null!;
        public GraphBuilder Builder = null!;
        public GraphSignal ExtL = null!, ExtR = null!;
        public readonly List<VoiceNode> Voiced = new();
        public readonly List<VoiceNode.Note> Notes = new();
        public readonly Dictionary<Guid, int> RegionCursors = new();
        public int Bar, Tick = -1;
        public bool Heard, HeardBefore;
    }
}
