using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// Rebuilds the lanes when the set of channels they must render ahead changes, and routes group inputs and
    /// sidechain keys of compensating channels to the lane of their lead.
    /// </summary>
    private void SyncLanes()
    {
        // 1. Which channels each lead's lane must render, and which key and group signals it captures.
        var need = new SortedDictionary<int, (HashSet<Guid> C, HashSet<Guid> Kc, HashSet<Guid> Gc)>();
        var edgeKi = new List<(Guid C, int L, Guid KC)>();
        var edgeGi = new List<(Guid C, int L, Guid P)>();
        foreach (var ch in _channels)
        {
            var c = ch.Channel;
            if (LaneSkips(ch))
            {
                continue;
            }
            bool groupIn = _groupParentIds.Contains(c.Id);
            if (!CompensatesLookahead(c, groupIn))
            {
                continue;
            }
            int lead = StaticLead(c);
            // Without a positive lead there is nothing to render ahead, so the channel gets no
            // lane.
            if (lead <= 0)
            {
                continue;
            }
            if (groupIn)
            {
                var (cs, _, gs) = LpStateFor(need, lead);
                foreach (var m in _song.Channels)
                {
                    // The master is never rendered inside a lane, even if it is parented here.
                    if (m.ParentId == c.Id && !m.IsMaster)
                    {
                        cs.UnionWith(ClosureOf(m));
                    }
                }

                gs.Add(c.Id);
                edgeGi.Add((c.Id, lead, c.Id));
            }

            if (ch.KeySource != null)
            {
                var (cs, ks, _) = LpStateFor(need, lead);
                cs.UnionWith(ClosureOf(ch.KeySource.Channel));
                ks.Add(ch.KeySource.Channel.Id);
                edgeKi.Add((c.Id, lead, ch.KeySource.Channel.Id));
            }
        }

        // Channels whose pre-fader signal is read elsewhere (a key source, a pre-fader send) also replay that signal.
        var preBase = new HashSet<Guid>();
        foreach (var cs in _channels)
        {
            if (cs.KeySource != null)
            {
                preBase.Add(cs.KeySource.Channel.Id);
            }

            foreach (var r in cs.SendsOut)
            {
                if (r.Send.PreFader)
                {
                    preBase.Add(cs.Channel.Id);
                }
            }
        }

        // The lanes are rebuilt only when this signature changes.
        string sig = string.Join(";",
                                 need.Select(kv => $"{kv.Key}:{string.Join(",", kv.Value.C.OrderBy(g => g))}|{string.Join(",", kv.Value.Kc.OrderBy(g => g))}|{string.Join(",", kv.Value.Gc.OrderBy(g => g))}")) +
                     "|" + string.Join(",", preBase.OrderBy(g => g)) +
                     "|" + _barFrames;
        // With the same specification the lanes are kept, but their renderers re-index and replays
        // are reassigned, because channel states may have been recreated.
        if (sig == _laneSignature)
        {
            foreach (var ln in _lanes)
            {
                ln.Renderer.Reindex();
            }

            AssignReplays();
            return;
        }

        _laneSignature = sig;

        // 2. A new specification: one lane per lead.
        _lanes.Clear();
        _groupFeeds.Clear();
        _keyFeeds.Clear();
        foreach (var (lead, (cs, kc, gc)) in need)
        {
            int cap = 1;
            // Capacity is the smallest power of two holding twice a bar plus the lead plus 8192
            // frames of slack. The long cast keeps the sum from overflowing int. For example,
            // barFrames 96000 and lead 4800 need 2 × 108992 = 217984, so cap becomes 262144.
            while (cap < 2 * ((long)_barFrames + lead + 8192))
            {
                cap <<= 1;
            }

            var captures = new LaneMode {Channels = cs, Capacity = cap};
            foreach (var id in kc)
            {
                captures.KeyCaptures.Add(id);
                captures.KeyRings[id] = new LaneRing(cap);
            }

            foreach (var id in gc)
            {
                captures.GroupCaptures.Add(id);
                captures.GroupRings[id] = new LaneRing(cap);
            }

            foreach (var id in cs)
            {
                captures.ReplayRings[id] =
                    (new LaneRing(cap), preBase.Contains(id) ? new LaneRing(cap) : null);
            }

            var laneRenderer = new NaiveSongRenderer(_song, _sampleRate, _graphServices.DeferHeavyLoads,
                                                     captures, this)
                               {
                                   Loop = _loop,
                               };
            _lanes.Add(new Lane {Lead = lead, Renderer = laneRenderer, Mode = captures});
        }

        // 3. Routing is identity-based, and the specification is now stable for this tick.
        foreach (var (c, lead, p) in edgeGi)
        {
            // A lane always exists here, because every edge was recorded only after Of(need, lead)
            // created the entry for that lead.
            var ln = _lanes.First(l => l.Lead == lead);
            _groupFeeds[c] = new LaneFeed {Lane = ln, Ring = ln.Mode.GroupRings[p]};
        }

        foreach (var (c, lead, ks) in edgeKi)
        {
            var ln = _lanes.First(l => l.Lead == lead);
            _keyFeeds[c] = new LaneFeed {Lane = ln, Ring = ln.Mode.KeyRings[ks]};
        }

        // A channel no lane replays any more takes over the graph state its retired lane built for it.
        foreach (var ch in _channels)
        {
            // Replay still names the lane from before the rebuild, because AssignReplays has not
            // run yet. That is what lets the retired lane donate its state.
            var oldLane = ch.Replay;
            if (oldLane == null || _lanes.Any(l => l.Mode.Channels.Contains(ch.Channel.Id)))
            {
                continue;
            }

            var donor = oldLane.Renderer.FindChannelState(ch.Channel.Id)?.Graph;
            if (donor != null)
            {
                ch.Graph?.AdoptStateFrom(donor);
            }
        }

        AssignReplays();
    }

    /// <summary>Which lane, if any, replays each channel. A channel joins a lane on its next render.</summary>
    private void AssignReplays()
    {
        foreach (var cs in _channels)
        {
            // Every channel is cleared first, so one that left all lanes renders normally again. A
            // channel takes the first lane that replays it.
            cs.Replay = null;
            if (LaneSkips(cs))
            {
                continue;
            }

            foreach (var ln in _lanes)
            {
                if (ln.Mode.ReplayRings.ContainsKey(cs.Channel.Id))
                {
                    cs.Replay = ln;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// One bar of a channel a lane replays: the side-chain state is reset and the bar is active only where the
    /// lane captured an active signal for it.
    /// </summary>
    private void BeginReplayedBar(ChannelState ch)
    {
        var lane = ch.Replay!;
        long sigma = _nextSigma;
        bool primed = EnsureLane(lane, sigma, sigma + 1, _positionFrames);
        ResetSideChainBarState(ch);
        ch.UseDownstreamGraphThisBar = false;
        ch.UseCachedPcmOnlyThisBar = false;
        ch.UseMergedBarThisBar = false;
        ch.Vertices = _defaultVertices;
        ch.LoopPresent = true;
        // A lane that could not be primed leaves the channel silent for this bar.
        ch.BarActive = primed && lane.Mode.ReplayRings[ch.Channel.Id].Item1.ActiveAt(sigma);
    }

    /// <summary>
    /// Hand this channel the span [from, to) of the CURRENT bar's signal - synthesized by the lane ahead of time
    /// and read back from its rings, unless the lane cannot serve this instant.
    /// </summary>
    private void ReplaySpan(ChannelState ch, int from, int to)
    {
        var lane = ch.Replay!;
        long sigma = SigmaOf(from);
        long songFrame = (long)_currentBar * _barFrames + from;
        if (EnsureLane(lane, sigma, sigma + (to - from), songFrame))
        {
            var (ring, preRing) = lane.Mode.ReplayRings[ch.Channel.Id];
            ring.ReadInto(sigma, ch.L.Out, ch.R.Out, from, to);
            // A pre-fader ring exists only for channels whose pre-fader signal is read elsewhere.
            // It refills the work buffers that key and pre-fader send readers use.
            preRing?.ReadInto(sigma, ch.L.Work, ch.R.Work, from, to);
        }

        // This counts even when the lane could not serve the span. Peaks, group and send
        // contributions still run on whatever the buffers hold.
        ReplayedChannelSpans++;
        if (ch.IsScSource)
        {
            UpdatePeaks(ch, to);
        }

        if (ch.GroupParent != null)
        {
            ContributeToGroupParent(ch, from, to);
        }

        if (ch.SendsOut.Count > 0)
        {
            ContributeSends(ch, from, to);
        }
    }

    private void ResetLanes()
    {
        foreach (var l in _lanes)
        {
            l.Primed = false;
        }
    }

    /// <summary>
    /// Make sure a lane's rings cover [sigma, sigmaEnd) for <paramref name="songFrame" />: a lane that is not
    /// primed, too far off, or holds another song frame at sigma is re-seeded at the start of that bar, and is
    /// then rendered forward until its captures reach sigmaEnd. At most two passes are made.
    /// </summary>
    private bool EnsureLane(Lane lane, long sigma, long sigmaEnd, long songFrame)
    {
        if (sigma < 0 || songFrame < 0)
        {
            return false;
        }

        var ln = lane.Renderer;
        var mode = lane.Mode;
        ln._loop = _loop;
        ln._loopStartFrames = _loopStartFrames;
        ln._loopEndFrames = _loopEndFrames;
        if (ln._playToBars != _playToBars)
        {
            ln._playToBars = _playToBars;
            ln.ApplyPlayExtent();
        }

        ln.SampleClipCacheEnabled = SampleClipCacheEnabled;
        ln.SampleClipCacheSynchronous = SampleClipCacheSynchronous;
        ln.BankStretchSynchronous = BankStretchSynchronous;
        ln.IsChannelCacheless = IsChannelCacheless;
        ln.FeedsTaps = FeedsTaps;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // A lane can be adopted only while sigma lies within half a ring behind what it has
            // captured. Further back, the ring has already overwritten those frames.
            bool canAdopt = sigma >= mode.CapturedThrough - mode.Capacity / 2;
            bool ownedSigma = sigma < mode.CapturedThrough;
            // Re-seed on the second pass, when the lane is unprimed, when sigma is too far back,
            // when sigma is more than a bar past the capture end, or when the captured frame at
            // sigma belongs to another song position (after a seek or a loop).
            if (attempt > 0 || !lane.Primed || !canAdopt || sigma > mode.CapturedThrough + _barFrames ||
                ownedSigma && mode.SongAt(sigma) != songFrame)
            {
                // Re-seed at the start of the bar that holds songFrame.
                int songBar = (int)(songFrame / _barFrames);
                int offset = (int)(songFrame % _barFrames);
                // The seed is the stream position of the bar's first frame. For example, songFrame
                // 100500 with barFrames 96000 gives bar 1 and offset 4500, so seed = sigma − 4500.
                long seed = sigma - offset;
                ln.Play(songBar);
                // The lane's output stream is set so that its sigma numbering matches this
                // renderer's, letting both index the same rings.
                Interlocked.Exchange(ref ln._outStream, _sigmaBase + seed);
                ln._sigmaBase = _sigmaBase;
                mode.Reset(seed);
                lane.Primed = true;
                lane.Primes++;
            }

            // The ambient tap state is saved and restored in finally, so a lane render never
            // leaves it changed for the caller, even when it throws.
            var spec = AudioTaps.Current;
            try
            {
                int guard = 0;
                // The guard caps the loop when rendering stops advancing the capture, so a stalled
                // lane cannot hang the audio thread.
                while (mode.CapturedThrough < sigmaEnd && ln.Playing && guard++ < 100_000)
                {
                    // Blocks are at least 64 frames, so the capture may run a little past
                    // sigmaEnd, and at most 4096 frames to bound each render call.
                    int block = (int)Math.Clamp(sigmaEnd - mode.CapturedThrough, 64, 4096);
                    ln.Render(lane.Scratch, block);
                }
            }
            finally
            {
                AudioTaps.Restore(spec);
            }

            // Done once the lane holds songFrame at sigma, or nothing was captured there.
            long rendered = mode.SongAt(sigma);
            // A negative result means nothing was captured at sigma (for example, past the song's
            // end), and another pass would not change that.
            if (rendered == songFrame || rendered < 0)
            {
                break;
            }
        }

        // This returns true even if the second pass still holds another frame. Callers then read
        // whatever the rings hold.
        return true;
    }

    /// <summary>
    /// Feed <paramref name="consumer" />'s group input for [from, to) from its bound lane's ring, unless its
    /// graph runs its own lookahead pipeline.
    /// </summary>
    private void LaneFeedGroup(ChannelState consumer, ChannelModuleGraph pre, int from, int to, long sigma,
                               long songFrame)
    {
        LaneFeed feed;
        if (pre.HasLookaheadPipeline || !_groupFeeds.TryGetValue(consumer.Channel.Id, out feed))
        {
            return;
        }

        if (!EnsureLane(feed.Lane, sigma, sigma + (to - from), songFrame))
        {
            return;
        }

        EnsureTemp(feed);
        feed.Ring.ReadInto(sigma, feed.TempL, feed.TempR, from, to);
        pre.SetExternalAudioInputSpan(feed.TempL, feed.TempR, from, to);
    }

    /// <summary>The sidechain key for [from, to) out of the consumer's bound lane, with the key channel's fader.</summary>
    private bool LaneKeyFor(ChannelState consumer, ChannelModuleGraph pre, int from, int to, long sigma,
                            long songFrame, out short[] keyL, out short[] keyR, out float keyFader)
    {
        keyL = keyR = null;
        keyFader = 1f;
        LaneFeed feed;
        if (!_keyFeeds.TryGetValue(consumer.Channel.Id, out feed))
        {
            return false;
        }

        if (!EnsureLane(feed.Lane, sigma, sigma + (to - from), songFrame))
        {
            return false;
        }

        if (!feed.Ring.ActiveAt(sigma))
        {
            return false;
        }

        EnsureTemp(feed);
        feed.Ring.ReadInto(sigma, feed.TempL, feed.TempR, from, to);
        keyL = feed.TempL;
        keyR = feed.TempR;
        keyFader = feed.Ring.FaderAt(sigma);
        return true;
    }

    private void EnsureTemp(LaneFeed feed)
    {
        // The temporary buffers follow the bar length and are reallocated when it changes. Reads
        // index them from 0 to barFrames.
        if (feed.TempL.Length != _barFrames)
        {
            feed.TempL = new short[_barFrames];
            feed.TempR = new short[_barFrames];
        }
    }

    /// <summary>
    /// The deepest lookahead lead anywhere in the song, this renderer's or a lane's. A lane stacks its own
    /// graphs' lead on its lead (its renderer reports it).
    /// </summary>
    private int LeadFramesDeep()
    {
        int f = 0;
        foreach (var cs in _channels)
        {
            f = Math.Max(f, Math.Max(cs.Graph?.LookaheadLeadFrames ?? 0, cs.SampleInputGraph?.LookaheadLeadFrames ?? 0));
        }

        foreach (var ln in _lanes)
        {
            // A lane's depth is its own lead plus the deepest lead its renderer finds, so nested
            // compensation adds up.
            f = Math.Max(f, ln.Lead + ln.Renderer.LeadFramesDeep());
        }

        return f;
    }

    /// <summary>
    /// Each active channel graph's lookahead report, and the master's - what it compensates and, where it stays
    /// latent, why.
    /// </summary>
    public IReadOnlyList<(Guid Channel, string Name, LookaheadReport Report)> LookaheadReports()
    {
        using var _ = EnterGate();
        var list = new List<(Guid, string, LookaheadReport)>();
        foreach (var cs in _channels)
        {
            var r = cs.Graph?.Lookahead;
            if (r != null)
            {
                list.Add((cs.Channel.Id, cs.Channel.Name, r));
            }
        }

        var m = _masterLookahead;
        if (m != null)
        {
            list.Add((_master.Channel.Id, _master.Channel.Name, m));
        }

        return list;
    }

    /// <summary>A channel's module graph, or null when the channel is not rendered here.</summary>
    public ChannelModuleGraph ChannelGraphFor(Guid channelId)
    {
        using var _ = EnterGate();
        foreach (var cs in _channels)
        {
            if (cs.Channel.Id == channelId)
            {
                return cs.Graph;
            }
        }

        return null;
    }

    /// <summary>Why a channel does not compensate its declared latency, or null when it can.</summary>
    private string LookaheadDecline(Channel channel, bool groupInput)
    {
        if (_sendTargetIds.Contains(channel.Id))
        {
            return "a return channel is not compensated yet";
        }

        if (groupInput && HasGenerator(channel))
        {
            return "a group bus that plays its children's notes is not compensated yet";
        }

        // An empty key id means no key source.
        if (channel.KeySourceChannelId is {} keySource && keySource != Guid.Empty &&
            _song.Channels.Find(c => c.Id == keySource && !c.IsMaster) is {} keyed &&
            ClosureOf(keyed).Contains(channel.Id))
        {
            return "keyed by a channel that depends on it";
        }

        if (HasGenerator(channel))
        {
            foreach (var clip in channel.Clips)
            {
                if (clip.Sample != null)
                {
                    return "an instrument with audio clips is not compensated yet";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The graph that processes a channel's audio input. Where its chain declares a latency it is deferred,
    /// unless <see cref="LookaheadDecline" /> names a reason, in which case it stays latent with that reason.
    /// </summary>
    private ChannelModuleGraph NewSampleInputGraph(Channel channel, int barFrames)
    {
        if (!LookaheadModules.ChainDeclaresLatency(channel, _song.ModuleDefinitions, _sampleRate))
        {
            return new ChannelModuleGraph(channel, _sampleRate, barFrames, _song.ModuleDefinitions, _graphServices,
                                          false, false, null, true, false, false, null,
                                          _beatsPerBar, 0, null,
                                          LookaheadMode.Latent, null, null);
        }

        string why = LookaheadDecline(channel, _groupParentIds.Contains(channel.Id));
        return new ChannelModuleGraph(channel, _sampleRate, barFrames, _song.ModuleDefinitions, _graphServices,
                                      false, false, null, true, false, false, null,
                                      _beatsPerBar, 0, null,
                                      why == null ? LookaheadMode.Deferred : LookaheadMode.Latent,
                                      why, null);
    }

    public ChannelModuleGraph SampleInputGraphFor(Guid channelId)
    {
        using var _ = EnterGate();
        foreach (var cs in _channels)
        {
            if (cs.Channel.Id == channelId)
            {
                return cs.SampleInputGraph;
            }
        }

        return null;
    }

    /// <summary>
    /// The deepest lead in the song plus the master's compensation, in whole bars - 0 when nothing states a
    /// latency. See also <see cref="MasterLookaheadFrames" />.
    /// </summary>
    public int LookaheadBarsAhead
    {
        get
        {
            using var _ = EnterGate();
            int frames = LeadFramesDeep() + _masterLead;
            // Whole bars, rounded up. For example, 100000 frames at barFrames 96000 gives 2 bars.
            return frames <= 0 ? 0 : (int)((frames + (long)_barFrames - 1) / _barFrames);
        }
    }

    /// <summary>
    /// Start a bar of a channel whose graph runs under lookahead: the graph begins the bar from its pattern
    /// clip or its shared clip sources, and the channel's side-chain state is reset.
    /// </summary>
    private void BeginLookaheadBar(ChannelState ch, int bar, LoopClip patternClip, bool sharedBar,
                                   bool graphActive)
    {
        ch.UseDownstreamGraphThisBar = false;
        ch.UseCachedPcmOnlyThisBar = false;
        ch.LastBarUsedCachedPcm = false;
        ch.UseMergedBarThisBar = false;
        var g = ch.Graph;
        g.LookaheadHost = ch.LookaheadHost ??= new ChannelLookaheadHost(this, ch);
        ch.BarActive = (patternClip != null || graphActive) && !ch.MutedByTree;
        if (!ch.BarActive)
        {
            return;
        }

        Pattern p = null;
        if (patternClip != null)
        {
            _patternsById.TryGetValue(patternClip.PatternId!.Value, out p);
        }

        ch.Vertices = patternClip != null ? GetVertices(ch, patternClip) : _defaultVertices;
        ch.LoopPresent = true;
        PrepareGeneratorHost(ch, GraphHost.Full, bar);
        if (sharedBar)
        {
            g.BeginBarClips(bar, ch.BarClipSources);
        }
        else
        {
            g.BeginBar(bar, p, patternClip);
            ch.PlainBarThisBar = true;
        }

        BeginBarSide(ch, ch.L);
        BeginBarSide(ch, ch.R);
        ch.PeaksFrontier = 0;
        ch.ScPreviousPps = -1;
        ch.ScSideChain = 0f;
        ch.ScFader = 0f;
        ch.ScInverse = false;
    }

    /// <summary>
    /// The master's effect compensation, in sampleframes - 0 when any device declines or when no
    /// device states one.
    /// </summary>
    public int MasterLookaheadFrames
    {
        get
        {
            using var _ = EnterGate();
            return _masterLead;
        }
    }

    /// <summary>
    /// The master's compensation: the SUM of its devices' declared latencies, used only when no undeclared
    /// device follows a declaring one, every TFX lane sits on the master placement and the whole-bar limiter
    /// is off. Otherwise the report names the reason and the lead is 0.
    /// </summary>
    private (int Lead, LookaheadReport Report) MasterLookaheadFor(Channel master)
    {
        if (!LookaheadModules.ChainDeclaresLatency(master, _song.ModuleDefinitions, _sampleRate))
        {
            return (0, null);
        }

        int lead = 0;
        int firstDeclaring = -1;
        string decline = null;
        // Latencies are summed across the whole chain. A zero-latency device after the first
        // declaring one declines compensation. For example, [0, 256, 128] gives a lead of 384,
        // while [256, 0] declines.
        for (int i = 0; i < master.Chain.Count; i++)
        {
            int latency = LookaheadModules.DeviceLatencyFrames(master.Chain[i], _song.ModuleDefinitions, _sampleRate);
            lead += latency;
            if (latency > 0 && firstDeclaring < 0)
            {
                firstDeclaring = i;
            }
            else if (latency == 0 && firstDeclaring >= 0)
            {
                decline = "a device after the lookahead device on the master";
            }
        }

        foreach (var lane in master.TfxLanes)
        {
            // Only the first decline reason is kept; later checks do not overwrite it.
            if (lane.Placement != TfxPlacement.Master && decline == null)
            {
                decline = "TFX lanes on the master are not compensated yet";
            }
        }

        if (WholeBarWanted && decline == null)
        {
            decline = "the whole-bar legacy limiter is on";
        }

        // A declined report still carries the summed latency for display, but the lead actually
        // used is 0.
        return decline == null
            ? (lead, new LookaheadReport(lead, true, null))
            : (0, new LookaheadReport(lead, false, decline));
    }

    /// <summary>
    /// Install the master's compensation; a changed lead re-primes the lead pipeline when it is already running.
    /// </summary>
    private void InstallMasterLead(int lead, LookaheadReport report)
    {
        _masterLookahead = report;
        if (lead == _masterLead)
        {
            return;
        }

        _masterLead = lead;
        // A running pipeline must re-prime on the next render, so the new delay takes effect
        // without mixing old and new offsets.
        if (_leadPrimed)
        {
            _leadReprime = true;
        }
    }

    private void ResetMasterLead()
    {
        _leadPrimed = false;
        _leadReprime = false;
        _leadStream = 0;
        _leadOut = 0;
        _leadEnd = -1;
        _leadRuns.Clear();
    }

    /// <summary>
    /// The song frame of the output delivered so far: taken from the captured run that covers it, the end of the
    /// last run when the output is past it, else the play position.
    /// </summary>
    private long LeadHeardSongFrame()
    {
        foreach (var (olStart, songFrame, framesRun, _) in _leadRuns)
        {
            if (_leadOut >= olStart && _leadOut < olStart + framesRun)
            {
                // The run maps stream frames to song frames. For example, a run at olStart 1000
                // for song frame 48000 and 500 frames maps _leadOut 1200 to 48200.
                return songFrame + (_leadOut - olStart);
            }
        }

        if (_leadRuns.Count > 0 && _leadOut >= _leadRuns[^1].Ol + _leadRuns[^1].Frames)
        {
            return _leadRuns[^1].Song + _leadRuns[^1].Frames;
        }

        return _positionFrames;
    }

    /// <summary>Engaged means the master lead pipeline is running or is about to run for a playing song.</summary>
    private bool MasterLeadEngaged()
    {
        // Never for a lane renderer.
        return _laneMode == null && (_leadPrimed ||
                (_masterLead > 0 && Playing && _songFrames > 0));
    }

    private void RenderWithMasterLead(float[] buffer, int frames, RenderSpans spans, long callStart)
    {
        long heldSongFrame = 0;
        if (_leadReprime)
        {
            // The delivered output count is held so that, after the reset, sigma numbering resumes
            // where it left off rather than jumping back to the call start.
            heldSongFrame = _leadOut;
            long heard = LeadHeardSongFrame();
            // Playback resumes from what was actually heard, not from how far the capture had run
            // ahead.
            _positionFrames = Math.Min(heard, _songFrames);

            _currentBar = int.MinValue;
            ClearSpill();
            if (_mixAhead)
            {
                ResetMixAhead();
            }

            ResetMasterLead();
        }

        if (_masterLead <= 0)
        {
            RenderLocked(buffer, frames, spans, callStart);
            return;
        }

        if (!_leadPrimed)
        {
            _leadPrimed = true;
            _leadOutBase = callStart;
            // With heldSongFrame 0 (a fresh start), sigma begins at the call start.
            _sigmaBase = callStart - heldSongFrame;
            _leadStream = 0;
            _leadOut = 0;
            _leadEnd = -1;
            _leadRuns.Clear();
        }

        int L = _masterLead;
        // The capture must run L frames past this call's output, because output frame n reads
        // chain frame n + L.
        long leadCaptureEnd = _leadOut + frames + L;
        EnsureLeadCapacity((int)(leadCaptureEnd - _leadOut) + 64);

        while (_leadStream < leadCaptureEnd && _leadEnd < 0)
        {
            // Rendering proceeds in chunks of at most 8192 frames. The scratch buffer is
            // interleaved stereo, hence the doubled length.
            int need = (int)Math.Min(leadCaptureEnd - _leadStream, 8192);
            if (_leadScratch.Length < need * 2)
            {
                _leadScratch = new float[need * 2];
            }

            _leadSpans.Clear();
            _leadRecording = true;
            try
            {
                RenderLocked(_leadScratch, need, _leadSpans, _leadOutBase + _leadStream);
            }
            finally
            {
                _leadRecording = false;
            }

            // Map each captured span of this request to its song frames.
            int off = 0;
            for (int s = 0; s < _leadSpans.Count; s++)
            {
                int amount = _leadSpans.FramesAt(s);
                _leadRuns.Add((_leadStream + off, _leadSpans.SongFrameAt(s), amount, _leadSpans.BarFramesAt(s)));
                off += amount;
            }

            // When the song stops, the pending spill frames become the last run, the master tail
            // is flushed for L more frames, and Playing is set again so the delayed output can
            // drain.
            if (!Playing)
            {
                if (_spillFrames > 0)
                {
                    _leadRuns.Add((_leadStream + off, _spillSongFrame, _spillFrames, _barFrames));
                    off += _spillFrames;
                    ClearSpill();
                }

                _leadEnd = _leadStream + off;
                FlushMasterTail(_leadEnd, _leadEnd + L);
                _leadStream = _leadEnd + L;
                // The song ended, but its output still has to be heard through the lead.
                Playing = true;
                break;
            }

            _leadStream += need;
        }

        // Output only frames up to the song's end; past it nothing is written.
        int callEnd = (int)Math.Clamp(_leadEnd >= 0 ? _leadEnd - _leadOut : frames, 0, frames);
        // The mask assumes the lead buffers have a power-of-two length.
        int mask = _leadChainL.Length - 1;
        for (int fi = 0; fi < callEnd; fi++)
        {
            long ch = _leadOut + fi;
            int o = (int)(ch & mask);
            // Limiter and mixer gains are read at the output frame, but the chain audio L frames
            // later. This is how the master lead is realised.
            int ti = (int)((ch + L) & mask);
            float sc = _leadLimiter[o];
            float mx = _leadMixer[o];
            int cl = (int)(_leadChainL[ti] * sc * mx);
            int cr = (int)(_leadChainR[ti] * sc * mx);
            // The product is clamped to 16-bit range before scaling to [-1, 1).
            buffer[fi * 2] = ClampShort(cl) / 32768f;
            buffer[fi * 2 + 1] = ClampShort(cr) / 32768f;
        }

        if (spans != null)
        {
            ReportLeadSpans(spans, _leadOut, callEnd);
        }

        _leadOut += callEnd;
        int drop = 0;
        // The last run is always kept, so LeadHeardSongFrame can still report its end once the
        // output passes it.
        while (drop < _leadRuns.Count - 1 &&
               _leadRuns[drop].Ol + _leadRuns[drop].Frames <= _leadOut)
        {
            drop++;
        }

        if (drop > 0)
        {
            _leadRuns.RemoveRange(0, drop);
        }

        // Once all output up to the song's end has been heard, playback stops at the song's last
        // frame and the pipeline is cleared for the next start.
        if (_leadEnd >= 0 && _leadOut >= _leadEnd)
        {
            Playing = false;
            _positionFrames = _songFrames;
            ResetMasterLead();
        }
    }

    /// <summary>Attribute the heard stream range to song frames through the captured run map.</summary>
    private void ReportLeadSpans(RenderSpans spans, long from, int count)
    {
        long to = from + count;
        foreach (var (ol, song, runFrames, barFrames) in _leadRuns)
        {
            long s = Math.Max(ol, from);
            long e = Math.Min(ol + runFrames, to);
            if (e > s)
            {
                // Only the part of each run that overlaps [from, from + count) is reported,
                // shifted by how far into the run it starts.
                spans.Add(song + (s - ol), (int)(e - s), barFrames);
            }
        }
    }
}
