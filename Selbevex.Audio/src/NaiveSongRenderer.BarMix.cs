/*
 * Runs the whole-bar mix-ahead limiter path and the send routing it mixes. A producer renders
 * channel spans up to a bar at a time, then flushes each finished bar's channel mixdown, at a
 * settled limiter gain, into an ahead ring with an AheadSpan record. Master bars read that ring,
 * run the master strip and optional chain, and write a final mixdown into an output ring tracked
 * by OutBar records. RenderWholeBar drives production, emits from the output ring into the
 * caller's interleaved float buffer, and parks overflow in a spill buffer. Sends are resolved into
 * routes, gated for solo, and summed into each target's group accumulators.
 */
using System.Diagnostics;

using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// SettleGain raises this once per descent step taken after a write over the ceiling, and
    /// raises WholeBarLimiterMixdowns once per limited mixdown that completes, so their ratio gives
    /// the average number of extra steps.
    /// </summary>
    public int WholeBarLimiterRerenders { get; private set; }
    public int WholeBarLimiterMixdowns { get; private set; }
    /// <summary>
    /// True only when both mix-ahead and whole-bar flags are set.
    /// </summary>
    public bool WholeBarLimiterActive => _mixAhead && _wholeBar;
    /// <summary>
    /// Stopwatch.Frequency is ticks per second, so this is two milliseconds in Stopwatch ticks.
    /// </summary>
    private static readonly long GateHandOffTicks = Stopwatch.Frequency / 500;
    public static bool MergedBarCacheEnabled = false;
    /// <summary>
    /// Reads _limiter inside the gate scope, which is disposed on return, so the read cannot
    /// interleave with other code that holds the gate.
    /// </summary>
    public float LimiterGain { get { using GateScope gate = EnterGate(); return _limiter; } }
    /// <summary>
    /// Both the setting and a staging other than Off are required; with staging Off the limited
    /// mixdowns would run at unity anyway.
    /// </summary>
    private bool WholeBarWanted => _limiterSettings.WholeBar && _limiterSettings.Staging != LegacyLimiterStaging.Off;

    /// <summary>
    /// Returns null when the channel has no sample clips in this bar, and Unavailable when the bar
    /// holds a pattern clip. Otherwise it returns Audio with the bar rendered in full. readFrom and
    /// wrapFrames are always 0.
    /// </summary>
    private WindowSource? ResolveSampleWindowBar(ChannelState ch, int bar, out PcmBuffer audio, out long readFrom,
        out int wrapFrames)
    {
        audio = PcmBuffer.Empty;
        readFrom = 0;
        wrapFrames = 0;
        if (ch.SampleClips.Count == 0)
            return null;
        List<LoopClip> clips = SampleClipsInBar(ch, bar);
        if (clips.Count == 0)
            return null;
        if ((ch.ClipsByBar.TryGetValue(bar, out LoopClip single) && single.PatternId != null) ||
            ch.PatternClipsInBar.ContainsKey(bar))
            return WindowSource.Unavailable;
        // The cache is keyed by (channel id, bar), so each bar is rendered offline at most once
        // and later calls return the same buffer.
        if (!_sampleWindowBars.TryGetValue((ch.Channel.Id, bar), out PcmBuffer canonical))
        {
            SampleClipBarRenderer barRenderer = new(_sampleRate, _barFrames) { OfflineReads = true };
            short[] left = new short[_barFrames];
            short[] right = new short[_barFrames];
            // A copy of the clip list is passed, and anySolo is false, so the cached audio does
            // not depend on the current solo state.
            barRenderer.BeginBar(new List<LoopClip>(clips), bar, SampleContext(ch), left, right,
                anySolo: false);
            // Renders to the full bar length before the arrays are wrapped, so the cached buffer
            // never holds a partly rendered bar.
            barRenderer.Ensure(_barFrames);
            canonical = PcmBuffer.FromArrays(left, right);
            _sampleWindowBars[(ch.Channel.Id, bar)] = canonical;
        }

        audio = canonical;
        return WindowSource.Audio;
    }

    /// <summary>
    /// Get-or-create: a missing lead gets a fresh triple of empty sets, stored and returned by the
    /// assignment expression. The tuple is returned by value, but the sets are shared references,
    /// so adding to them updates the stored state.
    /// </summary>
    internal static (HashSet<Guid>, HashSet<Guid>, HashSet<Guid>) LpStateFor(
        SortedDictionary<int, (HashSet<Guid> attack, HashSet<Guid> release, HashSet<Guid> output)> map, int lead) =>
        map.TryGetValue(lead, out var state)
            ? state
            : map[lead] = (new HashSet<Guid>(), new HashSet<Guid>(), new HashSet<Guid>());

    /// <summary>
    /// The seen set lives in the tally, so a buffer reached through several sources, or over
    /// several calls with the same tally, adds its Bytes and RawBytes only once.
    /// </summary>
    private static void AdmitDecayBuffers(IEnumerable<PcmBuffer> buffers, ref HeldTally tally)
    {
        foreach (PcmBuffer buffer in buffers)
        {
            if (!tally.seen.Add(buffer))
                continue;
            tally.held += buffer.Bytes;
            tally.raw += buffer.RawBytes;
        }
    }

    /// <summary>
    /// Depth-first post-order walk. State 0 is unvisited, 1 is in progress and 2 is done. Any
    /// nonzero state returns at once, so a cycle is cut instead of recursing forever. Everything
    /// feeding this channel is appended before it: its key source, its group children, every
    /// channel that sends to it, and its side-chain source. For example, if A sends to B, walking B
    /// visits A first, giving the order [A, B].
    /// </summary>
    private void OrderByDependencies(int index, ref TopoWalk walk)
    {
        if (walk.state[index] != 0)
            return;
        walk.state[index] = 1;
        ChannelState state = _channels[index];
        Visit(state.KeySource, ref walk);
        foreach (ChannelState other in _channels)
        {
            if (ReferenceEquals(other.GroupParent, state))
                Visit(other, ref walk);
            foreach (SendRoute route in other.SendsOut)
                if (ReferenceEquals(route.Target, state))
                    Visit(other, ref walk);
        }
        Visit(state.ScSource, ref walk);
        walk.state[index] = 2;
        walk.order.Add(index);
    }

    /// <summary>
    /// Ignores null and any channel missing from indexOf, so dependencies outside the walk's set
    /// are skipped.
    /// </summary>
    private void Visit(ChannelState dep, ref TopoWalk walk)
    {
        if (dep != null && walk.indexOf.TryGetValue(dep, out int d))
            OrderByDependencies(d, ref walk);
    }

    private sealed class ClipVertices
    {
        /// <summary>
        /// required forces Lanes to be set in the object initializer. ChainNeutral defaults to
        /// false.
        /// </summary>
        public required float[][] Lanes;
        public bool ChainNeutral;
    }

    /// <summary>
    /// Collects the target ids of every non-master send that would not form a cycle. Duplicate
    /// targets collapse into one entry. An empty set lets ResolveSends and PrepareSendSolo return
    /// early.
    /// </summary>
    private HashSet<Guid> ComputeSendTargetIds()
    {
        HashSet<Guid> ids = new();
        foreach (Channel channel in _song.Channels)
        {
            if (channel.IsMaster || channel.Sends == null)
                continue;
            foreach (ChannelSend send in channel.Sends)
                if (!SendMath.WouldCycle(_song, channel.Id, send.TargetChannelId))
                    ids.Add(send.TargetChannelId);
        }
        return ids;
    }

    /// <summary>
    /// Clears old routes and input flags first, so resolving again never duplicates routes.
    /// </summary>
    private void ResolveSends()
    {
        foreach (ChannelState state in _channels)
        {
            state.SendsOut.Clear();
            state.HasSendInputs = false;
        }
        if (_sendTargetIds.Count == 0)
            return;
        foreach (ChannelState source in _channels)
        {
            Channel channel = source.Channel;
            if (channel.IsMaster || channel.Sends == null)
                continue;
            foreach (ChannelSend send in channel.Sends)
            {
                // A cyclic route follows the parent fallback: dry, at unity,
                // and out of the target's solo gate.
                if (SendMath.WouldCycle(_song, channel.Id, send.TargetChannelId))
                    continue;
                {
                    // Links the send to the first channel with the target id, other than the
                    // source itself; break stops at one route per send.
                    foreach (ChannelState target in _channels)
                    {
                        if (target.Channel.Id != send.TargetChannelId || ReferenceEquals(target, source))
                            continue;
                        source.SendsOut.Add(new SendRoute
                        {
                            Target = target,
                            Send = send,
                            Lane = SendMath.LevelLane(channel, send.Id),
                        });
                        target.HasSendInputs = true;
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// With no solo active, every route's gate opens. Otherwise requested holds the soloed channels
    /// and channels under a soloed ancestor. SoloedByTree is read as it stands on entry, and this
    /// method only ever sets it to true.
    /// </summary>
    private void PrepareSendSolo(bool anySolo)
    {
        if (_sendTargetIds.Count == 0)
            return;
        if (!anySolo)
        {
            foreach (ChannelState state in _channels)
                foreach (SendRoute route in state.SendsOut)
                    route.SoloGate = 1f;
            return;
        }
        HashSet<ChannelState> requested = new();
        foreach (ChannelState state in _channels)
        {
            if (state.Channel.IsSolo)
            {
                requested.Add(state);
                continue;
            }
            foreach (ChannelState ancestor in Ancestors(state))
                if (ancestor.Channel.IsSolo)
                {
                    requested.Add(state);
                    break;
                }
        }
        // Transitive closure in dependency order: a channel soloes when it
        // carries the flag or listens to something that does, and everything
        // it listens to is part of the family. The walk only ever adds, so it
        // converges in one pass per channel over a finite set; the guard is
        // belt and braces against a graph that somehow outgrows its own size.
        bool grew = true;
        for (int pass = 0; grew && pass <= _channels.Length; pass++)
        {
            grew = false;
            foreach (ChannelState reader in _channels)
            {
                if (!reader.SoloedByTree)
                    continue;
                foreach (SendRoute route in reader.SendsOut)
                {
                    if (!route.Target.SoloedByTree)
                    {
                        route.Target.SoloedByTree = true;
                        grew = true;
                    }
                    foreach (ChannelState up in Ancestors(route.Target))
                        if (!up.SoloedByTree)
                        {
                            up.SoloedByTree = true;
                            grew = true;
                        }
                }
            }
        }
        // A route opens when its source is in the solo tree, or when its target was requested. For
        // example, an unsoloed source sending into a soloed bus still feeds that bus.
        foreach (ChannelState state in _channels)
            foreach (SendRoute route in state.SendsOut)
                route.SoloGate = state.SoloedByTree || requested.Contains(route.Target) ? 1f : 0f;
    }

    /// <summary>
    /// Adds frames [from, to) of this channel into each target's int accumulators. The int type
    /// keeps a sum of several sources from wrapping at 16 bits. Targets without accumulators and
    /// routes whose gate is closed are skipped.
    /// </summary>
    private void ContributeSends(ChannelState ch, int from, int to)
    {
        List<SendRoute> routes = ch.SendsOut;
        for (int r = 0; r < routes.Count; r++)
        {
            SendRoute route = routes[r];
            int[] accL = route.Target.GroupAccumL;
            int[] accR = route.Target.GroupAccumR;
            if (accL == null || accR == null || route.SoloGate == 0f)
                continue;
            bool pre = route.Send.PreFader;
            // Pre-fader reads Work at gain 1. Post-fader reads Out and is scaled by volume and pan
            // below.
            short[] bufL = pre ? ch.L.Work : ch.L.Out;
            short[] bufR = pre ? ch.R.Work : ch.R.Out;
            // Post-fader reads the same channel volume the source mixes at
            // (the per-second plugin gain stays chain-only), with the
            // source's own pan law.
            float srcVol = pre ? 1f : ch.SendVol * ch.PanL;
            float srcVolR = pre ? 1f : ch.SendVol * ch.PanR;
            AutomationLane lane = route.Lane;
            if (lane == null || (lane.Points.Count == 0 && lane.TrickRegions.Count == 0))
            {
                // Constant gain: exactly the pre-automation path.
                float level = Math.Clamp(route.Send.Level, 0f, 2f);
                if (level <= 0f)
                    continue;
                float gL = srcVol * level;
                float gR = srcVolR * level;
                for (int i = from; i < to; i++)
                {
                    accL[i] += (int)(bufL[i] * gL);
                    accR[i] += (int)(bufR[i] * gR);
                }
                continue;
            }
            // barBeat is the beat at the bar's first frame. Example: bar 3, 4 beats per bar and
            // 96000 frames per bar give barBeat 12, so frame 48000 samples beat 14.
            double barBeat = (double)_currentBar * _beatsPerBar;
            double beatsPerFrame = (double)_beatsPerBar / _barFrames;
            float lastLevel = route.Send.Level;
            for (int i = from; i < to; i++)
            {
                // Per frame: the send level moves faster than the master
                // block's publication cadence, so the live value for
                // vector-source controllers must be sub-block.
                float level = SendLevelAt(route, lane, barBeat + i * beatsPerFrame);
                accL[i] += (int)(bufL[i] * srcVol * level);
                accR[i] += (int)(bufR[i] * srcVolR * level);
                lastLevel = level;
            }
            // The send table cell reads the final frame's automated level.
            route.LiveLevel = lastLevel;
        }
    }

    /// <summary>
    /// Reports a level only while playing, and only for an automated route whose LiveLevel is not
    /// NaN. The first matching route wins.
    /// </summary>
    private bool TryGetLiveSendLevel(ChannelState state, Guid sendId, out float value)
    {
        value = 0f;
        if (!Playing)
            return false;
        foreach (SendRoute route in state.SendsOut)
        {
            if (route.Send.Id != sendId || route.Lane == null || float.IsNaN(route.LiveLevel))
                continue;
            value = route.LiveLevel;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The base value comes from the point cursor, or from the static level when there are no
    /// points. A trick-region phase is added, and the sum is clamped to [0, 2]. For example, 1.8
    /// plus 0.5 gives 2.
    /// </summary>
    private static float SendLevelAt(SendRoute route, AutomationLane lane, double beat)
    {
        float value = lane.Points.Count == 0
            ? route.Send.Level
            : AutomationLaneSampling.PointValueAt(
                lane.Points, beat, ref route.PointCursor);
        // The region cursor is reset to 0 when it is out of range, or when the beat falls before
        // the end of the region behind it (a backward seek, such as a loop). SampleRegions then
        // scans from the start.
        if (route.RegionCursor > lane.TrickRegions.Count ||
            route.RegionCursor > 0 && lane.TrickRegions[route.RegionCursor - 1].EndBeats > beat)
            route.RegionCursor = 0;
        float phase = lane.TrickRegions.Count == 0
            ? 0f : TrickPhase.SampleRegions(lane.TrickRegions, ref route.RegionCursor, beat);
        return Math.Clamp(value + phase, 0f, 2f);
    }

    /// <summary>
    /// Wakes each send target that is inactive, not muted by the tree, and not replaying, so it
    /// renders this bar and receives the send audio.
    /// </summary>
    private void WakeSendTargets(ChannelState ch, int bar)
    {
        foreach (SendRoute route in ch.SendsOut)
        {
            ChannelState target = route.Target;
            // Parked spans (MuteSpans) are the guard's domain: a target
            // off by design is not woken here.
            if (!target.BarActive && !target.MutedByTree && target.Replay == null)
                WakeForBar(target, bar);
        }
    }

    /// <summary>Snap a span end to the farthest required tick boundary:
    /// policy cuts (sends, patterns, mutes) and music end alike.</summary>
    private static int TickAlignedEnd(int from, int end, int limit) =>
        ChannelModuleGraph.TickAlignedEnd(from, end, limit);

    /// <summary>
    /// Only the count and position are reset; the contents of _spill stay, and the zero count makes
    /// them unread.
    /// </summary>
    private void ClearSpill()
    {
        _spillFrames = 0;
        _spillSongFrame = 0;
    }

    /// <summary>
    /// Copies up to the remaining room of parked interleaved frames into the buffer at done, and
    /// returns the frame count copied. Any leftover is shifted to the front. Example: 1000 parked
    /// with 600 frames of room copies 600, moves 400 to index 0, and advances _spillSongFrame by
    /// 600.
    /// </summary>
    private int DrainSpill(float[] buffer, int frames, RenderSpans spans, int done)
    {
        if (_spillFrames <= 0 || done >= frames)
            return 0;
        int avail = Math.Min(_spillFrames, frames - done);
        Array.Copy(_spill, 0, buffer, done * 2, avail * 2);
        spans?.Add(_spillSongFrame, avail, _barFrames);
        _spillFrames -= avail;
        if (_spillFrames > 0)
        {
            Array.Copy(_spill, avail * 2, _spill, 0, _spillFrames * 2);
            _spillSongFrame += avail;
        }
        return avail;
    }

    /// <summary>A bar's final master span is the whole tail when it fits the
    /// emission buffer; only a tail longer than a segment (more than a
    /// bar-plus of reverb delay) takes the spill buffer. Returns the caller's
    /// buffer when the span fits it.</summary>
    private float[] SpanTarget(int span, int room, float[] buffer, ref int offset)
    {
        if (span <= room)
            return buffer;
        // The spill array only grows. It is cleared over the span and written from index 0, so the
        // caller's offset is reset.
        int need = span * 2;
        if (_spill.Length < need)
            _spill = new float[need];
        Array.Clear(_spill, 0, need);
        offset = 0;
        return _spill;
    }

    /// <summary>Completes a SpanTarget span: copies its first room entries
    /// into the caller's buffer and parks the excess. Returns the accepted
    /// frame count.</summary>
    private int TakeSpan(float[] target, float[] buffer, int span, int room, int done, long songFrame)
    {
        if (target == buffer)
            return span;
        // Example: span 1500 with room 1000 copies 1000 frames out, parks 500, and records that
        // the parked frames start at songFrame + 1000.
        Array.Copy(_spill, 0, buffer, done * 2, room * 2);
        _spillFrames = span - room;
        Array.Copy(_spill, room * 2, _spill, 0, _spillFrames * 2);
        _spillSongFrame = songFrame + room;
        return room;
    }

    // Whole-bar mix-ahead limiter. Per-span mode normalizes each producer
    // span to its own peak: terms the producer renders after the peak
    // leave it structurally loud, so whether the span is held above the
    // ceiling depends on how much producer path the window happened to
    // contain when it rendered, which is the audible-either-way condition.
    // This mode normalizes each output bar as a whole: the producer runs
    // the entire path (all stems the window, tape delay included) with the
    // static channel mixdown, and the master mixdown that follows applies
    // the window's peak against the same head/tail ramp extension the
    // per-span limiter is verified against. The extension keeps its
    // original calibration (producer peaks 1/tau in stream time): under
    // tick staging the structural terms arrive AFTER the peak, where the
    // old reciprocal-of-calibration bound would extend by 1+slope(tau) and
    // move the async/offline agreement point; growth-after-peak must be
    // measured per frozen-state pass (growth ratio plus the region's
    // final-coefficient ramp correction) before the bound is widened.
    // The ahead ring holds its finished spans under this mode while the
    // producer advances one bar at a time (bar-sized peak granularity, so
    // at most one bar of output is ever deferred); the output and the two
    // capture stems then read the same finished spans, keeping the album
    // identity between the three.

    private void ProduceWholeBar(long count)
    {
        // Renders up to count frames into the ahead ring, one span per iteration, never crossing a
        // bar end. It stops early when the producer ends. A finished or final partial bar is
        // flushed into the ring, then master bars are processed.
        long start = _aheadRendered;
        while (_aheadRendered - start < count && !_aheadProducerEnded)
        {
            ArmLoopIfArrived();
            int bar = (int)(_positionFrames / _barFrames);
            int frameInBar = (int)(_positionFrames % _barFrames);
            if (bar != _currentBar)
            {
                // _nextSigma is set before BeginBar, from the stream position the new bar will
                // start at.
                _nextSigma = _aheadRendered + _tapAheadToOut - _sigmaBase;
                BeginBar(bar);
            }
            if (!_barMixPending)
            {
                // Records where this bar's pending mix begins, so a bar entered mid-way mixes only
                // from that frame.
                _barMixFrom = frameInBar;
                _barMixPending = true;
            }
            // Example: count 10000 with none rendered yet, a 48000-frame bar and frameInBar 45000
            // give want 3000.
            int want = (int)Math.Min(count - (_aheadRendered - start), (long)(_barFrames - frameInBar));
            // The end is snapped to a tick boundary no later than the bar end, so span may differ
            // from want.
            int span = TickAlignedEnd(frameInBar, frameInBar + want, _barFrames) - frameInBar;
            // The stream position that this bar's frame 0 maps to on the channel tap.
            _tapChannelBar = _aheadRendered + _tapAheadToOut - frameInBar;
            RenderChannelSpan(frameInBar, frameInBar + span, null, null);
            _aheadRendered += span;
            bool barDone = frameInBar + span >= _barFrames;
            // When the transport cannot advance, the producer has ended, and the partial bar is
            // flushed below.
            if (!AdvanceTransport(span))
                _aheadProducerEnded = true;
            if (barDone || _aheadProducerEnded)
            {
                FlushProducerBar(bar, frameInBar + span);
                ProcessMasterBars();
            }
        }
    }

    private void ProduceRingTo(long streamEnd)
    {
        int guard = 0;
        // Produces at least one bar per pass until the ring reaches streamEnd. The guard bounds
        // the number of passes by BodyLiveCrossfadeFrames.
        while (_aheadEnd < streamEnd && !_aheadProducerEnded && guard++ < BodyLiveCrossfadeFrames)
            ProduceWholeBar(Math.Max(_barFrames, streamEnd - _aheadEnd));
    }

    private void FlushProducerBar(int bar, int to)
    {
        // The pending flag is cleared before any work, so a second call for the same bar does
        // nothing.
        if (!_barMixPending)
            return;
        _barMixPending = false;
        int from = _barMixFrom;
        int frames = to - from;
        if (frames <= 0)
            return;
        AudioProbe.Begin?.Invoke("Audio.MixSpan");
        MixBarInner(from, to);
        AudioProbe.End?.Invoke("Audio.MixSpan");
        EnsureAheadCapacity(frames);
        // Indexing with & mask works as a modulo only while the ring length is a power of two.
        int mask = _aheadL.Length - 1;
        for (int i = 0; i < frames; i++)
        {
            int slot = (int)((_aheadEnd + i) & mask);
            _aheadL[slot] = _aheadMixL[from + i];
            _aheadR[slot] = _aheadMixR[from + i];
        }
        // Limiter records the gain as it stands after this bar's mixdown and recovery.
        _aheadSpans.Add(new AheadSpan
        {
            Stream = _aheadEnd,
            SongFrame = (long)bar * _barFrames + from,
            Frames = frames,
            Limiter = _limiter,
        });
        _aheadEnd += frames;
    }

    private void MixBarOuter(int from, int to, short[] outL, short[] outR, long stream)
    {
        // SettleGain's callback takes only a gain, so the arguments are passed through fields. The
        // delegate is created once and then reused.
        _mixFrom = from;
        _mixTo = to;
        _mixOutL = outL;
        _mixOutR = outR;
        _mixStream = stream;
        _mixOuterWrite ??= MixOuterWrite;
        // One term. It is limited only under TwoTaps staging; any other staging writes at unity.
        SettleGain(1, _limiterSettings.Staging == LegacyLimiterStaging.TwoTaps, _mixOuterWrite);
    }

    /// <summary>
    /// Writes samples scaled by gain and _masterMixer into the output ring at consecutive stream
    /// slots. It returns the absolute peak before clamping, so SettleGain sees any overshoot.
    /// Example: 30000 × 1 × 1.2 gives peak 36000, stored as 32767.
    /// </summary>
    private float MixOuterWrite(float gain)
    {
        short[] sL = _mixOutL;
        short[] sR = _mixOutR;
        int mask = _outRingL.Length - 1;
        int peak = 0;
        for (int src = _mixFrom; src < _mixTo; src++)
        {
            int l = (int)(sL[src] * gain * _masterMixer);
            int r = (int)(sR[src] * gain * _masterMixer);
            if (l > peak) peak = l; else if (-l > peak) peak = -l;
            if (r > peak) peak = r; else if (-r > peak) peak = -r;
            int slot = (int)((_mixStream + (src - _mixFrom)) & mask);
            _outRingL[slot] = ClampShort(l);
            _outRingR[slot] = ClampShort(r);
        }
        return peak;
    }

    /// <summary>
    /// Left and right each run their own SettleGain. The right side starts from the _limiter value
    /// the left side left behind.
    /// </summary>
    private void MixBarInner(int from, int to)
    {
        MixBarSide(from, to, _aheadMixL, true);
        MixBarSide(from, to, _aheadMixR, false);
    }

    private void MixBarSide(int from, int to, short[] dest, bool left)
    {
        // The scratch arrays only grow, and are sized to the channel count.
        if (_mixSrc.Length < _channels.Length)
        {
            _mixSrc = new short[_channels.Length][];
            _mixVol = new float[_channels.Length];
            _mixPan = new float[_channels.Length];
        }
        int n = 0;
        foreach (ChannelState ch in _channels)
        {
            // Only active top-level channels are summed; grouped channels are excluded.
            if (!ch.BarActive || ch.GroupParent != null)
                continue;
            _mixSrc[n] = left ? ch.L.Out : ch.R.Out;
            _mixVol[n] = ch.ContribVol;
            _mixPan[n] = left ? ch.PanL : ch.PanR;
            n++;
        }
        _mixFrom = from; _mixTo = to; _mixDest = dest; _mixCount = n;
        _mixInnerWrite ??= MixSideWrite;
        SettleGain(n, _limiterSettings.Staging != LegacyLimiterStaging.Off, _mixInnerWrite);
    }

    /// <summary>
    /// Each frame sums, across channels, sample × gain × volume × pan in an int, then clamps to
    /// short. The largest pre-clamp magnitude is returned.
    /// </summary>
    private float MixSideWrite(float gain)
    {
        short[] dest = _mixDest;
        int n = _mixCount;
        int peak = 0;
        for (int i = _mixFrom; i < _mixTo; i++)
        {
            int acc = 0;
            for (int c = 0; c < n; c++)
                acc += (int)(_mixSrc[c][i] * gain * _mixVol[c] * _mixPan[c]);
            if (acc > peak) peak = acc; else if (-acc > peak) peak = -acc;
            dest[i] = ClampShort(acc);
        }
        return peak;
    }

    /// <summary>The anticipative-gain loop both mixdowns share: seed with peak
    /// structure, write at the candidate gain, descend on a miscalled frame
    /// with the same guarded-bound arithmetic the per-span limiter uses, and
    /// recover toward unity. The loop always exits with the buffers written at
    /// the returned gain. A non-musical span mixes at unity, exactly.</summary>
    private float SettleGain(int terms, bool musical, Func<float, float> writeAtGain)
    {
        if (!musical)
        {
            writeAtGain(1f);
            return 1f;
        }
        // Ceiling in 16-bit units. For example, a setting of 0.9 gives about 29490.
        float ceiling = 32767f * _limiterSettings.Ceiling;
        // seed grows with the term count: with 3 channels it is 10. The projection below may
        // exceed the ceiling by up to seed and still trigger a rewrite.
        float seed = 2f * (terms + 2);
        float applied = _limiter;
        float limiterAtWrite = _limiter;
        float peak = writeAtGain(applied);
        int guard = 0;
        while (peak > ceiling && _limiter > 0f && guard++ < 4096)
        {
            WholeBarLimiterRerenders++;
            // Each pass lowers the gain by one down step, floored at 0.
            _limiter -= _limiterDown * _limiterSettings.Down;
            if (_limiter < 0f)
                _limiter = 0f;
            // No rewrite while the whole span is projected missed: that
            // projection is the tray's members' floor, and migrating it
            // through the anticipative bound would reset any bar still
            // climbing in their track.
            float guarded = limiterAtWrite > 0f ? peak * (_limiter / limiterAtWrite) : 0f;
            if (guarded - seed > ceiling)
                continue;
            float guardedPeak = writeAtGain(_limiter);
            applied = _limiter;
            if (guardedPeak <= ceiling)
                break;
            limiterAtWrite = _limiter;
            peak = guardedPeak;
        }
        WholeBarLimiterMixdowns++;
        // After every limited mixdown, _limiter recovers one up step toward 1 for the next span.
        // The returned gain is the one written, not the recovered value.
        _limiter = _limiter < 1f ? Math.Min(1f, _limiter + _limiterUp * _limiterSettings.Up) : 1f;
        return applied;
    }

    private void ProcessMasterBars()
    {
        // Guards against re-entry. ProcessMasterBar can call ProduceRingTo, and that reaches
        // ProcessMasterBars again through ProduceWholeBar. The finally block clears the guard even
        // on an exception.
        if (_masterBarBusy)
            return;
        _masterBarBusy = true;
        try
        {
            // Keeps no more than about three bars of unread output, and only processes ahead
            // frames that exist.
            while (_outWrite - _outRead < 3L * _barFrames && _aheadHeard < _aheadEnd)
            {
                AheadSpan span = SpanAtStream(_aheadHeard);
                // Example: a span at stream 1000 for song frame 96200, with heard at 1300, gives
                // offset 300 and song 96500. With 48000-frame bars that is bar 2, frameInBar 500,
                // and len is capped at 47500.
                int offset = (int)(_aheadHeard - span.Stream);
                long song = span.SongFrame + offset;
                int bar = (int)(song / _barFrames);
                int frameInBar = (int)(song % _barFrames);
                int len = Math.Min(span.Frames - offset, _barFrames - frameInBar);
                if (_aheadEnd - _aheadHeard < len)
                    return;
                ProcessMasterBar(bar, song, frameInBar, len);
            }
        }
        finally
        {
            _masterBarBusy = false;
        }
    }

    private void ProcessMasterBar(int bar, long song, int frameInBar, int len)
    {
        long started = AudioCostProfiler.Enabled ? Stopwatch.GetTimestamp() : 0L;
        // The previous master bar is ended before a pending graph is installed and the new bar
        // begins.
        EndBar(_master);
        InstallPendingMasterGraph();
        BeginMasterBar(bar);
        _heardBar = bar;
        // A bar entered mid-way has no audio before frameInBar, so those frames are zeroed.
        if (frameInBar > 0)
        {
            Array.Clear(_master.L.Work, 0, frameInBar);
            Array.Clear(_master.R.Work, 0, frameInBar);
        }
        CopyFromRing(_aheadHeard, _master.L.Work, _master.R.Work, frameInBar, len);
        TfxLane nrtLane = MasterNrtLane();
        (long, long)? range = TfxSampleLane.ReadRange(nrtLane, bar, _barFrames, _beatsPerBar);
        if (range.HasValue)
        {
            (long readFrom, long readTo) = range.Value;
            AudioProbe.Begin?.Invoke("Audio.MasterNrt");
            // Keeps at least a bar of ahead history, and enough to reach back to readFrom.
            _aheadHistory = Math.Max(_aheadHistory, Math.Max(_barFrames, song - readFrom));
            // The lane may read frames past this bar. Production is pushed forward to cover them,
            // up to a fixed cap beyond the heard position.
            long needed = _aheadHeard + Math.Min(readTo - song, 1323000L + _barFrames);
            if (needed > _aheadEnd && !_aheadProducerEnded)
            {
                MixAheadBursts++;
                ProduceRingTo(needed);
            }
            _mixAheadReader ??= new MixAheadReader(this);
            _mixAheadReader.Anchor(song, _aheadHeard);
            TfxSampleLane.ApplyToBar(nrtLane, bar, _barFrames, _beatsPerBar, _mixAheadReader,
                _master.L.Work, _master.R.Work, ref _masterNrtL, ref _masterNrtR, _pitchEngine);
            MasterNrtUncoveredFrames += _mixAheadReader.Uncovered;
            AudioProbe.End?.Invoke("Audio.MasterNrt");
        }
        // The output-tap position of this bar's frame 0.
        _tapMasterBar = _tapOutBase + _outWrite - frameInBar;
        EnterTapStream(_tapMasterBar);
        // Master strip and chain run in chunks of 4096 frames.
        for (int start = frameInBar; start < _barFrames; start += 4096)
        {
            int end = Math.Min(_barFrames, start + 4096);
            AudioProbe.Begin?.Invoke("Audio.MasterStrip");
            ProcessSideSpan(_master, _master.L, start, end);
            ProcessSideSpan(_master, _master.R, start, end);
            AudioProbe.End?.Invoke("Audio.MasterStrip");
            ChannelModuleGraph graph = _master.Graph;
            if (graph != null && _masterFxL != null && _masterFxR != null)
            {
                CaptureMasterInput(start, end);
                AudioProbe.Begin?.Invoke("Audio.MasterChain");
                graph.SetExternalAudioInput(_master.L.Out, _master.R.Out);
                graph.RenderSpan(start, end, _masterFxL, _masterFxR, null, null, 1f);
                AudioProbe.End?.Invoke("Audio.MasterChain");
            }
        }
        AudioTaps.EnterOff();
        // The chain output is used when a graph and its buffers exist; otherwise the strip output
        // is used.
        short[] outL = _master.Graph != null && _masterFxL != null ? _masterFxL : _master.L.Out;
        short[] outR = _master.Graph != null && _masterFxR != null ? _masterFxR : _master.R.Out;
        EnsureOutCapacity();
        AudioProbe.Begin?.Invoke("Audio.FinalMixdown");
        MixBarOuter(frameInBar, _barFrames, outL, outR, _outWrite);
        AudioProbe.End?.Invoke("Audio.FinalMixdown");
        // The OutBar maps stream positions back to song frames for emission.
        _outBars.Add(new OutBar { Stream = _outWrite, SongFrame = song, Frames = len });
        _outWrite += len;
        _aheadHeard += len;
        if (AudioCostProfiler.Enabled)
            _channelCostTicks[_channels.Length] += Stopwatch.GetTimestamp() - started;
    }

    /// <summary>
    /// Production target = min(cap, max(ramp, rendered + frames)). Example: frames 512 and slope
    /// 0.5 give ramp = rendered + 768. cap holds the lead to about a bar plus two buffers beyond
    /// what the output ring still owes.
    /// </summary>
    private void RenderWholeBar(float[] buffer, int frames, RenderSpans spans)
    {
        double slope = Math.Max(0d, MixAheadRampSlope);
        long cap = _aheadHeard - (_outWrite - _outRead) + _barFrames + 2L * frames;
        long ramp = _aheadRendered + (long)((1d + slope) * frames);
        long target = Math.Min(cap, Math.Max(ramp, _aheadRendered + frames));
        if (target > _aheadRendered)
            ProduceWholeBar(target - _aheadRendered);
        ProcessMasterBars();
        // Parked spill frames go out before any new output, which keeps the order.
        int done = DrainSpill(buffer, frames, spans, 0);
        while (done < frames)
        {
            // When the output ring is empty, a burst produces at least one more frame. If the ring
            // is still empty, the loop stops and the rest of the buffer is left unwritten.
            if (_outRead >= _outWrite)
            {
                if (_aheadProducerEnded && _aheadHeard >= _aheadEnd && !_barMixPending)
                    break;
                MixAheadBursts++;
                ProduceRingTo(_aheadHeard + 1);
                ProcessMasterBars();
                if (_outRead >= _outWrite)
                    break;
            }
            OutBar outBar = OutBarAt(_outRead);
            int offset = (int)(_outRead - outBar.Stream);
            long songFrame = outBar.SongFrame + offset;
            int count = Math.Min(outBar.Frames - offset, frames - done);
            EmitOut(_outRead, count, buffer, done);
            spans?.Add(songFrame, count, _barFrames);
            done += count;
            _outRead += count;
            _heardFrames = songFrame + count;
        }
        // Lead = ahead frames not yet heard plus output-ring backlog.
        MixAheadMaxLead = Math.Max(MixAheadMaxLead, _aheadRendered - _aheadHeard + (_outWrite - _outRead));
        TrimOutBars();
        TrimAheadHistory();
        // Once everything is produced, mixed and emitted, the position snaps to the song end and
        // playback stops.
        if (_aheadProducerEnded && _outRead >= _outWrite && _aheadHeard >= _aheadEnd && !_barMixPending)
        {
            _positionFrames = _songFrames;
            _heardFrames = _songFrames;
            Playing = false;
        }
    }

    /// <summary>
    /// Converts short samples to floats in [-1, 1) by dividing by 32768, and interleaves them at
    /// outFrames. The master peak slots just past two per channel are only raised here, never
    /// reset.
    /// </summary>
    private void EmitOut(long stream, int count, float[] buffer, int outFrames)
    {
        int mask = _outRingL.Length - 1;
        int peakIndex = _channels.Length * 2;
        float peakL = _peakAccum[peakIndex];
        float peakR = _peakAccum[peakIndex + 1];
        for (int i = 0; i < count; i++)
        {
            int slot = (int)((stream + i) & mask);
            float l = _outRingL[slot] / 32768f;
            float r = _outRingR[slot] / 32768f;
            int at = (outFrames + i) * 2;
            buffer[at] = l;
            buffer[at + 1] = r;
            if (l < 0f) l = -l;
            if (r < 0f) r = -r;
            if (l > peakL) peakL = l;
            if (r > peakR) peakR = r;
        }
        _peakAccum[peakIndex] = peakL;
        _peakAccum[peakIndex + 1] = peakR;
    }

    /// <summary>
    /// The cursor only moves forward, so queries must not go backward. A position past every bar
    /// returns the last entry.
    /// </summary>
    private OutBar OutBarAt(long stream)
    {
        while (_outBarCursor < _outBars.Count - 1 &&
               _outBars[_outBarCursor].Stream + _outBars[_outBarCursor].Frames <= stream)
            _outBarCursor++;
        return _outBars[_outBarCursor];
    }

    private void TrimOutBars()
    {
        // Removal is batched past 64 consumed entries, so RemoveRange shifts the list less often.
        if (_outBarCursor <= 64)
            return;
        _outBars.RemoveRange(0, _outBarCursor);
        _outBarCursor = 0;
    }

    private void EnsureOutCapacity()
    {
        // Holds at least four bars, with a power-of-two size from 65536 up. Example: 48000-frame
        // bars need 192000, giving 262144. The ring never shrinks.
        long needed = 4L * _barFrames;
        if (_outRingL.Length >= needed)
            return;
        int size = 65536;
        while (size < needed)
            size <<= 1;
        short[] left = new short[size];
        short[] right = new short[size];
        int oldMask = _outRingL.Length - 1;
        int newMask = size - 1;
        // Unread frames are copied to the same stream positions under the new mask, so _outRead
        // and _outWrite stay valid.
        for (long s = _outRead; s < _outWrite; s++)
        {
            left[s & newMask] = _outRingL[s & oldMask];
            right[s & newMask] = _outRingR[s & oldMask];
        }
        _outRingL = left;
        _outRingR = right;
    }

    private void ClearWholeBarState()
    {
        // Resets the pending bar mix, production count and output cursors. _aheadEnd, _aheadHeard
        // and the ring contents are not touched here.
        _barMixPending = false;
        _barMixFrom = 0;
        _aheadRendered = 0;
        _outWrite = 0;
        _outRead = 0;
        _outBars.Clear();
        _outBarCursor = 0;
    }

    private sealed class ChannelWindowReader : ITfxSourceReader
    {
        /// <summary>
        /// Caches one 4096-frame chunk per channel. Any frame outside it fetches a new chunk
        /// starting at that frame. Example: reading 100 frames from 10000 loads frames 10000 to
        /// 14095 once; a later read at 9990 reloads from 9990.
        /// </summary>
        private const int Chunk = 4096;
        private readonly NaiveSongRenderer _renderer;
        private Guid _channelId;
        private readonly short[] _l = new short[Chunk];
        private readonly short[] _r = new short[Chunk];
        private long _chunkStart = long.MinValue;

        public ChannelWindowReader(NaiveSongRenderer renderer)
        {
            _renderer = renderer;
        }

        public void Begin(Guid channelId)
        {
            _channelId = channelId;
            // long.MinValue marks the cache as empty, so the first read after a channel change
            // always fetches.
            _chunkStart = long.MinValue;
        }

        public void Read(long songFrame, int frames, short[] left, short[] right, int offset)
        {
            for (int i = 0; i < frames; i++)
            {
                long frame = songFrame + i;
                if (_chunkStart == long.MinValue || frame < _chunkStart || frame >= _chunkStart + Chunk)
                {
                    _chunkStart = frame;
                    _renderer.ReadWindowInto(_channelId, frame, Chunk, _l, _r);
                }
                left[offset + i] = _l[frame - _chunkStart];
                right[offset + i] = _r[frame - _chunkStart];
            }
        }
    }

    private sealed class SideDsp
    {
        /// <summary>
        /// ContributeSends reads Work for pre-fader sends and Out for post-fader sends.
        /// </summary>
        public required short[] Work;
        public required short[] Out;
        public short[] EchoPrev;
        public bool HasEchoPrev;
        public int EchoLength;
        public required LegacyBiQuad Lp;
        public required LegacyBiQuad Hp;
        public int PreviousPps;
        public float Red;
        public float Blue;
        public float PGreen;
        public float XGreen;
        public float PYellow;
        public float XYellow;
        public float PBlue;
        public float XBlue;
        public float PRed;
        public float XRed;
        public int[] ReverbDelays = Array.Empty<int>();
        public float[] ReverbDamps = Array.Empty<float>();

        public void ResetBar()
        {
            // Only PreviousPps, Red and Blue reset per bar; every other field keeps its value
            // across bars.
            PreviousPps = -1;
            Red = 0f;
            Blue = 0f;
        }
    }
}
