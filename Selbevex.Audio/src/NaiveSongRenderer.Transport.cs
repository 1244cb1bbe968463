using System.Text.Json;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The renderer's main loop: the transport (play position, loop arming, the play extent), the render call
/// that cuts the output into tick-aligned spans within bars, the bar line at which every channel's bar is
/// opened (mute and solo through the tree, clips, samples, loops, graphs), and the helpers the bar's spans
/// call for groups, sends, graphs and caches.
/// </summary>
public sealed partial class NaiveSongRenderer
{
    /// <summary>The legacy strip's volume boost; Core's LaneTransformMath keeps the same for legacy gain lanes.</summary>
    private const float StaticVolumeBoost = 1.3f;

    /// <summary>The share of the gap the strip's red and blue amounts close each frame.</summary>
    private const float LerpSpeed = 0.001f;

    /// <summary>The master input ring is 4096 samples.</summary>
    private const int MasterInputRingMask = 4095;

    /// <summary>A cap on the lane runs kept and on the producer's catch-up passes.</summary>
    private const int BodyLiveCrossfadeFrames = 512;

    private const string StuckEditMessage = "The audio engine did not let go in time, so the edit was not made.";

    /// <summary>How long a caller waits for the gate before it is refused.</summary>
    private static readonly TimeSpan GateWait = TimeSpan.FromSeconds(5);

    private readonly Song _song;
    private readonly int _sampleRate, _barFrames, _beatsPerBar;
    private readonly LaneMode? _laneMode;
    private readonly bool _borrowsCaches;
    private readonly IPitchEngine _pitchEngine;
    private readonly int _stretchVersion;
    private readonly float _limiterDown, _limiterUp;
    private readonly ClipVertices _defaultVertices;
    private readonly GraphServices _graphServices;
    private ChannelState[] _channels = Array.Empty<ChannelState>();
    private ChannelState[] _sideChainChannels = Array.Empty<ChannelState>();
    private ChannelState _master = null!;
    private short[]? _masterFxL, _masterFxR;
    private float _masterMixer;
    private int _peaksSegment, _backgroundCompiles, _masterInputWrite;
    private float[] _peakAccum = Array.Empty<float>(), _peakRing = Array.Empty<float>();

    // Transport.
    private long _positionFrames, _songFrames, _loopStartFrames, _loopEndFrames;
    private int _playToBars;
    private bool _loopArmed;
    private long _outStream, _sigmaBase, _nextSigma;
    private long _tapChannelBar, _tapMasterBar, _tapOutBase, _tapAheadToOut;
    private bool _tapsLive;
    private int _spillFrames;
    private long _spillSongFrame;

    // Mix-ahead ring and the whole-bar out ring.
    private bool _mixAhead, _wholeBar, _aheadMasterHadBar, _aheadProducerEnded, _masterBarPrefilled;
    private long _heardFrames, _aheadStart, _aheadHeard, _aheadEnd, _aheadHistory, _aheadRendered;
    private int _aheadSpanCursor;
    private short[]? _aheadMixL, _aheadMixR;
    private MixAheadReader? _mixAheadReader;
    private short[]? _masterNrtL, _masterNrtR, _channelNrtL, _channelNrtR;
    private ChannelWindowReader? _channelWindowReader;
    private long _outRead, _outWrite;
    private int _outBarCursor, _barMixFrom;
    private bool _barMixPending, _masterBarBusy;
    private int _mixFrom, _mixTo, _mixCount;
    private short[] _mixOutL = Array.Empty<short>(), _mixOutR = Array.Empty<short>(), _mixDest = Array.Empty<short>();
    private long _mixStream;
    private Func<float, float>? _mixOuterWrite, _mixInnerWrite;

    // Master lead.
    private int _masterLead;
    private LookaheadReport? _masterLookahead;
    private bool _leadPrimed, _leadReprime, _leadRecording;
    private long _leadStream, _leadOut, _leadOutBase;

    // Parallel channels.
    private List<int>? _parallelIx;
    private int _parallelFrom, _parallelTo;
    private Action<int>? _parallelBody;
    private ChannelRenderPool? _pool;

    /// <summary>
    /// A renderer of the whole song at <paramref name="sampleRate"/>. With <paramref name="deferHeavyLoads"/>
    /// heavy loads run in the background and sample-clip laps render off the audio thread; without it they are
    /// made when first needed, so an offline render hears everything from its first frame.
    /// </summary>
    public NaiveSongRenderer(Song song, int sampleRate, bool deferHeavyLoads)
        : this(song, sampleRate, deferHeavyLoads, null!, null)
    {
        SampleClipCacheSynchronous = !deferHeavyLoads;
    }

    /// <summary>What the transport does at the end of the song.</summary>
    public TransportLoop Loop
    {
        get => _loop;
        set
        {
            using var gate = EnterGate();
            _loop = value;
            _loopArmed = false;
            ApplyPlayExtent();
        }
    }

    /// <summary>Channels render without the pattern-body cache (this renderer has none to skip).</summary>
    public bool IsChannelCacheless { get; set; }

    /// <summary>Bank loops are conformed to the song's tempo when the renderer is made.</summary>
    public bool BankStretchSynchronous { get; set; } = true;

    /// <summary>Graphs rebuilt by wiring changes compile off the gate and swap in when done.</summary>
    public bool CompileGraphsInBackground { get; set; }

