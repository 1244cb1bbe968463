/*
 * Channel audio is rendered ahead of playback into a ring (_aheadL/_aheadR) and played through the
 * master bus as it is heard. Each produced run is tagged with an AheadSpan holding its ring stream
 * position, song frame and limiter. MixAheadEngaged decides on each call whether this path runs;
 * ProduceTarget and Produce fill the ring, RenderMixAhead consumes it, and BeginHeardBar can
 * prefill a master bar through the master NRT lane by reading back from the ring. A second lead
 * ring stores master output frames with their gains. The sample-clip helpers let a channel's clip
 * voices be copied or saturating-added into its work buffers lazily, up to the frame a renderer
 * asks for. Ring slots come from absolute long positions masked by length minus one, so ring
 * lengths must be powers of two.
 */
using System.Numerics;
using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>Writes master output frames and their limiter/mixer gains into the lead ring.</summary>
    private void RecordLeadFrames(short[] outL, short[] outR, int from, int to, float limiter)
    {
        // EnsureLeadCapacity keeps the length a power of two (16384 doubled), so masking with
        // length minus one wraps like a modulo.
        int mask = _leadChainL.Length - 1;
        // Buffer index i lands at lead stream position _tapMasterBar - _leadOutBase + i; e.g.
        // _tapMasterBar 1000, _leadOutBase 200 and i 5 give position 805, stored at slot 805 &
        // mask.
        long streamBase = _tapMasterBar - _leadOutBase;
        for (int i = from; i < to; i++)
        {
            int slot = (int)((streamBase + i) & mask);
            _leadChainL[slot] = outL[i];
            _leadChainR[slot] = outR[i];
            // Every frame keeps the limiter gain passed for this span and the mixer gain current
            // now, so a reader of any slot finds the gains that applied to that frame.
            _leadLimiter[slot] = limiter;
            _leadMixer[slot] = _masterMixer;
        }
    }

    /// <summary>Renders the master graph with no input over a stream range and stores the tail in the lead ring.</summary>
    private void FlushMasterTail(long fromStream, long toStream)
    {
        ChannelModuleGraph graph = _master.Graph;
        // Without a master graph or its fx buffers nothing is written, and the ring keeps whatever
        // it held for that range.
        if (graph == null || _masterFxL == null || _masterFxR == null)
        {
            return;
        }

        int mask = _leadChainL.Length - 1;
        // Tail bars are numbered from the song's end onward; e.g. 10000 song frames at 4000 per
        // bar start the tail at bar 2.
        int bar = (int)(_songFrames / _barFrames);
        int barFrame = 0;
        long stream = fromStream;
        AudioTaps.EnterOff();
        while (stream < toStream)
        {
            // At each bar start the graph is opened with no pattern and no external input, so it
            // renders only what its own modules still carry.
            if (barFrame == 0)
            {
                graph.BeginBar(bar, null, null);
                graph.SetExternalAudioInput(null, null);
            }

            // The span stops at the bar end or the last wanted frame, whichever comes first, and
            // TickAlignedEnd then aligns it; e.g. barFrame 3000, bar 4000 and 2500 frames left
            // give a candidate end of 4000.
            int end = ChannelModuleGraph.TickAlignedEnd(barFrame, (int)Math.Min(_barFrames, barFrame + (toStream - stream)), _barFrames);
            graph.RenderSpan(barFrame, end, _masterFxL, _masterFxR, null, null, 1f);
            for (int i = barFrame; i < end; i++)
            {
                // Frame i of the bar maps to stream + (i - barFrame), because stream tracks where
                // this bar span's first frame lands.
                int slot = (int)((stream + (i - barFrame)) & mask);
                _leadChainL[slot] = _masterFxL[i];
                _leadChainR[slot] = _masterFxR[i];
            }

            stream += end - barFrame;
            barFrame = end;
            // Wrapping barFrame to zero makes the next loop pass begin a new bar with the
            // incremented bar index.
            if (barFrame >= _barFrames)
            {
                barFrame = 0;
                bar++;
            }
        }
    }

    /// <summary>Grows the lead ring to a power of two that holds the span plus the lead, keeping unread frames.</summary>
    private void EnsureLeadCapacity(int span)
    {
        // Room for the span, the fixed 8192 and 256 margins and twice the master lead; e.g. span
        // 2048 and _masterLead 1000 need 12496, which rounds up to 16384.
        long needed = span + 8192L + 2L * _masterLead + 256L;
        if (needed <= _leadChainL.Length)
        {
            return;
        }

        int size = 16384;
        while (size < needed)
        {
            size <<= 1;
        }

        short[] left = new short[size];
        short[] right = new short[size];
        float[] limiter = new float[size];
        float[] mixer = new float[size];
        // A zero-length ring is the first allocation and has nothing to carry over.
        if (_leadChainL.Length != 0)
        {
            int oldMask = _leadChainL.Length - 1;
            // Only unread frames from _leadOut up to _leadStream are kept, each at its absolute
            // stream position masked for the new size.
            for (long stream = _leadOut; stream < _leadStream; stream++)
            {
                int to = (int)(stream & (size - 1));
                int from = (int)(stream & oldMask);
                left[to] = _leadChainL[from];
                right[to] = _leadChainR[from];
                limiter[to] = _leadLimiter[from];
                mixer[to] = _leadMixer[from];
            }
        }

        // All four arrays are swapped together so they share one length and one mask.
        _leadChainL = left;
        _leadChainR = right;
        _leadLimiter = limiter;
        _leadMixer = mixer;
    }

    /// <summary>
    /// When set, MixAheadEngaged wants the ring even with no whole-bar mode and no master NRT
    /// regions.
    /// </summary>
    public bool ForceMixAhead { get; set; }

    /// <summary>
    /// Counted by BeginHeardBar each time it must produce extra audio so an NRT read is covered.
    /// </summary>
    public int MixAheadBursts { get; private set; }

    /// <summary>
    /// Largest produced-but-unheard span seen, in frames.
    /// </summary>
    public long MixAheadMaxLead { get; private set; }

    /// <summary>
    /// Running total of the reader's Uncovered count across prefilled master bars.
    /// </summary>
    public long MasterNrtUncoveredFrames { get; private set; }

    public bool MixAheadActive => _mixAhead;

    public long MixAheadLead
    {
        get
        {
            // In whole-bar mode the lead also counts frames queued for output (_outWrite -
            // _outRead); otherwise it is the produced-but-unheard stretch of the ring.
            using (GateScope gate = EnterGate())
            {
                return _wholeBar
                    ? _aheadRendered - _aheadHeard + (_outWrite - _outRead)
                    : _aheadEnd - _aheadHeard;
            }
        }
    }

    private long HeardPositionFrames
    {
        get
        {
            // Until the lead is primed, the heard position is the heard or transport frame minus
            // frames still waiting in spill; after that the lead ring decides it.
            if (!_leadPrimed)
            {
                return (_mixAhead ? _heardFrames : _positionFrames) - _spillFrames;
            }
            return LeadHeardSongFrame();
        }
    }

    /// <summary>
    /// Returns the first master TFX lane with NRT placement, or null when there is none.
    /// </summary>
    private TfxLane? MasterNrtLane()
    {
        var lanes = _master.Channel.TfxLanes;
        for (int i = 0; i < lanes.Count; i++)
        {
            if (lanes[i].Placement == TfxPlacement.Nrt)
            {
                return lanes[i];
            }
        }
        return null;
    }

    /// <summary>Decides whether playback runs through the mix-ahead ring, entering or leaving it as needed.</summary>
    private bool MixAheadEngaged()
    {
        // Lane mode turns mix-ahead off whatever else is set.
        if (_laneMode != null)
        {
            return false;
        }

        bool wholeBar = WholeBarWanted;
        bool wanted = ForceMixAhead || wholeBar || MasterNrtLane()?.Regions is { Count: > 0 };

        // Switching between whole-bar and span mode while engaged rewinds the transport to what
        // was heard and clears the ring; _currentBar = int.MinValue makes the next production
        // begin a fresh bar.
        if (_mixAhead && _wholeBar != wholeBar)
        {
            _positionFrames = _heardFrames;
            ResetMixAhead();
            _currentBar = int.MinValue;
        }

        if (!_mixAhead)
        {
            if (!wanted)
            {
                return false;
            }
            EnterMixAhead();
            _wholeBar = wholeBar;
            return true;
        }

        // Leaving happens only at a quiet point: nothing produced is unheard, the heard and
        // transport positions agree, the heard position sits on a bar boundary and no master bar
        // is prefilled. Until then the ring stays engaged even when no longer wanted.
        if (!wanted && !_wholeBar && _aheadEnd == _aheadHeard && _heardNextSongFrame == _positionFrames
            && _heardFrames % _barFrames == 0 && !_masterBarPrefilled)
        {
            _mixAhead = false;
            ClearAheadRing();
            return false;
        }
        return true;
    }

    private void EnterMixAhead()
    {
        // Heard and transport positions start equal so produced spans line up with what is heard;
        // scratch mix buffers are allocated once at bar size and history starts at one bar.
        _mixAhead = true;
        _aheadMasterHadBar = _master.BarActive;
        _heardFrames = _positionFrames;
        _heardNextSongFrame = _positionFrames;
        _heardBar = _currentBar;
        _masterBarPrefilled = false;
        _aheadProducerEnded = false;
        ClearAheadRing();
        _aheadMixL ??= new short[_barFrames];
        _aheadMixR ??= new short[_barFrames];
        _aheadHistory = _barFrames;
    }

    private void ResetMixAhead()
    {
        // _heardBar = int.MinValue and _heardNextSongFrame = -1 make the next heard frame open a
        // new master bar.
        _heardFrames = _positionFrames;
        _mixAhead = false;
        _wholeBar = false;
        _aheadMasterHadBar = false;
        _aheadProducerEnded = false;
        _heardBar = int.MinValue;
        _heardNextSongFrame = -1;
        _masterBarPrefilled = false;
        ClearAheadRing();
    }

    private void ClearAheadRing()
    {
        ClearSpill();
        // Start, heard and end all set to zero is the empty ring; spans and whole-bar state are
        // cleared with it.
        _aheadStart = _aheadHeard = _aheadEnd = 0;
        _aheadSpans.Clear();
        _aheadSpanCursor = 0;
        ClearWholeBarState();
    }

    /// <summary>Plays the mix-ahead ring through the master bus, producing channel audio ahead as required.</summary>
    private void RenderMixAhead(float[] buffer, int frames, RenderSpans spans, long callStart)
    {
        if (_wholeBar)
        {
            // Whole-bar mode maps ring positions to output through the output queue and then hands
            // the whole call to RenderWholeBar.
            _tapOutBase = callStart + _spillFrames - _outRead;
            _tapAheadToOut = _tapOutBase + (_outWrite - _aheadHeard);
            RenderWholeBar(buffer, frames, spans);
            return;
        }

        // Adding _tapAheadToOut to a ring position gives its output position for this call, after
        // frames drained from spill.
        _tapAheadToOut = callStart + _spillFrames - _aheadHeard;
        // Produces up front as far as ProduceTarget asks, which can exceed this call's frames when
        // NRT regions lie ahead.
        long shortfall = ProduceTarget(frames) - _aheadEnd;
        if (shortfall > 0)
        {
            Produce(shortfall);
        }

        int written = DrainSpill(buffer, frames, spans, 0);
        while (written < frames)
        {
            // When the ring runs dry it produces at most what this call still needs; if the
            // producer has ended and nothing came, the loop stops with the buffer partly written.
            if (_aheadHeard >= _aheadEnd)
            {
                if (!_aheadProducerEnded)
                {
                    Produce(frames - written);
                }
                if (_aheadHeard >= _aheadEnd)
                {
                    break;
                }
            }

            AheadSpan span = SpanAtStream(_aheadHeard);
            int offset = (int)(_aheadHeard - span.Stream);
            long songFrame = span.SongFrame + offset;
            int bar = (int)(songFrame / _barFrames);
            int barFrame = (int)(songFrame % _barFrames);
            // A new heard bar opens whenever the bar changes or the song frame jumps, e.g. at a
            // loop wrap, not only at bar boundaries.
            if (bar != _heardBar || songFrame != _heardNextSongFrame)
            {
                BeginHeardBar(bar, songFrame);
            }

            int remaining = frames - written;
            int limit = Math.Min(_barFrames, barFrame + (span.Frames - offset));
            // Frames taken are bounded by the span's remainder, the frames still wanted and the
            // bar end, then tick-aligned; e.g. barFrame 1000, 500 left in the span and 2000 wanted
            // give an end of 1500, so count 500.
            int count = TickAlignedEnd(barFrame, barFrame + Math.Min(Math.Min(span.Frames - offset, remaining), _barFrames - barFrame), limit) - barFrame;
            // A prefilled bar already holds NRT-processed audio in the master work buffers, so the
            // raw ring copy is skipped to keep it.
            if (!_masterBarPrefilled)
            {
                CopyFromRing(_aheadHeard, _master.L.Work, _master.R.Work, barFrame, count);
            }

            int targetOffset = written;
            float[] target = SpanTarget(count, remaining, buffer, ref targetOffset);
            // Output position of this bar's frame zero, which RecordLeadFrames turns into lead
            // stream positions.
            _tapMasterBar = callStart + written - barFrame;
            RenderMasterSpan(barFrame, barFrame + count, target, targetOffset, span.Limiter);
            // written grows by what TakeSpan reports, while the ring and heard positions move by
            // count.
            int taken = TakeSpan(target, buffer, count, remaining, written, songFrame);
            spans?.Add(songFrame, taken, _barFrames);
            written += taken;
            _aheadHeard += count;
            _heardFrames = songFrame + count;
            _heardNextSongFrame = songFrame + count;
        }

        MixAheadMaxLead = Math.Max(MixAheadMaxLead, _aheadEnd - _aheadHeard);
        TrimAheadHistory();
        // Once the producer has ended and every produced frame is heard, the transport moves to
        // the song end and playback stops.
        if (_aheadProducerEnded && _aheadHeard >= _aheadEnd)
        {
            _positionFrames = _songFrames;
            _heardFrames = _songFrames;
            Playing = false;
        }
    }

    /// <summary>Opens a heard master bar and, when the master NRT lane reads this bar, prefills it from the ring.</summary>
    private void BeginHeardBar(int bar, long song)
    {
        // The previous master bar is closed and any pending graph installed before the new bar
        // begins.
        EndBar(_master);
        InstallPendingMasterGraph();
        BeginMasterBar(bar);
        _heardBar = bar;
        _masterBarPrefilled = false;

        TfxLane? lane = MasterNrtLane();
        var range = TfxSampleLane.ReadRange(lane, bar, _barFrames, _beatsPerBar);
        // No NRT read on this bar, so it plays from the ring as copied per span.
        if (range is null)
        {
            return;
        }
        var (readStart, readEnd) = range.Value;

        AudioProbe.Begin?.Invoke("Audio.MasterNrt");
        long barStart = (long)bar * _barFrames;
        // History is kept back to readStart and at least one bar, so TrimAheadHistory cannot drop
        // frames this lane reads behind the heard position.
        _aheadHistory = Math.Max(_aheadHistory, Math.Max(_barFrames, song - readStart));
        // Production must reach readEnd, but never more than 1323000 frames plus one bar past the
        // heard position.
        long wanted = _aheadHeard + Math.Min(readEnd - song, 1323000L + _barFrames);
        if (wanted > _aheadEnd && !_aheadProducerEnded)
        {
            MixAheadBursts++;
            Produce(wanted - _aheadEnd);
        }
        MixAheadMaxLead = Math.Max(MixAheadMaxLead, _aheadEnd - _aheadHeard);

        // The reader is created once and anchored so song frame song maps to ring position
        // _aheadHeard.
        _mixAheadReader ??= new MixAheadReader(this);
        _mixAheadReader.Anchor(song, _aheadHeard);
        // into is the song frame's offset within the bar; work buffers are cleared and filled from
        // there to the bar end, leaving earlier frames silent.
        int into = (int)(song - barStart);
        Array.Clear(_master.L.Work, 0, _barFrames);
        Array.Clear(_master.R.Work, 0, _barFrames);
        _mixAheadReader.Read(song, _barFrames - into, _master.L.Work, _master.R.Work, into);
        TfxSampleLane.ApplyToBar(lane, bar, _barFrames, _beatsPerBar, _mixAheadReader, _master.L.Work, _master.R.Work, ref _masterNrtL, ref _masterNrtR, _pitchEngine);
        MasterNrtUncoveredFrames += _mixAheadReader.Uncovered;
        // The flag makes RenderMixAhead skip CopyFromRing for the rest of this bar.
        _masterBarPrefilled = true;
        AudioProbe.End?.Invoke("Audio.MasterNrt");
    }

    /// <summary>How far the ring must be produced so upcoming master NRT reads are covered.</summary>
    private long ProduceTarget(int frames)
    {
        // With no NRT regions the target is just the frames this call plays.
        long target = _aheadHeard + frames;
        TfxLane? lane = MasterNrtLane();
        if (lane == null || lane.Regions.Count == 0 || _barFrames <= 0)
        {
            return target;
        }

        // A negative ramp slope counts as zero.
        double slope = Math.Max(0d, MixAheadRampSlope);
        double longestBars = 1d;
        foreach (TfxRegion region in lane.Regions)
        {
            longestBars = Math.Max(longestBars, region.LengthBeats / Math.Max(1, _beatsPerBar));
        }

        int songBars = (int)Math.Max(1L, _songFrames / _barFrames);
        int heardBar = (int)(_heardFrames / _barFrames);
        // Look-ahead spans the longest region plus one bar, widened as the slope shrinks; slope 0
        // looks 2 bars ahead, slope 1 with a 2-bar region gives ceil(3 * 2) + 1 = 7, and never
        // more than 256.
        int lookBars = slope > 0d ? (int)Math.Ceiling((longestBars + 1d) * (1d + 1d / slope)) + 1 : 2;
        lookBars = Math.Min(lookBars, 256);

        long needed = target;
        for (int bar = heardBar; bar <= heardBar + lookBars; bar++)
        {
            // until is the frame distance from the heard position to this bar's start; bars
            // already under way are skipped.
            long until = (long)bar * _barFrames - _heardFrames;
            if (until < 0)
            {
                continue;
            }

            // Bars past the song end wrap modulo the song length when looping and are skipped when
            // looping is off; e.g. 8 song bars make bar 9 read as bar 1.
            int songBar = bar < songBars ? bar : _loop == TransportLoop.Off ? -1 : bar % songBars;
            if (songBar < 0)
            {
                continue;
            }

            var range = TfxSampleLane.ReadRange(lane, songBar, _barFrames, _beatsPerBar);
            if (range is null)
            {
                continue;
            }
            var (readStart, readEnd) = range.Value;

            long barStart = (long)songBar * _barFrames;
            long reach = Math.Min(readEnd - barStart, 1323000L + _barFrames);
            _aheadHistory = Math.Max(_aheadHistory, barStart - readStart);
            // Far bars ask for less now: e.g. reach 10000, frames 512, until 4096 and slope 1 give
            // 10000 + 1024 - 3072 = 7952 frames of lead.
            long lead = reach + 2L * frames - (long)(slope * Math.Max(0L, until - 2L * frames));
            needed = Math.Max(needed, _aheadHeard + lead);
        }

        // Growth per call is capped at (1 + slope) times the call's frames beyond the current end,
        // but never below the plain target.
        long cap = Math.Max(target, _aheadEnd + (long)((1d + slope) * frames));
        return Math.Min(needed, cap);
    }

    /// <summary>Renders channel audio into the ahead ring, recording each span's song position.</summary>
    private void Produce(long count)
    {
        long produced = 0;
        while (produced < count && !_aheadProducerEnded)
        {
            ArmLoopIfArrived();
            // Position is read after ArmLoopIfArrived, which can move it.
            int bar = (int)(_positionFrames / _barFrames);
            int barFrame = (int)(_positionFrames % _barFrames);
            if (bar != _currentBar)
            {
                // _nextSigma is set from the ring end's output position, relative to _sigmaBase,
                // before the new bar begins.
                _nextSigma = _aheadEnd + _tapAheadToOut - _sigmaBase;
                BeginBar(bar);
            }

            // One pass covers at most the rest of the bar and the rest of count, tick-aligned.
            int span = TickAlignedEnd(barFrame, barFrame + (int)Math.Min(count - produced, _barFrames - barFrame), _barFrames) - barFrame;
            EnsureAheadCapacity(span);
            _tapChannelBar = _aheadEnd + _tapAheadToOut - barFrame;
            RenderChannelSpan(barFrame, barFrame + span, _aheadMixL, _aheadMixR);

            // The mask is read after EnsureAheadCapacity, which may have replaced the ring arrays.
            int mask = _aheadL.Length - 1;
            for (int i = 0; i < span; i++)
            {
                int slot = (int)((_aheadEnd + i) & mask);
                _aheadL[slot] = _aheadMixL[barFrame + i];
                _aheadR[slot] = _aheadMixR[barFrame + i];
            }

            // The span lets SpanAtStream turn a ring position back into a song frame and limiter,
            // which stays valid across loop jumps.
            _aheadSpans.Add(new AheadSpan { Stream = _aheadEnd, SongFrame = _positionFrames, Frames = span, Limiter = _limiter });
            _aheadEnd += span;
            produced += span;
            // When the transport can't advance, the producer is marked ended and the rest of count
            // stays unproduced.
            if (!AdvanceTransport(span))
            {
                _aheadProducerEnded = true;
            }
        }
    }

    private void EnsureAheadCapacity(int adding)
    {
        // Capacity covers retained history from _aheadStart, unheard frames and the new span.
        long needed = _aheadEnd - _aheadStart + adding;
        if (needed <= _aheadL.Length)
        {
            return;
        }

        int size = 65536;
        while (size < needed)
        {
            size <<= 1;
        }

        short[] left = new short[size];
        short[] right = new short[size];
        int oldMask = _aheadL.Length - 1;
        // Frames from _aheadStart are kept, not just unheard ones, so NRT reads into history still
        // find them.
        for (long stream = _aheadStart; stream < _aheadEnd; stream++)
        {
            left[(int)(stream & (size - 1))] = _aheadL[(int)(stream & oldMask)];
            right[(int)(stream & (size - 1))] = _aheadR[(int)(stream & oldMask)];
        }

        _aheadL = left;
        _aheadR = right;
    }

    private void CopyFromRing(long stream, short[] left, short[] right, int into, int frames)
    {
        int mask = _aheadL.Length - 1;
        for (int i = 0; i < frames; i++)
        {
            int slot = (int)((stream + i) & mask);
            left[into + i] = _aheadL[slot];
            right[into + i] = _aheadR[slot];
        }
    }

    /// <summary>
    /// The cursor only moves forward and stops on the last span, so callers must ask for rising
    /// positions and at least one span must exist.
    /// </summary>
    private AheadSpan SpanAtStream(long stream)
    {
        while (_aheadSpanCursor < _aheadSpans.Count - 1
            && _aheadSpans[_aheadSpanCursor].Stream + _aheadSpans[_aheadSpanCursor].Frames <= stream)
        {
            _aheadSpanCursor++;
        }
        return _aheadSpans[_aheadSpanCursor];
    }

    private void TrimAheadHistory()
    {
        // _aheadStart never moves back; it trails the heard position by _aheadHistory frames.
        _aheadStart = Math.Max(_aheadStart, _aheadHeard - _aheadHistory);
        int stale = 0;
        while (stale < _aheadSpanCursor && _aheadSpans[stale].Stream + _aheadSpans[stale].Frames <= _aheadStart)
        {
            stale++;
        }
        // Stale spans are removed only once more than 64 have built up, so the list shift happens
        // in batches; the cursor shifts down by the same count.
        if (stale > 64)
        {
            _aheadSpans.RemoveRange(0, stale);
            _aheadSpanCursor -= stale;
        }
    }

    private static bool HasGenerator(Channel channel)
    {
        // True only when the first device in the chain is a generator.
        return channel.Chain.Count > 0 && channel.Chain[0].Kind == ChainDeviceKind.Generator;
    }

    public bool SampleClipCacheSynchronous { get; set; }

    /// <summary>Queues offline renders of every channel's sample clips for a bar and waits for the cache.</summary>
    public async Task PrepareSampleClipsAsync(int bar, CancellationToken cancellationToken = default)
    {
        if (!SampleClipCacheEnabled)
        {
            return;
        }

        foreach (ChannelState ch in _channels)
        {
            if (ch.SampleClips.Count == 0)
            {
                continue;
            }

            // This context always uses the shared cache and omits CacheSynchronous, unlike
            // SampleContext.
            var context = new SampleClipRenderContext
            {
                Lookup = TryGetSampleEntry,
                BufferLookup = TryGetSampleEntryBuffer,
                SongPitchCorrection = _song.TimeStretch,
                SongAlgorithm = _song.PitchEngine ?? "signalsmith-lite",
                PitchLaneCentsAt = SamplePitchLane(ch.Channel),
                Cache = SampleClipCache,
            };
            var renderer = new SampleClipBarRenderer(_sampleRate, _barFrames);
            // Empty output buffers and no solo are passed because only the offline renders queued
            // next matter; the task then waits for the cache to drain.
            renderer.BeginBar(ch.SampleClips, bar, context, Array.Empty<short>(), Array.Empty<short>(), anySolo: false);
            renderer.QueueOfflineLaps();
        }

        await SampleClipCache.DrainAsync(cancellationToken).ConfigureAwait(false);
    }

    private SampleClipRenderContext SampleContext(ChannelState ch)
    {
        return new SampleClipRenderContext
        {
            Lookup = TryGetSampleEntry,
            BufferLookup = TryGetSampleEntryBuffer,
            SongPitchCorrection = _song.TimeStretch,
            SongAlgorithm = _song.PitchEngine ?? "signalsmith-lite",
            PitchLaneCentsAt = SamplePitchLane(ch.Channel),
            Cache = SampleClipCacheEnabled ? SampleClipCache : null,
            CacheSynchronous = SampleClipCacheSynchronous,
        };
    }

    /// <summary>The channel's sample pitch lane as cents by tick, clamped to ±4800, or null when absent.</summary>
    private Func<double, float>? SamplePitchLane(Channel channel)
    {
        // Only a lane not bound to a module instance and with param id "sample.pitch" counts.
        AutomationLane? lane = channel.AutomationLanes.FirstOrDefault(l => !l.ModuleInstanceId.HasValue && l.ParamId == "sample.pitch");
        if (lane == null || lane.Points.Count == 0)
        {
            return null;
        }

        int beatsPerBar = _beatsPerBar;
        // Ticks are converted to beats at 192 ticks per bar; e.g. tick 96 with 4 beats per bar
        // samples beat 2.0. The cursor restarts on each call.
        return tick =>
        {
            int cursor = 0;
            return Math.Clamp(AutomationLaneSampling.SampleAt(lane, tick * beatsPerBar / 192d, ref cursor), -4800f, 4800f);
        };
    }

    private bool TryGetSampleEntry(Guid entryId, out short[] left, out short[] right, out int sampleRate)
    {
        // Entries are matched by id and the match's index addresses the wave bank; a miss returns
        // empty arrays and the song's rate.
        var entries = _song.WaveBank.Entries;
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Id == entryId)
            {
                return _graphServices.WaveBank.TryGetSample(i, out left, out right, out sampleRate);
            }
        }

        left = right = Array.Empty<short>();
        sampleRate = _sampleRate;
        return false;
    }

    private bool TryGetSampleEntryBuffer(Guid entryId, out PcmBuffer audio, out int sampleRate)
    {
        var entries = _song.WaveBank.Entries;
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].Id == entryId)
            {
                return _graphServices.WaveBank.TryGetBuffer(i, out audio, out sampleRate);
            }
        }

        audio = PcmBuffer.Empty;
        sampleRate = _sampleRate;
        return false;
    }

    private List<LoopClip> SampleClipsInBar(ChannelState ch, int bar)
    {
        _sampleClipScratch.Clear();
        // A bar spans 192 ticks; a clip is kept if it starts before the bar ends and ends after it
        // starts. The scratch list is reused, so the result is overwritten by the next call.
        long barStart = bar * 192L;
        long barEnd = barStart + 192L;
        foreach (LoopClip clip in ch.SampleClips)
        {
            if (ClipPlacementMath.EffectiveStartTick(clip) < barEnd && ClipPlacementMath.EffectiveEndTick(clip) > barStart)
            {
                _sampleClipScratch.Add(clip);
            }
        }
        return _sampleClipScratch;
    }

    private bool RenderSampleBar(ChannelState ch, int bar)
    {
        // Per-bar sample state is reset first; with no clips and no sounding voices the bar has no
        // sample audio.
        ch.SampleWorkMode = SampleWork.None;
        ch.SampleWorkDone = 0;
        ch.SampleExternalGraph = null;
        if (ch.SampleClips.Count == 0 && !(ch.SampleVoices?.HasVoices ?? false))
        {
            return false;
        }

        ch.SampleVoices ??= new SampleClipBarRenderer(_sampleRate, _barFrames);
        ch.SampleL ??= new short[_barFrames];
        ch.SampleR ??= new short[_barFrames];
        return ch.SampleVoices.BeginBar(SampleClipsInBar(ch, bar), bar, SampleContext(ch), ch.SampleL, ch.SampleR, false);
    }

    /// <summary>Brings the channel's work buffers up to <paramref name="to"/> with its sample voices copied or added in.</summary>
    private void EnsureSampleWork(ChannelState ch, int to)
    {
        // In None mode voices still advance to to, but nothing reaches the work buffers.
        if (ch.SampleWorkMode == SampleWork.None)
        {
            ch.SampleVoices?.Ensure(to);
            return;
        }

        // Work is done only past SampleWorkDone, clamped to the bar; e.g. done 1000 and to 1500
        // process frames 1000 to 1499.
        int end = Math.Min(Math.Max(to, 0), _barFrames);
        if (end <= ch.SampleWorkDone)
        {
            return;
        }

        ch.SampleVoices.Ensure(end);
        short[] workL = ch.L.Work;
        short[] workR = ch.R.Work;
        short[] sampleL = ch.SampleL;
        short[] sampleR = ch.SampleR;
        int start = ch.SampleWorkDone;
        if (ch.SampleWorkMode == SampleWork.Copy)
        {
            Array.Copy(sampleL, start, workL, start, end - start);
            Array.Copy(sampleR, start, workR, start, end - start);
        }
        else
        {
            // Add mode sums with saturation, e.g. 30000 + 5000 gives 32767.
            for (int i = start; i < end; i++)
            {
                workL[i] = Saturate16(workL[i] + sampleL[i]);
                workR[i] = Saturate16(workR[i] + sampleR[i]);
            }
        }

        ch.SampleWorkDone = end;
        // A registered external graph receives only the newly written span.
        ch.SampleExternalGraph?.SetExternalAudioInputSpan(workL, workR, start, end);
    }

    private void FeedExternalFromWork(ChannelState ch, ChannelModuleGraph graph)
    {
        // While sample work is still pending the graph is registered so EnsureSampleWork feeds it
        // span by span; otherwise it gets the full work buffers now.
        if (ch.SampleWorkMode != SampleWork.None && ch.SampleWorkDone < _barFrames)
        {
            ch.SampleExternalGraph = graph;
            return;
        }
        graph.SetExternalAudioInput(ch.L.Work, ch.R.Work);
    }

    private static void AddSamplesIntoWork(ChannelState ch)
    {
        ch.SampleWorkMode = SampleWork.Add;
        ch.SampleWorkDone = 0;
    }

    private static short Saturate16(int v)
    {
        if (v > short.MaxValue)
        {
            return short.MaxValue;
        }
        if (v < short.MinValue)
        {
            return short.MinValue;
        }
        return (short)v;
    }

    private void ApplySampleNrtLane(ChannelState ch, int bar)
    {
        TfxLane? lane = TfxLaneMath.Find(ch.Channel, TfxPlacement.Nrt);
        if (lane != null && lane.Regions.Count > 0)
        {
            ApplyChannelNrtLane(ch, lane, bar);
        }
    }

    /// <summary>Opens a bar for a channel without an instrument: its sample clips feed its own input graph, if any.</summary>
    private void BeginNoInstrumentSampleBar(ChannelState ch, int bar, bool samples)
    {
        // Side-chain state resets each bar; the channel is active only when it has samples or an
        // active input graph and isn't muted by the tree.
        ResetSideChainBarState(ch);
        ch.UseDownstreamGraphThisBar = false;
        ch.UseMergedBarThisBar = false;
        bool graphActive = ch.SampleInputGraph?.IsActive ?? false;
        ch.BarActive = (samples || graphActive) && !ch.MutedByTree;
        if (!ch.BarActive)
        {
            return;
        }

        ch.Vertices = _defaultVertices;
        ch.LoopPresent = true;
        // Sample work is set up before the NRT lane runs on the channel.
        CopySamplesToWork(ch, samples);
        ApplySampleNrtLane(ch, bar);
        // With a chain, the samples feed the sample input graph; with none, the bar plays cached
        // PCM only.
        if (ch.Channel.Chain.Count > 0)
        {
            ch.SampleInputGraph ??= NewSampleInputGraph(ch.Channel, _barFrames);
            if (ch.SampleInputGraph.HasLookaheadPipeline)
            {
                ch.SampleInputGraph.LookaheadHost = ch.SampleLookaheadHost ??= new SampleLookaheadHost(this, ch);
            }
            ch.SampleInputGraph.BeginBar(bar, null, null);
            FeedExternalFromWork(ch, ch.SampleInputGraph);
            ch.UseSampleGraphThisBar = true;
            ch.UseCachedPcmOnlyThisBar = false;
        }
        else
        {
            ch.UseCachedPcmOnlyThisBar = true;
        }

        BeginBarSide(ch, ch.L);
        BeginBarSide(ch, ch.R);
    }

    /// <summary>Opens a bar for an instrument channel that only plays sample clips, through its downstream chain.</summary>
    private void BeginInstrumentSampleOnlyBar(ChannelState ch, int bar)
    {
        ch.Vertices = _defaultVertices;
        ch.LoopPresent = true;
        ch.UseMergedBarThisBar = false;
        CopySamplesToWork(ch, true);
        ApplySampleNrtLane(ch, bar);

        // A null result leaves the field null, so the chain and live-TFX test runs again at the
        // next bar.
        ch.DownstreamGraph ??= ch.Channel.Chain.Count > 1 || HasLiveTfx(ch.Channel)
            ? new ChannelModuleGraph(ch.Channel, _sampleRate, _barFrames, _song.ModuleDefinitions, _graphServices, false, true, null, false, false, false, null, _beatsPerBar, 0, null, LookaheadMode.Latent, null, null)
            : null;
        bool downstream = ch.DownstreamGraph != null;
        ch.UseDownstreamGraphThisBar = downstream;
        ch.UseCachedPcmOnlyThisBar = !downstream;
        ch.LastBarUsedCachedPcm = true;
        if (downstream)
        {
            ch.DownstreamGraph.BeginBar(bar, null, null);
            FeedExternalFromWork(ch, ch.DownstreamGraph);
        }

        BeginBarSide(ch, ch.L);
        BeginBarSide(ch, ch.R);
    }

    /// <summary>Opens a split bar: the generator renders the notes, sample clips join after it, then the rest of the chain.</summary>
    private void BeginSplitBar(ChannelState ch, int bar, Pattern pattern, LoopClip patternClip, IReadOnlyList<MergedNoteSource>? sharedClips = null, bool withSamples = true)
    {
        EnsureGeneratorGraph(ch);
        PrepareGeneratorHost(ch, GraphHost.Split, bar);
        if (sharedClips != null)
        {
            // Shared clips, when given, replace the single pattern and clip as the generator's
            // note source.
            ch.GeneratorGraph.BeginBarClips(bar, sharedClips);
        }
        else
        {
            ch.GeneratorGraph.BeginBar(bar, pattern, patternClip);
        }

        ch.DownstreamGraph ??= ch.Channel.Chain.Count > 1 || HasLiveTfx(ch.Channel)
            ? new ChannelModuleGraph(ch.Channel, _sampleRate, _barFrames, _song.ModuleDefinitions, _graphServices, false, true, null, false, false, false, null, _beatsPerBar, 0, null, LookaheadMode.Latent, null, null)
            : null;
        ch.DownstreamGraph?.BeginBar(bar, null, null);
        ch.UseSplitThisBar = true;
        ch.SplitHasSamples = withSamples;
        // A null patternClip leaves LiveSplitClipId null.
        ch.LiveSplitClipId = patternClip?.Id;
        ch.UseDownstreamGraphThisBar = false;
        ch.UseCachedPcmOnlyThisBar = false;
        ch.UseMergedBarThisBar = false;
    }

    private void EnsureGeneratorGraph(ChannelState ch)
    {
        ch.GeneratorGraph ??= new ChannelModuleGraph(ch.Channel, _sampleRate, _barFrames, _song.ModuleDefinitions, _graphServices, true, false, null, false, false, false, null, _beatsPerBar, 0, null, LookaheadMode.Latent, null, null);
    }

    private void RenderSplitSpan(ChannelState ch, int from, int to, short[] keyL, short[] keyR, float keyFader)
    {
        ch.GeneratorGraph.RenderSpan(from, to, ch.L.Work, ch.R.Work, keyL, keyR, keyFader);
        // The crossfade covers only the part of this span inside the first XfadeInFrames frames.
        if (ch.XfadeInFrames > 0 && from < ch.XfadeInFrames)
        {
            CrossFade(ch.XfadeL, ch.XfadeR, ch.L.Work, ch.R.Work, from, Math.Min(to, ch.XfadeInFrames), ch.XfadeInFrames, true);
        }

        // Sample voices are added after the generator and before the downstream chain, with
        // saturation.
        if (ch.SplitHasSamples && ch.SampleVoices != null)
        {
            ch.SampleVoices.Ensure(to);
            short[] sampleL = ch.SampleL;
            short[] sampleR = ch.SampleR;
            for (int i = from; i < to; i++)
            {
                ch.L.Work[i] = Saturate16(ch.L.Work[i] + sampleL[i]);
                ch.R.Work[i] = Saturate16(ch.R.Work[i] + sampleR[i]);
            }
        }

        if (ch.DownstreamGraph != null)
        {
            // The downstream graph gets this span of work as input and renders back into the same
            // buffers.
            ch.DownstreamGraph.SetExternalAudioInputSpan(ch.L.Work, ch.R.Work, from, to);
            ch.DownstreamGraph.RenderSpan(from, to, ch.L.Work, ch.R.Work, keyL, keyR, keyFader);
        }
    }

    private void CopySamplesToWork(ChannelState ch, bool samples)
    {
        // Samples are copied lazily by EnsureSampleWork; without samples the work buffers start
        // the bar silent.
        if (samples)
        {
            ch.SampleWorkMode = SampleWork.Copy;
            ch.SampleWorkDone = 0;
            return;
        }
        Array.Clear(ch.L.Work, 0, _barFrames);
        Array.Clear(ch.R.Work, 0, _barFrames);
    }

    private static void ResetSideChainBarState(ChannelState ch)
    {
        ch.PeaksFrontier = 0;
        ch.ScPreviousPps = -1;
        ch.ScSideChain = 0f;
        ch.ScFader = 0f;
        ch.ScInverse = false;
    }

    private void ResetSampleVoices()
    {
        foreach (ChannelState ch in _channels)
        {
            ch.SampleVoices?.Reset();
        }
    }
}
