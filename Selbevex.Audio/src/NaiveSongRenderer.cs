/*
 * Builds the per-song render state: the constructor optionally takes shared caches from a donor or
 * owner renderer, derives bar timing and limiter rates, then creates one ChannelState per
 * non-master channel and wires them together. The wiring runs as a chain: side-chain sources
 * first, then key sources, then group parents, which also recomputes group-parent and send-target
 * ids, resolves sends, invalidates merged bars and sizes per-channel buffers, and finally the
 * dependency render order. Merged playback graphs are built either inline or on a background task,
 * which re-enters the gate before publishing its result. Public properties and RunExclusive read
 * or mutate state only inside EnterGate.
 */
using System.Collections.Concurrent;
using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// Defaults to 32 MiB (32 × 1024 × 1024 bytes).
    /// </summary>
    public long BankPrefetchBudgetBytes { get; set; } = 32 * 1024 * 1024;
    readonly Queue<byte[]> _bankDecodeQueue = new();
    int _bankDecodeBar = int.MinValue;

    readonly HashSet<(Guid, Guid)> _neededPatternPcm = new();

    /// <summary>
    /// Processing order: every channel after the channels it reads (key and side-chain sources, group
    /// children, send sources).
    /// </summary>
    int[] _channelRenderOrder = Array.Empty<int>();
    HashSet<Guid> _groupParentIds = [];
    readonly Dictionary<Guid, Pattern> _patternsById = [];

    long[] _channelCostTicks = Array.Empty<long>();
    long[] _lastWindowChannelTicks = Array.Empty<long>();
    Dictionary<Guid, long> _lastWindowDeviceTicks = new();
    long _costWindowStartMs = Environment.TickCount64;

    /// <summary>
    /// Holds 4096 floats.
    /// </summary>
    readonly float[] _masterInputRing = new float[4096];
    readonly Dictionary<Guid, PcmBuffer> _loops = new();
    readonly HashSet<Guid> _neededLoops = new();
    /// <summary>
    /// These two banks are concurrent dictionaries because the constructor can hand the same
    /// instances to several renderers through a donor or an owner.
    /// </summary>
    readonly ConcurrentDictionary<object, PcmBuffer> _embeddedBank = new();
    readonly ConcurrentDictionary<(object Key, int Bpm, bool Triggered, int Trim), PcmBuffer> _shapedBank = new();
    readonly Dictionary<Guid, StretchedLoop> _patternTails = new();
    Dictionary<Guid, Guid> _patternHomes = [];
    readonly Dictionary<Guid, PcmBuffer> _patternBodies = new();
    readonly Dictionary<Guid, long> _patternBodyChecksums = new();
    /// <summary>
    /// Merged bars are keyed by long; _mergedBarLru holds those keys, and _mergedBarFree holds
    /// MergedBarPcm instances not currently in the map.
    /// </summary>
    readonly Dictionary<long, MergedBarPcm> _mergedBars = new();
    readonly LinkedList<long> _mergedBarLru = new();
    readonly Stack<MergedBarPcm> _mergedBarFree = new();
    float _limiter = 1.0f;
    LegacyLimiterSettings _limiterSettings = LegacyLimiterSettings.Legacy;
    TransportLoop _loop = TransportLoop.LoopSong;
    int _currentBar = int.MinValue;
    readonly object _gate = new();

    readonly List<Lane> _lanes = new();
    readonly Dictionary<Guid, LaneFeed> _groupFeeds = new();
    readonly Dictionary<Guid, LaneFeed> _keyFeeds = new();
    string _laneSignature = "";
    long _leadEnd = -1;
    short[] _leadChainL = Array.Empty<short>();
    short[] _leadChainR = Array.Empty<short>();
    float[] _leadLimiter = Array.Empty<float>();
    float[] _leadMixer = Array.Empty<float>();
    float[] _leadScratch = Array.Empty<float>();
    readonly RenderSpans _leadSpans = new(64);
    readonly List<(long Ol, long Song, int Frames, int BarFrames)> _leadRuns = [];

    public double MixAheadRampSlope { get; set; } = 1.0;

    short[] _aheadL = Array.Empty<short>();
    short[] _aheadR = Array.Empty<short>();
    readonly List<AheadSpan> _aheadSpans = new();

    long _heardNextSongFrame = -1;
    int _heardBar = int.MinValue;
    readonly List<LoopClip> _sampleClipScratch = new();
    readonly Dictionary<(Guid, int), PcmBuffer> _sampleWindowBars = new();

    public SampleClipCache SampleClipCache { get; } = new();
    public bool SampleClipCacheEnabled { get; set; } = true;

    HashSet<Guid> _sendTargetIds = [];
    float[] _spill = Array.Empty<float>();
    short[] _outRingL = Array.Empty<short>();
    short[] _outRingR = Array.Empty<short>();
    readonly List<OutBar> _outBars = new();
    short[][] _mixSrc = Array.Empty<short[]>();
    float[] _mixVol = Array.Empty<float>();
    float[] _mixPan = Array.Empty<float>();

    /// <summary>
    /// Readonly cache fields may be reassigned here because this is the constructor. Donor sharing
    /// runs before owner sharing, so when both are passed the owner's banks, sample clip cache and
    /// _borrowsCaches win.
    /// </summary>
    NaiveSongRenderer(Song song, int sampleRate, bool deferHeavyLoads, LaneMode lane,
        NaiveSongRenderer? owner, NaiveSongRenderer? cacheDonor = null)
    {
        _laneMode = lane;
        // A donor shares only the two banks and the sample clip cache; loops and pattern caches
        // stay private to this instance.
        if (cacheDonor != null)
        {
            _embeddedBank = cacheDonor._embeddedBank;
            _shapedBank = cacheDonor._shapedBank;
            SampleClipCache = cacheDonor.SampleClipCache;
            _borrowsCaches = true;
        }
        // An owner also shares loops, needed loops, pattern tails, bodies and body checksums, so
        // edits made through either renderer are seen by both.
        if (owner != null)
        {
            _loops = owner._loops;
            _neededLoops = owner._neededLoops;
            _embeddedBank = owner._embeddedBank;
            _shapedBank = owner._shapedBank;
            _patternTails = owner._patternTails;
            _patternBodies = owner._patternBodies;
            _patternBodyChecksums = owner._patternBodyChecksums;
            SampleClipCache = owner.SampleClipCache;
            _borrowsCaches = owner._borrowsCaches;
        }
        _song = song;
        _sampleRate = sampleRate;
        _barFrames = SongTiming.BarFrames(song, sampleRate);
        _beatsPerBar = SongTiming.BeatsPerBar(song);
        _pitchEngine = StretchAlgorithms.Resolve(song.PitchEngine).CreateLegacyEngine();
        _stretchVersion = StretchAlgorithms.Resolve(song.PitchEngine).Version;

        // Example: with 88200 bar frames this is 88200 × 4 / 8192 ≈ 43.07, giving _limiterDown ≈
        // 0.129 and _limiterUp ≈ 0.0172; the down rate is always 7.5 times the up rate.
        var secondsPerFrame = _barFrames * 4 / 8192f;
        _limiterDown = secondsPerFrame * 0.003f;
        _limiterUp = secondsPerFrame * 0.0004f;
        RefreshLimiterSettings();

        _defaultVertices = BuildDefaultVertices();

        _graphServices = new GraphServices
        {
            WaveBank = new BankSource(this),
            SoundFonts = new SongSoundFontSource(song),
            Content = ContentModules.ForSong(song),
            PitchEngineName = song.PitchEngine,
            BeatsPerBar = SongTiming.BeatsPerBar(song),
            TimeStretch = song.TimeStretch,
            DeferHeavyLoads = deferHeavyLoads,
        };

        // Must run before any ChannelState is created, because NewChannelGraph reads
        // _groupParentIds to decide whether a graph accepts group input.
        _groupParentIds = ComputeGroupParentIds();

        Channel? masterChannel = null;
        var rendered = new List<ChannelState>();
        var lastGenerator = 0;
        foreach (var ch in song.Channels)
        {
            // The master is kept out of _channels; if several channels are flagged master, the
            // last one seen is used.
            if (ch.IsMaster) { masterChannel = ch; continue; }
            var state = NewChannelState(ch);
            lastGenerator = Math.Max(lastGenerator, IndexChannelClips(state));
            rendered.Add(state);
        }

        _patternHomes = PatternFaces.Homes(song.Channels);
        _channels = rendered.ToArray();
        // One slot more than there are non-master channels.
        _channelCostTicks = new long[_channels.Length + 1];
        InvalidateCostWindow();
        // Bar frames divided by 4096, then rounded down to an even number: 88200 gives 21, then
        // 20. It must be set before BuildSideChainWiring, which skips every side-chain when this
        // is below 1.
        _peaksSegment = _barFrames / 4096;
        _peaksSegment -= _peaksSegment % 2; _sideChainChannels = BuildSideChainWiring();
        // Also builds group wiring, send resolution and the render order, so those are all in
        // place before pattern indexing and bank sync.
        BuildKeyWiring();
        RebuildPatternIndex();
        SyncBankLoops();
        // A song without a master channel gets a default one at mixer volume 0.75.
        masterChannel ??= new Channel { IsMaster = true, MixerVolume = 0.75f };
        _master = NewChannelState(masterChannel);
        _masterMixer = masterChannel.MixerVolume;
        SyncMasterGraph();

        // IndexChannelClips results give the highest used bar index; a song whose last clip sits
        // at index 7 gets 8 bars, and a song with no clips still gets 1.
        LengthBars = Math.Max(1, lastGenerator + 1);
        ApplyPlayExtent();

        var peakSlots = (_channels.Length + 1) * 2;   // every channel + master, by stereo side
        _peakAccum = new float[peakSlots];
        // The ring keeps 256 entries per peak slot.
        _peakRing = new float[peakSlots * 256];

        SyncLanes();
    }

    /// <summary>
    /// Returns only the channels whose side-chain was fully wired, in _channels order.
    /// </summary>
    ChannelState[] BuildSideChainWiring()
    {
        var wired = new List<ChannelState>();
        // Flags are cleared on every channel first so a channel that lost its side-chain filter
        // does not keep a stale source.
        foreach (var state in _channels) { state.NeedsSideChain = false; state.ScSource = null; }

        foreach (var state in _channels)
        {
            var ch = state.Channel;
            // A channel qualifies only with a non-empty source id and at least one of its two
            // filters set to a side-chain kind.
            var filtered = ch.SideChainSourceId is { } id && id != Guid.Empty
                && (ch.RedFilter is FilterKind.SideChainLow or FilterKind.SideChainHigh
                    || ch.BlueFilter is FilterKind.SideChainLow or FilterKind.SideChainHigh);
            if (!filtered) continue;

            foreach (var candidate in _channels)
            {
                // The first channel with a matching id is taken; no check excludes the channel
                // itself.
                if (candidate.Channel.Id == ch.SideChainSourceId) { state.ScSource = candidate; break; }
            }
            // When the source id matches no channel, or the bar is shorter than 4096 frames so
            // _peaksSegment is 0, the channel stays unwired.
            if (state.ScSource is null || _peaksSegment < 1) continue;
            state.ScSource.IsScSource = true;
            // The peak buffer is allocated once per source and kept on later rewiring.
            if (state.ScSource.Peaks.Length == 0) state.ScSource.Peaks = new short[4096];
            state.NeedsSideChain = true;
            wired.Add(state);
        }

        return wired.ToArray();
    }

    /// <summary>
    /// Key sources resolve to the first other channel with the given id; a channel naming itself
    /// gets no key source.
    /// </summary>
    void BuildKeyWiring()
    {
        foreach (var state in _channels) state.KeySource = null;
        foreach (var state in _channels)
        {
            if (state.Channel.KeySourceChannelId is not { } id || id == Guid.Empty) continue;
            foreach (var candidate in _channels)
            {
                if (candidate.Channel.Id != id || ReferenceEquals(candidate, state)) continue;
                state.KeySource = candidate;
                break;
            }
        }
        // Group wiring and then the render order run after keys because the order depends on key,
        // group and send links.
        BuildGroupWiring();
        _channelRenderOrder = ComputeChannelRenderOrder();
    }

    void BuildGroupWiring()
    {
        // Falls back to Guid.Empty when the song has no master channel.
        var master = ChannelTreeMath.Master(_song.Channels)?.Id ?? Guid.Empty;
        foreach (var state in _channels)
        {
            state.GroupParent = null;
            state.HasGroupChildren = false;
        }
        foreach (var state in _channels)
        {
            // A parent id that is empty, is the master, or is the channel's own id leaves the
            // channel ungrouped.
            if (state.Channel.ParentId is not { } parent || parent == Guid.Empty
                || parent == master || parent == state.Channel.Id) continue;
            foreach (var candidate in _channels)
            {
                if (candidate.Channel.Id != parent || ReferenceEquals(candidate, state)) continue;
                state.GroupParent = candidate;
                candidate.HasGroupChildren = true;
                break;
            }
        }

        // Recomputed here so group-parent and send-target sets match the new links before sends
        // are resolved and cached merged bars are dropped.
        _groupParentIds = ComputeGroupParentIds();
        ResolveSends();
        InvalidateMergedBars();
        foreach (var state in _channels)
        {
            if (!state.HasAudioInputs)
            {
                state.GroupAccumL = state.GroupAccumR = null;
                state.GroupInL = state.GroupInR = null;
            }
            else
            {
                // Accumulators are int arrays of one bar, so summing several short inputs has
                // headroom before any clipping; existing arrays are reused.
                state.GroupAccumL ??= new int[_barFrames];
                state.GroupAccumR ??= new int[_barFrames];
            }
            if (state.Graph is { } graph)
            {
                var wantsInput = state.HasAudioInputs && ChainMath.FirstAudioConsumer(state.Channel.Chain) is not null;
                // A graph is replaced only when its group-input setting disagrees with what the
                // channel now needs.
                if (wantsInput != graph.AcceptsGroupInput)
                {
                    if (CompileGraphsInBackground)
                    {
                        // A supersede already headed for the right answer
                        // leaves this channel alone -- only the current
                        // generation's own verdict is ever acted on.
                        var headedFor = state.CompileInFlight
                            ? state.InFlightAcceptsGroupInput
                            : (state.GraphSwapPending && state.PendingGraph is not null
                                ? state.PendingGraph.AcceptsGroupInput
                                : graph.AcceptsGroupInput);
                        if (headedFor != wantsInput) state.GraphSignature = 0;
                    }
                    else
                    {
                        // Synchronous path: the generation bump and cleared in-flight flag mean a
                        // later background result from an older generation is not the current one,
                        // then the new graph is staged against the existing downstream graph.
                        state.CompileGeneration++;
                        state.CompileInFlight = false;
                        StageGraph(state, NewChannelGraph(state.Channel), state.DownstreamGraph);
                        state.GraphSignature = ComputeGraphSignature(state.Channel);
                    }
                }
            }

            // Merged graphs are wanted only for a group parent that itself plays notes.
            var wantsMerged = state.HasGroupChildren && PlaysNotes(state);
            if (wantsMerged && state.MergedGeneratorGraph is null && CompileGraphsInBackground)
            {
                state.DropMergedGraphsAtBarLine = false;
                // A build already in flight is not started twice; the merged graphs appear later
                // when the task publishes them.
                if (!state.MergedBuildInFlight) BuildMergedGraphsInBackground(state);
            }
            else if (wantsMerged)
            {
                state.DropMergedGraphsAtBarLine = false;
                // Existing merged graphs and buffers are kept; only missing ones are created, each
                // buffer one bar long.
                state.MergedGeneratorGraph ??= new ChannelModuleGraph(state.Channel, _sampleRate,
                    _barFrames, _song.ModuleDefinitions, _graphServices, isMergedPlayback: true,
                    beatsPerBar: _beatsPerBar);
                state.MergedBodyL ??= new short[_barFrames];
                state.MergedBodyR ??= new short[_barFrames];
                state.MergedFeedL ??= new short[_barFrames];
                state.MergedFeedR ??= new short[_barFrames];
                // A downstream-only graph exists only when the chain has more than one module.
                if (state.Channel.Chain.Count > 1)
                    state.DownstreamGraph ??= new ChannelModuleGraph(state.Channel, _sampleRate,
                        _barFrames, _song.ModuleDefinitions, _graphServices, isDownstreamOnly: true,
                        beatsPerBar: _beatsPerBar);
            }
            // No notes left: the merged graphs go. A merged bar still in
            // flight keeps them until the bar line.
            else if (Playing && state.UseMergedBarThisBar) state.DropMergedGraphsAtBarLine = true;
            else DropMergedGraphs(state);

            // Group input buffers exist only when something in the chain consumes audio; otherwise
            // they are released.
            if (state.HasAudioInputs && ChainMath.FirstAudioConsumer(state.Channel.Chain) is not null)
            {
                state.GroupInL ??= new short[_barFrames];
                state.GroupInR ??= new short[_barFrames];
            }
            else
            {
                state.GroupInL = state.GroupInR = null;
            }
        }
    }

    /// <summary>
    /// Heavy graph construction runs on a worker thread outside the gate; only the final publish is
    /// done under the gate.
    /// </summary>
    void BuildMergedGraphsInBackground(ChannelState state)
    {
        state.MergedBuildInFlight = true;
        // Bar length and channel are captured now so the result can be checked against the
        // renderer's state when the task finishes.
        var barFrames = _barFrames;
        var channel = state.Channel;
        var needsDownstream = channel.Chain.Count > 1;
        Interlocked.Increment(ref _backgroundCompiles);
        _ = Task.Run(() =>
        {
            try
            {
                var generator = new ChannelModuleGraph(channel, _sampleRate, barFrames, _song.ModuleDefinitions, _graphServices, isMergedPlayback: true, beatsPerBar: _beatsPerBar);
                var downstream = needsDownstream
                    ? new ChannelModuleGraph(channel, _sampleRate, barFrames, _song.ModuleDefinitions, _graphServices, isDownstreamOnly: true, beatsPerBar: _beatsPerBar)
                    : null;
                var bodyL = new short[barFrames];
                var bodyR = new short[barFrames];
                var feedL = new short[barFrames];
                var feedR = new short[barFrames];
                using var _ = EnterGate();
                // The result is discarded if another path already installed a merged graph, the
                // bar length changed, the channel was removed, or it no longer has group children
                // that play notes.
                if (state.MergedGeneratorGraph is not null || barFrames != _barFrames
                    || Array.IndexOf(_channels, state) < 0 || !state.HasGroupChildren || !PlaysNotes(state))
                    return;
                // ??= keeps any buffers or downstream graph installed meanwhile; the generator is
                // assigned last.
                if (needsDownstream) state.DownstreamGraph ??= downstream;
                state.MergedBodyL ??= bodyL;
                state.MergedBodyR ??= bodyR;
                state.MergedFeedL ??= feedL;
                state.MergedFeedR ??= feedR;
                state.MergedGeneratorGraph = generator;
            }
            catch (Exception err)
            {
                // A failed build is only logged; the channel keeps playing without merged graphs.
                Console.WriteLine($"[graph] merged graphs for \"{channel.Name}\" failed: {err.Message}");
            }
            finally
            {
                // Runs on every exit, including the early discard, so the in-flight flag and the
                // background compile counter always return to their earlier state.
                state.MergedBuildInFlight = false;
                Interlocked.Decrement(ref _backgroundCompiles);
            }
        });
    }

    /// <summary>
    /// Clears the merged generator, body and feed buffers and the deferred-drop flag; the
    /// downstream graph is left as is.
    /// </summary>
    static void DropMergedGraphs(ChannelState st)
    {
        st.MergedGeneratorGraph = null;
        st.MergedBodyL = st.MergedBodyR = null;
        st.MergedFeedL = st.MergedFeedR = null;
        st.DropMergedGraphsAtBarLine = false;
    }

    /// <summary>
    /// Unlike BuildGroupWiring, a parent id is collected even when no channel carries that id. As a
    /// side effect _sendTargetIds is refreshed, and send targets are counted as group parents too.
    /// </summary>
    HashSet<Guid> ComputeGroupParentIds()
    {
        var valid = new HashSet<Guid>();
        var master = ChannelTreeMath.Master(_song.Channels)?.Id ?? Guid.Empty;
        foreach (var ch in _song.Channels)
        {
            if (ch.IsMaster) continue;
            if (ch.ParentId is { } parent && parent != Guid.Empty && parent != master && parent != ch.Id)
                valid.Add(parent);
        }
        _sendTargetIds = ComputeSendTargetIds();
        valid.UnionWith(_sendTargetIds);
        return valid;
    }

    /// <summary>
    /// A channel accepts group input when it is a group parent or a send target.
    /// </summary>
    ChannelModuleGraph NewChannelGraph(Channel channel) =>
        NewChannelGraph(channel, _groupParentIds.Contains(channel.Id));

    ChannelModuleGraph NewChannelGraph(Channel channel, bool groupInput)
    {
        // Chains that declare no latency get a plain graph with no lookahead settings.
        if (!LookaheadModules.ChainDeclaresLatency(channel, _song.ModuleDefinitions, _sampleRate))
            return new ChannelModuleGraph(channel, _sampleRate, _barFrames, _song.ModuleDefinitions,
                _graphServices, isMergedPlayback: false, isDownstreamOnly: false,
                cachedWavetableExtraction: null, protectMixerSet: false,
                worldPhase: false,
                acceptsGroupInput: groupInput,
                sharedAudioOut: null,
                beatsPerBar: _beatsPerBar);

        // LookaheadDecline decides the mode: null gives Scheduling, anything else gives Latent
        // with that decline passed along.
        var decline = LookaheadDecline(channel, groupInput);
        return new ChannelModuleGraph(
            channel, _sampleRate, _barFrames, _song.ModuleDefinitions, _graphServices,
            isMergedPlayback: false, isDownstreamOnly: false,
            cachedWavetableExtraction: null, protectMixerSet: false,
            worldPhase: false,
            acceptsGroupInput: groupInput,
            sharedAudioOut: null,
            beatsPerBar: _beatsPerBar,
            lookahead: decline is null ? LookaheadMode.Scheduling : LookaheadMode.Latent,
            lookaheadDecline: decline);
    }

    /// <summary>
    /// Each channel index is visited once from the outside loop; OrderByDependencies adds
    /// dependencies before dependents, and the result holds indices into _channels.
    /// </summary>
    int[] ComputeChannelRenderOrder()
    {
        var count = _channels.Length;
        var walk = new TopoWalk { state = new byte[count], indexOf = new Dictionary<ChannelState, int>(count), order = new List<int>(count) };
        for (var i = 0; i < count; i++) walk.indexOf[_channels[i]] = i;
        for (var i = 0; i < count; i++) OrderByDependencies(i, ref walk);
        return walk.order.ToArray();
    }

    void RebuildPatternIndex()
    {
        _patternsById.Clear();
        // Patterns with duplicate ids keep the last one listed.
        foreach (var pattern in _song.Patterns) _patternsById[pattern.Id] = pattern;
    }

    ChannelState NewChannelState(Channel channel)
    {
        var st = new ChannelState
        {
            Channel = channel,
            L = NewSideDsp(), R = NewSideDsp(),
            MixerMod = channel.MixerVolume * StaticVolumeBoost,
        };
        (st.PanL, st.PanR) = PanGains(channel.Pan);

        // Only module channels that the lane mode does not skip get graphs; other channels have a
        // null Graph.
        if (channel.IsModuleChannel() && !LaneSkips(channel))
        {
            st.Graph = NewChannelGraph(channel);
            st.GraphSignature = ComputeGraphSignature(channel);
            st.DownstreamGraph = BuildDownstreamGraph(channel);
        }

        // Echo length is a sixteenth of a bar per tick: 88200 bar frames and 3 ticks give 5512.5 ×
        // 3 = 16537.5, truncated to 16537.
        st.L.EchoLength = (int)(_barFrames / 16.0f * channel.LeftEchoTicks);
        st.R.EchoLength = (int)(_barFrames / 16.0f * channel.RightEchoTicks);

        var reverb = LegacyReverbLibrary.Get(channel.ReverbType);
        (st.L.ReverbDelays, st.L.ReverbDamps) = BuildReverbTaps(reverb.Left);
        (st.R.ReverbDelays, st.R.ReverbDamps) = BuildReverbTaps(reverb.Right);

        return st;
    }

    (int[] Delays, float[] Damps) BuildReverbTaps(LegacyReverbLibrary.ReverbTap[] taps)
    {
        var delays = new int[taps.Length];
        var damps = new float[taps.Length];
        var fraction = _sampleRate / 1000f;
        for (var i = 0; i < taps.Length; i++)
        {
            // Milliseconds become frames and are then divided by 8: 80 ms at 44100 Hz gives 80 ×
            // 44.1 / 8 = 441. Damp values are halved.
            delays[i] = (int)(taps[i].Milliseconds * fraction / 8.0f);
            damps[i] = taps[i].Damp / 2f;
        }
        return (delays, damps);
    }

    /// <summary>
    /// Work and output buffers are one bar each; the lowpass is set at a quarter and the highpass
    /// at half the sample rate.
    /// </summary>
    SideDsp NewSideDsp() => new()
    {
        Work = new short[_barFrames],
        Out = new short[_barFrames],
        Lp = new LegacyBiQuad(LegacyBiQuad.Kind.Lowpass, _sampleRate, _sampleRate * 0.25),
        Hp = new LegacyBiQuad(LegacyBiQuad.Kind.Highpass, _sampleRate, _sampleRate * 0.5),
    };

    static ClipVertices BuildDefaultVertices()
    {
        // Four lanes of 512 values, each filled with that lane's default base value.
        var lanes = new float[4][];
        for (var i = 0; i < lanes.Length; i++)
        {
            lanes[i] = new float[512];
            Array.Fill(lanes[i], SegmentAutomationLane.DefaultBaseValue(i));
        }
        return new ClipVertices { Lanes = lanes, ChainNeutral = true };
    }

    public int LengthBars { get; private set; }

    public int PlayToBars
    {
        get
        {
            using var gate = EnterGate();
            return _playToBars;
        }
        set
        {
            using var gate = EnterGate();
            // If the gate cannot be entered the new value is dropped without error, unlike
            // RunExclusive which throws.
            if (!gate.Entered) return;
            // Negative values clamp to 0, and an unchanged value skips ApplyPlayExtent.
            var bars = value < 0 ? 0 : value;
            if (bars == _playToBars) return;
            _playToBars = bars;
            ApplyPlayExtent();
        }
    }

    /// <summary>
    /// Reads PlayToBars, so this also passes through the gate.
    /// </summary>
    public int PlayExtentBars => Math.Max(LengthBars, PlayToBars);

    public int BarFrames => _barFrames;

    public int BeatsPerBar => _beatsPerBar;

    public bool Playing { get; private set; }

    public long OutputStreamFrames => Interlocked.Read(ref _outStream);

    public bool FeedsTaps { get; set; }

    public double PositionBars
    {
        get
        {
            using var gate = EnterGate();
            // Returned as fractional bars, so halfway through bar 2 reads 2.5.
            return (double)HeardPositionFrames / _barFrames;
        }
    }

    public IReadOnlyCollection<Guid> NeededLoops => _neededLoops;

    public int LoopsReady
    {
        get
        {
            using var gate = EnterGate();
            return _loops.Count;
        }
    }

    public int FirstBarUsingLoop(Guid loopKey)
    {
        using var gate = EnterGate();
        // A loop referenced by any wave bank entry counts as used from bar 0.
        foreach (var entry in _song.WaveBank.Entries)
        {
            if (entry.LoopId == loopKey) return 0;
        }
        // Stays int.MaxValue when no clip uses the loop.
        var first = int.MaxValue;
        foreach (var state in _channels)
        {
            foreach (var (bar, clip) in state.ClipsByBar)
            {
                if (bar < first && LoopKey(clip) == loopKey) first = bar;
            }
        }
        return first;
    }

    /// <summary>
    /// BetterLoopId takes precedence; LoopId is used only when it is null.
    /// </summary>
    public static Guid? LoopKey(LoopClip clip) => clip.BetterLoopId ?? clip.LoopId;

    public void RunExclusive(Action mutate)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        using var gate = EnterGate();
        // A refused gate throws EditRefusedException, so the mutation never runs outside the gate.
        if (!gate.Entered) throw new EditRefusedException(StuckEditMessage);
        mutate();
    }
}