    /// <summary>Starts playing from the start of <paramref name="bar"/>.</summary>
    public void Play(int bar)
    {
        using var gate = EnterGate();
        _positionFrames = Math.Clamp((long)bar * _barFrames, 0, _songFrames);
        _currentBar = int.MinValue;
        _loopArmed = false;
        _limiter = 1f;
        Playing = _positionFrames < _songFrames;
        // The bars before the jump are no bar for the next one's echo and reverb taps to reach back into.
        foreach (var ch in _channels) ch.BarActive = false;
        _master.BarActive = false;
        ClearSpill();
        ResetMixAhead();
        ResetMasterLead();
        ResetLanes();
        ResetSampleVoices();
    }

    /// <summary>
    /// Renders the next <paramref name="frames"/> frames into <paramref name="interleavedStereo"/> (left, right),
    /// in [-1, 1); frames past the song's end, or all of them when stopped, are silence.
    /// </summary>
    public void Render(float[] interleavedStereo, int frames)
    {
        ArgumentNullException.ThrowIfNull(interleavedStereo);
        Array.Clear(interleavedStereo, 0, frames * 2);
        using var gate = EnterGate();
        var callStart = Interlocked.Read(ref _outStream);
        if (gate.Entered && Playing)
        {
            _tapsLive = FeedsTaps;
            if (MixAheadEngaged()) RenderMixAhead(interleavedStereo, frames, null, callStart);
            else if (MasterLeadEngaged()) RenderWithMasterLead(interleavedStereo, frames, null, callStart);
            else RenderLocked(interleavedStereo, frames, null, callStart);
        }
        Interlocked.Add(ref _outStream, frames);
    }

    /// <summary>The direct path: span by span, the channels render and mix into the master, which goes out.</summary>
    private void RenderLocked(float[] buffer, int frames, RenderSpans? spans, long callStart)
    {
        int written = DrainSpill(buffer, frames, spans, 0);
        while (written < frames && Playing)
        {
            ArmLoopIfArrived();
            int bar = (int)(_positionFrames / _barFrames);
            int barFrame = (int)(_positionFrames % _barFrames);
            if (bar != _currentBar)
            {
                _nextSigma = callStart + written - _sigmaBase;
                BeginBar(bar);
            }
            int remaining = frames - written;
            int count = TickAlignedEnd(barFrame, barFrame + Math.Min(remaining, _barFrames - barFrame), _barFrames) - barFrame;
            _tapChannelBar = _tapMasterBar = callStart + written - barFrame;
            long songFrame = _positionFrames;
            int targetOffset = written;
            float[] target = SpanTarget(count, remaining, buffer, ref targetOffset);
            if (_laneMode != null)
                RenderChannelSpan(barFrame, barFrame + count, null, null);
            else
            {
                RenderChannelSpan(barFrame, barFrame + count, _master.L.Work, _master.R.Work);
                RenderMasterSpan(barFrame, barFrame + count, target, targetOffset, _limiter);
            }
            int taken = TakeSpan(target, buffer, count, remaining, written, songFrame);
            spans?.Add(songFrame, taken, _barFrames);
            written += taken;
            if (!AdvanceTransport(count)) Playing = false;
        }
    }

    /// <summary>One span of every channel; mixed into the given buffers when there are any.</summary>
    private void RenderChannelSpan(int from, int to, short[]? mixL, short[]? mixR)
    {
        RenderChannels(from, to);
        if (_laneMode != null) CaptureLaneSpan(from, to);
        if (mixL is null || mixR is null) return;
        AudioProbe.Begin?.Invoke("Audio.MixSpan");
        MixSpan(from, to, mixL, mixR);
        AudioProbe.End?.Invoke("Audio.MixSpan");
    }

    /// <summary>Moves the play position on; false when the song has ended with no loop to wrap to.</summary>
    private bool AdvanceTransport(int frames)
    {
        _positionFrames += frames;
        if (_loopArmed && _positionFrames >= _loopEndFrames)
        {
            _positionFrames = _loopStartFrames;
            _currentBar = int.MinValue;
            return true;
        }
        if (_positionFrames < _songFrames) return true;
        _positionFrames = _songFrames;
        return false;
    }

    /// <summary>A loop arms once the position is inside its range, so playing from past it plays on to the end.</summary>
    private void ArmLoopIfArrived()
    {
        if (_loop != TransportLoop.Off && !_loopArmed && _positionFrames >= _loopStartFrames && _positionFrames < _loopEndFrames)
            _loopArmed = true;
    }

    /// <summary>The song plays to the end of its last clip, or further when <see cref="PlayToBars"/> asks.</summary>
    private void ApplyPlayExtent()
    {
        _songFrames = (long)PlayExtentBars * _barFrames;
        _loopStartFrames = 0;
        _loopEndFrames = _songFrames;
    }

    private bool LookaheadArmed(long position) => position < _songFrames || _loop != TransportLoop.Off;

    /// <summary>The transport step of an ahead-running graph copy: it wraps as the loop does and stops at the end.</summary>
    private LookaheadTransportStep LookaheadStep(ref long position, ref bool armed, int span)
    {
        position += span;
        if (_loop != TransportLoop.Off && position >= _loopEndFrames && position - span < _loopEndFrames)
        {
            position = _loopStartFrames;
            return LookaheadTransportStep.Wrapped;
        }
        if (position < _songFrames) return LookaheadTransportStep.Continue;
        armed = false;
        return LookaheadTransportStep.Stopped;
    }

    private GateScope EnterGate() => new(_gate, Monitor.TryEnter(_gate, GateWait));

    // ---- The bar line ------------------------------------------------------------------------------

    /// <summary>
    /// Opens <paramref name="bar"/>: mute and solo through the tree and the sends, every channel's bar, then the
    /// group parents and send targets the sounding channels feed, then (unless the master plays behind the
    /// mix-ahead ring) the master's bar.
    /// </summary>
    private void BeginBar(int bar)
    {
        _currentBar = bar;
        if (_limiterSettings.PerBarRecovery && _limiter < 1f)
            _limiter = Math.Min(1f, _limiter + _limiterUp * _limiterSettings.Up);
        PrepareTreeSolo(Array.Exists(_channels, c => c.Channel.IsSolo));
        foreach (var ch in _channels)
        {
            EndBar(ch);
            BeginChannelBar(ch, bar);
        }
        foreach (int ix in _channelRenderOrder)
        {
            var ch = _channels[ix];
            if (!ch.BarActive) continue;
            foreach (var parent in Ancestors(ch)) WakeForBar(parent, bar);
            WakeSendTargets(ch, bar);
        }
        if (_mixAhead || _laneMode != null) return;
        EndBar(_master);
        InstallPendingMasterGraph();
        BeginMasterBar(bar);
    }

    /// <summary>
    /// Soloed channels, everything above and below them, and (through the sends) what they listen to sound;
    /// with anything soloed the rest is muted, as is every channel muted itself or under a muted parent.
    /// </summary>
    private void PrepareTreeSolo(bool anySolo)
    {
        foreach (var ch in _channels) ch.SoloedByTree = false;
        if (anySolo)
            foreach (var ch in _channels)
            {
                if (!ch.Channel.IsSolo) continue;
                ch.SoloedByTree = true;
                foreach (var up in Ancestors(ch)) up.SoloedByTree = true;
                foreach (var other in _channels)
                    if (Ancestors(other).Contains(ch)) other.SoloedByTree = true;
            }
        PrepareSendSolo(anySolo);
        foreach (var ch in _channels)
            ch.MutedByTree = ch.Channel.IsMuted || Ancestors(ch).Any(a => a.Channel.IsMuted) || (anySolo && !ch.SoloedByTree);
    }

    /// <summary>The group parents above a channel, nearest first (a cycle is walked once).</summary>
    private static IEnumerable<ChannelState> Ancestors(ChannelState state)
    {
        var seen = new HashSet<ChannelState> { state };
        for (var parent = state.GroupParent; parent != null && seen.Add(parent); parent = parent.GroupParent)
            yield return parent;
    }

    /// <summary>Opens a channel's bar in the mode its clips, samples and graphs call for.</summary>
    private void BeginChannelBar(ChannelState ch, int bar)
    {
        ch.BarActive = ch.LoopPresent = ch.PlainBarThisBar = false;
        ch.UseSplitThisBar = ch.UseMergedBarThisBar = ch.UseCachedPcmOnlyThisBar = false;
        ch.UseDownstreamGraphThisBar = ch.UseSampleGraphThisBar = false;
        ch.Vertices = _defaultVertices;
        ch.LiveSplitClipId = null;
        ResetSideChainBarState(ch);
        if (ch.GroupAccumL != null)
        {
            Array.Clear(ch.GroupAccumL);
            Array.Clear(ch.GroupAccumR!);
        }
        if (ch.DropMergedGraphsAtBarLine) DropMergedGraphs(ch);
        if (LaneSkips(ch)) return;
        RefreshGraph(ch);
        if (ch.Replay != null)
        {
            BeginReplayedBar(ch);
            return;
        }

        ch.ClipsByBar.TryGetValue(bar, out var clip);
        var pattern = clip?.PatternId is { } id && _patternsById.TryGetValue(id, out var found) ? found : null;
        var patternClip = pattern != null ? clip : null;
        ch.BarClipSources.Clear();
        bool shared = ch.PatternClipsInBar.TryGetValue(bar, out var clips);
        if (shared) ch.BarClipSources.AddRange(SourcesOf(clips!));
        bool samples = RenderSampleBar(ch, bar);
        bool generator = HasGenerator(ch.Channel);

        if (ch.Graph is { HasLookaheadPipeline: true } ahead)
            BeginLookaheadBar(ch, bar, patternClip!, shared, ahead.IsActive);
        else if (patternClip == null && !shared && clip is { Sample: null } && LoopKey(clip) is { } loopKey)
            BeginLoopBar(ch, bar, clip, loopKey, generator);
        else if (!generator && ch.SampleClips.Count > 0)
            BeginNoInstrumentSampleBar(ch, bar, samples);
        else if (generator && samples && patternClip == null && !shared)
        {
            BeginInstrumentSampleOnlyBar(ch, bar);
            ch.BarActive = !ch.MutedByTree;
        }
        else if (generator && samples)
        {
            ch.Vertices = patternClip != null ? GetVertices(ch, patternClip) : _defaultVertices;
            ch.LoopPresent = true;
            BeginSplitBar(ch, bar, pattern!, patternClip!, shared ? ch.BarClipSources : null);
            ch.BarActive = !ch.MutedByTree;
            BeginBarSide(ch, ch.L);
            BeginBarSide(ch, ch.R);
        }
        else if (ch.MergedGeneratorGraph != null && MergedSources(ch, bar, patternClip))
            BeginMergedBar(ch, bar);
        else
            BeginPlainBar(ch, bar, pattern, patternClip, shared);
    }

    /// <summary>The channel's graph plays its pattern clip, or its shared clips, or only its tails and input.</summary>
    private void BeginPlainBar(ChannelState ch, int bar, Pattern? pattern, LoopClip? patternClip, bool shared)
    {
        ch.Vertices = patternClip != null ? GetVertices(ch, patternClip) : _defaultVertices;
        ch.LoopPresent = patternClip != null || shared;
        var graph = ch.Graph;
        if (graph != null)
        {
            PrepareGeneratorHost(ch, GraphHost.Full, bar);
            if (shared) graph.BeginBarClips(bar, ch.BarClipSources);
            else graph.BeginBar(bar, pattern, patternClip);
            ch.PlainBarThisBar = true;
        }
        else
        {
            Array.Clear(ch.L.Work);
            Array.Clear(ch.R.Work);
        }
        ch.BarActive = !ch.MutedByTree && (ch.LoopPresent || (graph?.IsActive ?? false));
        BeginBarSide(ch, ch.L);
        BeginBarSide(ch, ch.R);
    }

    /// <summary>A loop clip's bar: the loop, conformed to the song's tempo, fills the work buffers from where the
    /// clip has reached, then the channel's effects (or, on an instrument channel, the chain after it) play it.</summary>
    private void BeginLoopBar(ChannelState ch, int bar, LoopClip clip, Guid loopKey, bool generator)
    {
        ch.Vertices = GetVertices(ch, clip);
        ch.LoopPresent = true;
        bool ready = _loops.TryGetValue(loopKey, out var loop) && loop.Frames > 0;
        ch.BarActive = ready && !ch.MutedByTree;
        if (ready)
        {
            double framesPerTick = _barFrames / (double)LoopClip.TicksPerBar;
            long ticks = (long)bar * LoopClip.TicksPerBar - ClipPlacementMath.EffectiveStartTick(clip) + clip.ContentOffsetTicks;
            long at = (long)Math.Round(ticks * framesPerTick) % loop!.Frames;
            if (at < 0) at += loop.Frames;
            for (int done = 0; done < _barFrames;)
            {
                int n = (int)Math.Min(_barFrames - done, loop.Frames - at);
                loop.CopyTo(at, n, ch.L.Work.AsSpan(done, n), ch.R.Work.AsSpan(done, n));
                done += n;
                at = 0;
            }
        }
        else
        {
            Array.Clear(ch.L.Work);
            Array.Clear(ch.R.Work);
        }
        if (generator) ch.DownstreamGraph ??= BuildDownstreamGraph(ch.Channel);
        var graph = generator ? ch.DownstreamGraph : ch.Graph;
        ch.UseDownstreamGraphThisBar = generator && graph != null;
        ch.UseCachedPcmOnlyThisBar = graph == null;
        ch.LastBarUsedCachedPcm = true;
        if (graph != null)
        {
            graph.BeginBar(bar, null, null);
            graph.SetExternalAudioInput(ch.L.Work, ch.R.Work);
        }
        BeginBarSide(ch, ch.L);
        BeginBarSide(ch, ch.R);
    }

    /// <summary>Which of a group bus's children's pattern clips (and its own) its merged generator plays this
    /// bar; true when it has any, or still sounds.</summary>
    private bool MergedSources(ChannelState ch, int bar, LoopClip? own)
    {
        if (own?.PatternId is { } ownId && _patternsById.TryGetValue(ownId, out var ownPattern))
            ch.BarClipSources.Add(new MergedNoteSource(ownPattern, own));
        foreach (var child in _channels)
        {
            if (!ReferenceEquals(child.GroupParent, ch) || child.MutedByTree) continue;
            if (child.ClipsByBar.TryGetValue(bar, out var clip)) ch.BarClipSources.AddRange(SourcesOf([clip]));
            if (child.PatternClipsInBar.TryGetValue(bar, out var clips)) ch.BarClipSources.AddRange(SourcesOf(clips));
        }
        return ch.BarClipSources.Count > 0 || ch.MergedGeneratorGraph!.IsActive;
    }

    private void BeginMergedBar(ChannelState ch, int bar)
    {
        ch.UseMergedBarThisBar = true;
        ch.LoopPresent = true;
        ch.MergedGeneratorGraph!.BeginBarClips(bar, ch.BarClipSources);
        ch.DownstreamGraph?.BeginBar(bar, null, null);
        ch.BarActive = !ch.MutedByTree;
        BeginBarSide(ch, ch.L);
        BeginBarSide(ch, ch.R);
    }

    /// <summary>A merged bar's span: the notes through the merged generator, the children's audio added, then
    /// the chain after the generator.</summary>
    private void RenderMergedBarSpan(ChannelState ch, int from, int to)
    {
        ch.MergedGeneratorGraph!.RenderSpan(from, to, ch.MergedBodyL!, ch.MergedBodyR!);
        for (int i = from; i < to; i++)
        {
            ch.MergedFeedL![i] = Saturate16(ch.MergedBodyL![i] + (ch.GroupAccumL?[i] ?? 0));
            ch.MergedFeedR![i] = Saturate16(ch.MergedBodyR![i] + (ch.GroupAccumR?[i] ?? 0));
        }
        if (ch.GroupAccumL != null)
        {
            Array.Clear(ch.GroupAccumL, from, to - from);
            Array.Clear(ch.GroupAccumR!, from, to - from);
        }
        if (ch.DownstreamGraph is { } downstream)
        {
            downstream.SetExternalAudioInputSpan(ch.MergedFeedL!, ch.MergedFeedR!, from, to);
            downstream.RenderSpan(from, to, ch.L.Work, ch.R.Work, null, null, 1f);
        }
        else
        {
            Array.Copy(ch.MergedFeedL!, from, ch.L.Work, from, to - from);
            Array.Copy(ch.MergedFeedR!, from, ch.R.Work, from, to - from);
        }
    }

    /// <summary>A channel something feeds sounds this bar even with nothing of its own to play.</summary>
    private void WakeForBar(ChannelState ch, int bar)
    {
        if (ch.BarActive || ch.MutedByTree || ch.Replay != null || LaneSkips(ch)) return;
        ch.BarActive = true;
        if (ch.Graph == null && !ch.UseMergedBarThisBar)
        {
            Array.Clear(ch.L.Work);
            Array.Clear(ch.R.Work);
        }
    }

    /// <summary>Closes a channel's bar: its work buffers become the bar its echo and reverb taps reach back into.</summary>
    private void EndBar(ChannelState ch)
    {
        foreach (var sd in new[] { ch.L, ch.R })
        {
            sd.EchoPrev ??= new short[_barFrames];
            Array.Copy(sd.Work, sd.EchoPrev, Math.Min(sd.Work.Length, sd.EchoPrev.Length));
            sd.HasEchoPrev = ch.BarActive;
        }
    }

    private void BeginMasterBar(int bar)
    {
        _master.Vertices = _defaultVertices;
        _master.LoopPresent = false;
        _master.BarActive = true;
        _master.Graph?.BeginBar(bar, null, null);
        BeginBarSide(_master, _master.L);
        BeginBarSide(_master, _master.R);
    }

    private static void BeginBarSide(ChannelState ch, SideDsp sd) => sd.ResetBar();

    /// <summary>
    /// A generator moving between the full graph and a split bar's generator graph hands its running state
    /// over when the two run the same devices.
    /// </summary>
    private void PrepareGeneratorHost(ChannelState ch, GraphHost host, int bar)
    {
        if (ch.LastGeneratorHost is { } last && last != host)
        {
            var from = last == GraphHost.Full ? ch.Graph : ch.GeneratorGraph;
            var to = host == GraphHost.Full ? ch.Graph : ch.GeneratorGraph;
            if (from != null && to != null) to.AdoptStateFrom(from);
        }
        ch.LastGeneratorHost = host;
    }

    /// <summary>A clip's strip lanes: each of its four automation lanes' quarters ramped across 128 of the bar's
    /// 512 points; a clip with no automation or trigger effects leaves the chain neutral.</summary>
    private ClipVertices GetVertices(ChannelState ch, LoopClip clip)
    {
        if (!clip.HasAnyTriggerFxOrAutomation()) return _defaultVertices;
        var lanes = new float[4][];
        for (int lane = 0; lane < lanes.Length; lane++)
        {
            lanes[lane] = new float[512];
            var segments = lane < clip.Automation.Length ? clip.Automation[lane]?.Segments : null;
            for (int p = 0; p < 512; p++)
            {
                var segment = segments?[Math.Min(p / 128, segments.Length - 1)];
                lanes[lane][p] = segment is null
                    ? SegmentAutomationLane.DefaultBaseValue(lane)
                    : segment.Start + (segment.End - segment.Start) * (p % 128) / 128f;
            }
        }
        return new ClipVertices { Lanes = lanes, ChainNeutral = false };
    }

    private List<MergedNoteSource> SourcesOf(List<LoopClip> clips)
    {
        var sources = new List<MergedNoteSource>(clips.Count);
        foreach (var clip in clips)
            if (clip.PatternId is { } id && _patternsById.TryGetValue(id, out var pattern))
                sources.Add(new MergedNoteSource(pattern, clip));
        return sources;
    }

    // ---- Groups and the strip --------------------------------------------------------------------

    /// <summary>A child's finished span joins its group parent's accumulators, as it would the master's mix.</summary>
    private void ContributeToGroupParent(ChannelState ch, int from, int to)
    {
        var parent = ch.GroupParent!;
        if (parent.GroupAccumL is not { } accL || parent.GroupAccumR is not { } accR) return;
        float gainL = ch.ContribVol * ch.PanL, gainR = ch.ContribVol * ch.PanR;
        for (int i = from; i < to; i++)
        {
            accL[i] += (int)(ch.L.Out[i] * gainL);
            accR[i] += (int)(ch.R.Out[i] * gainR);
        }
    }

    /// <summary>The span's group and send input, clamped, as the graph's external input; the accumulators empty.</summary>
    private void FillGroupInput(ChannelState ch, int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            ch.GroupInL![i] = ClampShort(ch.GroupAccumL![i]);
            ch.GroupInR![i] = ClampShort(ch.GroupAccumR![i]);
        }
        Array.Clear(ch.GroupAccumL!, from, to - from);
        Array.Clear(ch.GroupAccumR!, from, to - from);
    }

    /// <summary>The span's group and send input added into the work buffers; the accumulators empty.</summary>
    private void MixGroupIntoWork(ChannelState ch, int from, int to)
    {
        if (ch.GroupAccumL is not { } accL || ch.GroupAccumR is not { } accR) return;
        for (int i = from; i < to; i++)
        {
            ch.L.Work[i] = Saturate16(ch.L.Work[i] + accL[i]);
            ch.R.Work[i] = Saturate16(ch.R.Work[i] + accR[i]);
        }
        Array.Clear(accL, from, to - from);
        Array.Clear(accR, from, to - from);
    }

    /// <summary>The legacy balance: the centre leaves both sides at unity, a side turns the other down.</summary>
    private static (float L, float R) PanGains(float pan) =>
        (pan > 0f ? 1f - Math.Min(pan, 1f) : 1f, pan < 0f ? 1f + Math.Max(pan, -1f) : 1f);

    /// <summary>Blends <paramref name="bL"/>/<paramref name="bR"/> with the other pair over the first
    /// <paramref name="total"/> frames of the bar: fading in (or out) from the other.</summary>
    private static void CrossFade(short[] aL, short[] aR, short[] bL, short[] bR, int from, int to, int total, bool fadeIn)
    {
        for (int i = from; i < to; i++)
        {
            float w = Math.Clamp((i + 1f) / total, 0f, 1f);
            if (!fadeIn) w = 1f - w;
            bL[i] = (short)(aL[i] + (bL[i] - aL[i]) * w);
            bR[i] = (short)(aR[i] + (bR[i] - aR[i]) * w);
        }
    }

    private bool BarAheadEligible(ChannelState ch, ChannelModuleGraph graph, short[]? keyL) =>
        WhyNotBarAhead(ch, graph, keyL) == BarAhead.Decline.None;

    /// <summary>Why a channel's bar does not render whole at its first frame, or None when it may.</summary>
    private BarAhead.Decline WhyNotBarAhead(ChannelState ch, ChannelModuleGraph graph, short[]? keyL) =>
        !BarAhead.AllowsChannel(ch.Channel.Name) ? BarAhead.Decline.NotAllowed
        : keyL != null ? BarAhead.Decline.SidechainKey
        : ch.HasAudioInputs ? BarAhead.Decline.GroupChildren
        : !ReferenceEquals(graph, ch.Graph) ? BarAhead.Decline.NotThePlainGraph
        : ch.CompileInFlight || ch.GraphSwapPending ? BarAhead.Decline.GraphCompiling
        : BarAhead.Decline.None;

    /// <summary>A channel's non-real-time TFX lane over the bar's sample audio, reading the channel's own window.</summary>
    private void ApplyChannelNrtLane(ChannelState ch, TfxLane lane, int bar)
    {
        _channelWindowReader ??= new ChannelWindowReader(this);
        _channelWindowReader.Begin(ch.Channel.Id);
        bool voices = ch.SampleWorkMode != SampleWork.None && ch.SampleVoices != null;
        if (voices) ch.SampleVoices!.Ensure(_barFrames);
        TfxSampleLane.ApplyToBar(lane, bar, _barFrames, _beatsPerBar, _channelWindowReader,
            voices ? ch.SampleL! : ch.L.Work, voices ? ch.SampleR! : ch.R.Work, ref _channelNrtL, ref _channelNrtR, _pitchEngine);
    }

    /// <summary>A real-time TFX lane with regions needs the chain after the generator even when it is one device.</summary>
    private static bool HasLiveTfx(Channel channel) =>
        channel.TfxLanes.Exists(l => l.Placement is TfxPlacement.PreEffects or TfxPlacement.PostEffects && l.Regions.Count > 0);

    /// <summary>A channel's sample-clip audio over song frames (its rendered window bars), silence elsewhere.</summary>
    private void ReadWindowInto(Guid channelId, long frame, int count, short[] left, short[] right)
    {
        var ch = FindChannelState(channelId);
        for (int done = 0; done < count;)
        {
            long at = frame + done;
            int bar = (int)Math.Floor(at / (double)_barFrames);
            int offset = (int)(at - (long)bar * _barFrames);
            int n = Math.Min(count - done, _barFrames - offset);
            if (at >= 0 && ch != null && ResolveSampleWindowBar(ch, bar, out var audio, out _, out _) == WindowSource.Audio)
                audio.CopyTo(offset, n, left.AsSpan(done, n), right.AsSpan(done, n));
            else
            {
                Array.Clear(left, done, n);
                Array.Clear(right, done, n);
            }
            done += n;
        }
    }

    private ChannelState? FindChannelState(Guid channelId) => Array.Find(_channels, c => c.Channel.Id == channelId);

    // ---- Graphs ----------------------------------------------------------------------------------

    private static bool PlaysNotes(ChannelState state) => HasGenerator(state.Channel);

    /// <summary>The chain after the generator, when there is more than the generator (or a live TFX lane).</summary>
    private ChannelModuleGraph? BuildDownstreamGraph(Channel channel) =>
        channel.Chain.Count > 1 || HasLiveTfx(channel)
            ? new ChannelModuleGraph(channel, _sampleRate, _barFrames, _song.ModuleDefinitions, _graphServices,
                isDownstreamOnly: true, beatsPerBar: _beatsPerBar)
            : null;

    /// <summary>What the channel's graph is built from: its chain, wires and loose modules, and whether it takes
    /// group input.</summary>
    private long ComputeGraphSignature(Channel channel)
    {
        var hash = DeterministicHash.Create();
        hash.AddBytes(JsonSerializer.SerializeToUtf8Bytes(channel.Chain));
        hash.AddBytes(JsonSerializer.SerializeToUtf8Bytes(channel.Wires));
        hash.AddBytes(JsonSerializer.SerializeToUtf8Bytes(channel.Modules));
        hash.Add(_groupParentIds.Contains(channel.Id));
        return hash.ToHash();
    }

    /// <summary>
    /// A newly built graph takes the channel's place: at once when stopped; while playing it swaps in at the
    /// next span, cross-faded from the graph it replaces.
    /// </summary>
    private void StageGraph(ChannelState state, ChannelModuleGraph graph, ChannelModuleGraph? downstream)
    {
        state.DownstreamGraph = downstream;
        if (!Playing || state.Graph == null)
        {
            state.Graph = graph;
            state.PendingGraph = null;
            state.GraphSwapPending = state.MidBarSwap = false;
            return;
        }
        state.PendingGraph = graph;
        state.GraphSwapPending = state.MidBarSwap = true;
    }

    /// <summary>At the bar line: a channel whose graph no longer matches its chain gets a new one, and a staged
    /// graph still waiting takes over.</summary>
    private void RefreshGraph(ChannelState ch)
    {
        if (ch.Channel.IsModuleChannel() && !ch.CompileInFlight && ComputeGraphSignature(ch.Channel) is var signature
            && signature != ch.GraphSignature)
        {
            ch.CompileGeneration++;
            var graph = NewChannelGraph(ch.Channel);
            graph.AdoptStateFrom(ch.Graph ?? graph);
            ch.Graph = graph;
            ch.DownstreamGraph = BuildDownstreamGraph(ch.Channel);
            ch.GeneratorGraph = null;
            ch.GraphSignature = signature;
            ch.GraphSwapPending = ch.MidBarSwap = false;
            ch.PendingGraph = null;
        }
        if (ch.GraphSwapPending && ch.PendingGraph is { } pending)
        {
            pending.AdoptStateFrom(ch.Graph ?? pending);
            ch.Graph = pending;
            ch.PendingGraph = null;
            ch.GraphSwapPending = ch.MidBarSwap = false;
        }
    }

    /// <summary>
    /// Mid-bar, the staged graph takes over from this span: the outgoing graph renders the span once more into
    /// the cross-fade buffers, and the incoming one, holding its state, opens the bar where it stands.
    /// </summary>
    private bool TrySwapMidBar(ChannelState ch, int from, int to, short[]? keyL, short[]? keyR, float keyGain)
    {
        if (ch.PendingGraph is not { } incoming || ch.Graph is not { } outgoing) return false;
        if (ch.XfadeL.Length != _barFrames)
        {
            ch.XfadeL = new short[_barFrames];
            ch.XfadeR = new short[_barFrames];
        }
        outgoing.RenderSpan(from, to, ch.XfadeL, ch.XfadeR, keyL, keyR, keyGain);
        incoming.AdoptStateFrom(outgoing);
        ch.ClipsByBar.TryGetValue(_currentBar, out var clip);
        var pattern = clip?.PatternId is { } id && _patternsById.TryGetValue(id, out var found) ? found : null;
        incoming.BeginBar(_currentBar, pattern, pattern != null ? clip : null);
        if (ch.HasAudioInputs && ch.GroupInL != null) incoming.SetExternalAudioInputSpan(ch.GroupInL, ch.GroupInR!, from, to);
        ch.Graph = incoming;
        ch.PendingGraph = null;
        ch.GraphSwapPending = ch.MidBarSwap = false;
        ch.SwapFrom = from;
        ch.SwapTo = to;
        return true;
    }

    /// <summary>The swap span fades from the outgoing graph's audio into the incoming one's.</summary>
    private static void ApplySwapFade(ChannelState ch)
    {
        float span = Math.Max(1, ch.SwapTo - ch.SwapFrom);
        for (int i = ch.SwapFrom; i < ch.SwapTo; i++)
        {
            float w = (i - ch.SwapFrom + 1) / span;
            ch.L.Work[i] = (short)(ch.XfadeL[i] + (ch.L.Work[i] - ch.XfadeL[i]) * w);
            ch.R.Work[i] = (short)(ch.XfadeR[i] + (ch.R.Work[i] - ch.XfadeR[i]) * w);
        }
    }

    /// <summary>
    /// The master's graph (none when its chain holds only the legacy limiter, whose settings the mixdown reads),
    /// its chain buffers, the limiter settings it carries and its lookahead compensation.
    /// </summary>
    private void SyncMasterGraph()
    {
        // The settings are read here, where the master exists; the constructor's earlier read saw none.
        RefreshLimiterSettings();
        var channel = _master.Channel;
        _master.Graph = channel.Chain.Exists(d => !LegacyLimiterModule.IsLimiter(d)) || channel.Modules.Count > 0
            ? new ChannelModuleGraph(channel, _sampleRate, _barFrames, _song.ModuleDefinitions, _graphServices, beatsPerBar: _beatsPerBar)
            : null;
        _master.GraphSignature = ComputeGraphSignature(channel);
        _masterFxL = _master.Graph != null ? new short[_barFrames] : null;
        _masterFxR = _master.Graph != null ? new short[_barFrames] : null;
        var (lead, report) = MasterLookaheadFor(channel);
        InstallMasterLead(lead, report);
    }

    /// <summary>A master graph staged while the master played takes over at its bar line.</summary>
    private void InstallPendingMasterGraph()
    {
        if (!_master.GraphSwapPending || _master.PendingGraph is not { } pending) return;
        pending.AdoptStateFrom(_master.Graph ?? pending);
        _master.Graph = pending;
        _master.PendingGraph = null;
        _master.GraphSwapPending = false;
        _masterFxL ??= new short[_barFrames];
        _masterFxR ??= new short[_barFrames];
    }

    // ---- Clips and caches ------------------------------------------------------------------------

    /// <summary>
    /// Indexes a channel's clips by the bars they cover: a bar one pattern or loop clip fills, a bar several
    /// pattern clips (or part-bar clips) share, and the sample clips. Returns the last bar any clip reaches,
    /// or -1 without clips.
    /// </summary>
    private int IndexChannelClips(ChannelState state)
    {
        state.ClipsByBar.Clear();
        state.PatternClipsInBar.Clear();
        state.SampleClips.Clear();
        int last = -1;
        foreach (var clip in state.Channel.Clips)
        {
            int first = ClipPlacementMath.EffectiveStartTick(clip) / LoopClip.TicksPerBar;
            int end = (ClipPlacementMath.EffectiveEndTick(clip) - 1) / LoopClip.TicksPerBar;
            last = Math.Max(last, end);
            if (clip.Sample != null)
            {
                state.SampleClips.Add(clip);
                continue;
            }
            if (clip.PatternId == null && LoopKey(clip) is { } key) _neededLoops.Add(key);
            for (int bar = first; bar <= end; bar++)
            {
                if (state.PatternClipsInBar.TryGetValue(bar, out var sharing)) sharing.Add(clip);
                else if (state.ClipsByBar.Remove(bar, out var other) || (clip.PatternId != null && !ClipPlacementMath.CoversWholeBar(clip, bar)))
                    state.PatternClipsInBar[bar] = other is null ? [clip] : [other, clip];
                else state.ClipsByBar[bar] = clip;
            }
        }
        return last;
    }

    /// <summary>Re-reads every channel's clips and the song's patterns after an edit.</summary>
    internal void Reindex()
    {
        int last = -1;
        foreach (var ch in _channels) last = Math.Max(last, IndexChannelClips(ch));
        RebuildPatternIndex();
        LengthBars = Math.Max(1, last + 1);
        ApplyPlayExtent();
    }

    /// <summary>
    /// Conforms every wave-bank loop to the song: brought to the output rate and stretched with the song's pitch
    /// engine (or, without time stretch, sped) to the whole bars it declares at the song's tempo.
    /// </summary>
    private void SyncBankLoops()
    {
        var entries = _song.WaveBank.Entries;
        for (int slot = 0; slot < entries.Count; slot++)
        {
            var entry = entries[slot];
            if (entry.LoopId is not { } key) continue;
            _neededLoops.Add(key);
            if (_loops.ContainsKey(key) || ((object?)entry.Pcm ?? entry.PcmWv) is not { } identity) continue;
            if (!_graphServices.WaveBank!.TryGetSample(slot, out var left, out var right, out var rate) || left.Length == 0) continue;
            int bars = Math.Max(1, (int)Math.Round(WaveBankMath.DeclaredOrLegacyBars(entry)));
            int target = bars * _barFrames;
            _loops[key] = _shapedBank.GetOrAdd((identity, _song.Bpm, false, 0), _ =>
            {
                if (!_song.TimeStretch)
                {
                    var (sl, sr) = SampleClipBarRenderer.ToRate(left, right, left.Length / (double)target, target);
                    return PcmBuffer.Create(sl, sr, PcmStore.Bank);
                }
                var (l, r) = SampleClipBarRenderer.ToRate(left, right, rate / (double)_sampleRate,
                    (int)Math.Round((double)left.Length * _sampleRate / rate));
                return PcmBuffer.Create(_pitchEngine.Stretch(l, target), _pitchEngine.Stretch(r, target), PcmStore.Bank);
            });
        }
    }

    /// <summary>A loop conformed to the song, by loop key.</summary>
    public bool TryGetLoopBuffer(Guid loopKey, out PcmBuffer buffer)
    {
        using var gate = EnterGate();
        return _loops.TryGetValue(loopKey, out buffer!);
    }

    public bool TryGetLoopPcm(Guid loopKey, out short[] left, out short[] right)
    {
        left = right = Array.Empty<short>();
        if (!TryGetLoopBuffer(loopKey, out var buffer)) return false;
        (left, right) = buffer.ToArrays();
        return true;
    }

    /// <summary>A wave-bank entry's decoded audio, by entry id.</summary>
    public bool TryGetBankEntryBuffer(Guid entryId, out PcmBuffer buffer, out int sampleRate) =>
        TryGetSampleEntryBuffer(entryId, out buffer, out sampleRate);

    public bool TryGetBankEntryPcm(Guid entryId, out short[] left, out short[] right, out int sampleRate) =>
        TryGetSampleEntry(entryId, out left, out right, out sampleRate);

    private void InvalidateMergedBars()
    {
        _mergedBars.Clear();
        _mergedBarLru.Clear();
    }

    /// <summary>Starts a new cost window: the channel and device timings so far are dropped.</summary>
    private void InvalidateCostWindow()
    {
        Array.Clear(_channelCostTicks);
        _lastWindowChannelTicks = new long[_channels.Length + 1];
        _lastWindowDeviceTicks = new Dictionary<Guid, long>();
        _costWindowStartMs = Environment.TickCount64;
    }
}
