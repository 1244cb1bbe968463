/*
 * Renders one span of the current bar for every channel, then mixes, limits and masters the
 * result. RenderChannels walks `_channelRenderOrder` and either renders a channel at once or
 * queues it in `_parallelIx` for a shared worker pool. It flushes the queue before any channel
 * that cannot run beside it. RenderOneChannelSpanBody picks the graph for the span, renders into
 * the channel's L/R `Work` buffers, applies the per-side lane strip, side-chain ducking, peak
 * tracking and group and send contributions. MixSpan and RenderMasterSpan combine the channels
 * into the output. Lane-bar state, interpolation state and the master input ring are kept in
 * fields and carried across spans.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Selbevex.Core;

namespace Selbevex.Audio
{
    public sealed partial class NaiveSongRenderer
    {
        /// <summary>
        /// Renders frames `from` to `to` of every channel and keeps the order of
        /// `_channelRenderOrder` wherever one channel can read another's buffers.
        /// </summary>
        private void RenderChannels(int from, int to)
        {
            // With parallel rendering off, or in lane mode, every channel is rendered in order on
            // the calling thread with probes on.
            if (!ParallelChannels.Enabled || _laneMode != null)
            {
                foreach (int ix in _channelRenderOrder)
                    RenderOneChannelSpan(ix, from, to, true);
                return;
            }
            // The list and the delegate are allocated once and reused. The span bounds go into
            // fields because the pool body receives only a slot index.
            if (_parallelIx == null)
                _parallelIx = new List<int>(_channels.Length);
            _parallelIx.Clear();
            _parallelFrom = from;
            _parallelTo = to;
            if (_parallelBody == null)
                _parallelBody = RunParallelChannel;
            bool ranParallel = false;
            foreach (int ix in _channelRenderOrder)
            {
                var ch = _channels[ix];
                // An inactive channel only clears its whole-bar flag at frame 0 and returns, so it
                // is rendered inline without flushing the queue.
                if (!ch.BarActive)
                {
                    RenderOneChannelSpan(ix, from, to, true);
                }
                else if (!ParallelEligible(ch) || DependsOnBatch(ch))
                {
                    // Flushing first makes every channel queued before this one finish its span
                    // before this channel renders.
                    ranParallel |= FlushChannelBatch();
                    RenderOneChannelSpan(ix, from, to, true);
                    ParallelChannels.ChannelSpansSerial++;
                }
                else
                {
                    _parallelIx.Add(ix);
                }
            }
            // Channels still queued at the end of the order are flushed here.
            ranParallel |= FlushChannelBatch();
            // A span counts as parallel if at least one batch of two or more channels went through
            // the pool; otherwise it counts as serial.
            if (ranParallel)
            {
                ParallelChannels.SpansParallel++;
                return;
            }
            ParallelChannels.SpansSerial++;
        }

        /// <summary>
        /// True when the channel's key source or side-chain source is queued in the current batch.
        /// The channel then forces a flush, so its source is rendered before it. The check is by
        /// reference.
        /// </summary>
        private bool DependsOnBatch(ChannelState ch)
        {
            if (ch.KeySource == null && ch.ScSource == null)
                return false;
            foreach (int ix in _parallelIx)
            {
                var queued = _channels[ix];
                if (ReferenceEquals(queued, ch.KeySource) || ReferenceEquals(queued, ch.ScSource))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the pool actually ran. A batch of one is rendered on the calling
        /// thread with probes on and counts as a serial channel span.
        /// </summary>
        private bool FlushChannelBatch()
        {
            int count = _parallelIx.Count;
            if (count == 0)
                return false;
            if (count == 1)
            {
                RenderOneChannelSpan(_parallelIx[0], _parallelFrom, _parallelTo, true);
                ParallelChannels.ChannelSpansSerial++;
                _parallelIx.Clear();
                return false;
            }
            // The pool is fetched lazily from the shared pool, sized by the resolved worker count.
            if (_pool == null)
                _pool = ChannelRenderPool.Shared(ParallelChannels.ResolveWorkers());
            ParallelChannels.ChannelSpansParallel += count;
            // Workers look up `_parallelIx` by slot, so the list is cleared only after `Run`.
            _pool.Run(_parallelBody, count);
            _parallelIx.Clear();
            return true;
        }

        /// <summary>
        /// Pool body: maps a slot to its queued channel index and renders the stored span with
        /// probes off.
        /// </summary>
        private void RunParallelChannel(int slot)
        {
            RenderOneChannelSpan(_parallelIx[slot], _parallelFrom, _parallelTo, false);
        }

        /// <summary>
        /// Excludes every case in which RenderOneChannelSpanBody would replay, mix group input,
        /// contribute to a group parent or sends, or take a split, merged, cached, downstream or
        /// sample-graph path. It also excludes channels listed as group or key feeds and channels
        /// without a main graph. Reads of key or side-chain sources are handled separately by
        /// DependsOnBatch.
        /// </summary>
        private bool ParallelEligible(ChannelState ch)
        {
            return ch.BarActive
                && ch.Replay == null
                && !_groupFeeds.ContainsKey(ch.Channel.Id)
                && !_keyFeeds.ContainsKey(ch.Channel.Id)
                && !ch.HasAudioInputs
                && ch.GroupParent == null
                && ch.SendsOut.Count == 0
                && ch.SampleWorkMode == default
                && !ch.UseSplitThisBar
                && !ch.UseMergedBarThisBar
                && !ch.UseCachedPcmOnlyThisBar
                && !ch.UseDownstreamGraphThisBar
                && !ch.UseSampleGraphThisBar
                && ch.Graph != null;
        }

        /// <summary>
        /// Fires the probe only when probes are requested and a handler is set.
        /// </summary>
        private static void ChannelProbeBegin(bool probes, string tag)
        {
            if (probes)
                AudioProbe.Begin?.Invoke(tag);
        }

        private static void ChannelProbeEnd(bool probes, string tag)
        {
            if (probes)
                AudioProbe.End?.Invoke(tag);
        }

        /// <summary>
        /// Runs the body inside the channel-bar tap stream. The previous tap state is restored even
        /// if rendering throws.
        /// </summary>
        private void RenderOneChannelSpan(int ix, int from, int to, bool probes)
        {
            var savedTaps = AudioTaps.Current;
            EnterTapStream(_tapChannelBar);
            try
            {
                RenderOneChannelSpanBody(ix, from, to, probes);
            }
            finally
            {
                AudioTaps.Restore(savedTaps);
            }
        }

        /// <summary>
        /// When taps are not live, taps are switched off instead of entering a stream.
        /// </summary>
        private void EnterTapStream(long barStream)
        {
            if (_tapsLive)
            {
                AudioTaps.EnterStream(barStream);
                return;
            }
            AudioTaps.EnterOff();
        }

        private void RenderOneChannelSpanBody(int ix, int from, int to, bool probes)
        {
            var ch = _channels[ix];
            // The first span of a bar clears the whole-bar flag, even for an inactive channel, so
            // a bar rendered ahead last time does not suppress rendering now.
            if (from == 0)
                ch.BarRenderedWhole = false;
            if (!ch.BarActive)
                return;
            // A replayed channel takes only ReplaySpan and skips the graph, strip, peaks and
            // contributions.
            if (ch.Replay != null)
            {
                ReplaySpan(ch, from, to);
                return;
            }
            // The warm generator renders only the part of the span past `WarmFrom`. For example,
            // `WarmFrom` 1000 and a span of 512..1536 renders frames 1000..1536.
            if (ch.WarmThisBar && to > ch.WarmFrom)
                ch.GeneratorGraph.RenderSpan(Math.Max(from, ch.WarmFrom), to, ch.WarmL, ch.WarmR, null, null, 1f);
            if (ch.SampleVoices != null)
                EnsureSampleWork(ch, to);

            short[] keyL = null;
            short[] keyR = null;
            float keyGain = 1f;
            var keySource = ch.KeySource;
            // A key source that is active for this bar supplies its processed `Work` buffers and
            // its mixer level divided by `StaticVolumeBoost`. Otherwise the key buffers stay null
            // and the key gain stays 1.
            if (keySource != null && keySource.BarActive)
            {
                keyL = keySource.L.Work;
                keyR = keySource.R.Work;
                keyGain = keySource.MixerMod / StaticVolumeBoost;
            }

            // The mid-bar swap is attempted only when the channel allows it and a swap is pending;
            // `&&` short-circuits TrySwapMidBar otherwise.
            bool swapped = ch.MidBarSwap && ch.GraphSwapPending && TrySwapMidBar(ch, from, to, keyL, keyR, keyGain);
            // Cached-PCM-only and split bars render no graph here. Otherwise the precedence is the
            // sample-input graph, then the downstream graph, then the main graph.
            ChannelModuleGraph graph = ch.UseCachedPcmOnlyThisBar || ch.UseSplitThisBar
                ? null
                : ch.UseSampleGraphThisBar
                    ? ch.SampleInputGraph
                    : ch.UseDownstreamGraphThisBar ? ch.DownstreamGraph : ch.Graph;
            // A timestamp is taken only while profiling. The elapsed ticks are added to this
            // channel's cost slot.
            long started = AudioCostProfiler.Enabled ? Stopwatch.GetTimestamp() : 0L;

            // A merged bar replaces graph rendering and group-input handling. It then runs the
            // same strip, side-chain, peak and contribution steps as the main path and returns
            // early.
            if (ch.UseMergedBarThisBar)
            {
                ChannelProbeBegin(probes, "Audio.ChannelGraph");
                RenderMergedBarSpan(ch, from, to);
                ChannelProbeEnd(probes, "Audio.ChannelGraph");
                ChannelProbeBegin(probes, "Audio.ChannelStrip");
                ProcessSideSpan(ch, ch.L, from, to);
                ProcessSideSpan(ch, ch.R, from, to);
                ChannelProbeEnd(probes, "Audio.ChannelStrip");
                if (ch.NeedsSideChain)
                    ProcessSideChainSpan(ch, from, to);
                if (AudioCostProfiler.Enabled)
                    _channelCostTicks[ix] += Stopwatch.GetTimestamp() - started;
                if (ch.IsScSource)
                    UpdatePeaks(ch, to);
                if (ch.GroupParent != null)
                    ContributeToGroupParent(ch, from, to);
                if (ch.SendsOut.Count > 0)
                    ContributeSends(ch, from, to);
                return;
            }

            bool mixGroupAfterGraph = false;
            // Group audio enters at one of three points: as external graph input, mixed into
            // `Work` before a downstream graph renders, or mixed in after the graph and before the
            // strip.
            if (ch.HasAudioInputs)
            {
                var ownGraph = ch.Graph;
                if (ch.GroupInL != null && ownGraph != null && ownGraph.AcceptsGroupInput
                    && !ch.UseDownstreamGraphThisBar && !ch.UseCachedPcmOnlyThisBar)
                {
                    // The group input is filled for this span and handed to the main graph as
                    // external audio.
                    FillGroupInput(ch, from, to);
                    ch.Graph.SetExternalAudioInputSpan(ch.GroupInL, ch.GroupInR, from, to);
                }
                else if (ch.UseDownstreamGraphThisBar)
                {
                    MixGroupIntoWork(ch, from, to);
                }
                else
                {
                    mixGroupAfterGraph = true;
                }
            }

            ChannelProbeBegin(probes, "Audio.ChannelGraph");
            // Split bars render through RenderSplitSpan.
            if (ch.UseSplitThisBar)
            {
                RenderSplitSpan(ch, from, to, keyL, keyR, keyGain);
                // Bar-ahead outcomes are recorded only on the span starting at frame 0, so once
                // per channel per bar.
                if (BarAhead.Enabled && from == 0)
                    BarAhead.Declined(BarAhead.Decline.Split);
            }
            else if (!ch.BarRenderedWhole)
            {
                if (graph != null && BarAheadEligible(ch, graph, keyL))
                {
                    if (from == 0)
                    {
                        // Bar-ahead rendering: the first span renders the full length of `Work` in
                        // one call and marks the bar as rendered whole.
                        graph.RenderSpan(0, ch.L.Work.Length, ch.L.Work, ch.R.Work, keyL, keyR, keyGain);
                        ch.BarRenderedWhole = true;
                        BarAhead.Served();
                    }
                    else
                    {
                        graph.RenderSpan(from, to, ch.L.Work, ch.R.Work, keyL, keyR, keyGain);
                    }
                }
                else
                {
                    // A null graph, as in cached-PCM-only bars, leaves `Work` as it is.
                    graph?.RenderSpan(from, to, ch.L.Work, ch.R.Work, keyL, keyR, keyGain);
                    if (graph != null && BarAhead.Enabled && from == 0)
                        BarAhead.Declined(WhyNotBarAhead(ch, graph, keyL));
                }
            }
            // The swap fade is applied after the new graph has written the span.
            if (swapped)
                ApplySwapFade(ch);
            ChannelProbeEnd(probes, "Audio.ChannelGraph");

            if (mixGroupAfterGraph)
                MixGroupIntoWork(ch, from, to);

            // Each side keeps its own SideDsp state, so L and R are processed independently.
            ChannelProbeBegin(probes, "Audio.ChannelStrip");
            ProcessSideSpan(ch, ch.L, from, to);
            ProcessSideSpan(ch, ch.R, from, to);
            ChannelProbeEnd(probes, "Audio.ChannelStrip");
            if (ch.NeedsSideChain)
            {
                ChannelProbeBegin(probes, "Audio.Sidechain");
                ProcessSideChainSpan(ch, from, to);
                ChannelProbeEnd(probes, "Audio.Sidechain");
            }
            if (AudioCostProfiler.Enabled)
                _channelCostTicks[ix] += Stopwatch.GetTimestamp() - started;
            // Channels that feed a side chain rebuild their peak table up to `to`, which dependent
            // channels read in ProcessSideChainSpan.
            if (ch.IsScSource)
                UpdatePeaks(ch, to);
            // Contributions run last, so group parents and send targets receive the processed
            // output.
            if (ch.GroupParent != null)
                ContributeToGroupParent(ch, from, to);
            if (ch.SendsOut.Count > 0)
                ContributeSends(ch, from, to);
        }

        /// <summary>
        /// Applies the master strip and an optional master chain to one span. It then writes
        /// interleaved float stereo into `buffer`, starting at frame `outFrames`, and folds the
        /// span's peaks into the master peak slots.
        /// </summary>
        private void RenderMasterSpan(int from, int to, float[] buffer, int outFrames, float limiterGain)
        {
            long started = AudioCostProfiler.Enabled ? Stopwatch.GetTimestamp() : 0L;
            AudioProbe.Begin?.Invoke("Audio.MasterStrip");
            ProcessSideSpan(_master, _master.L, from, to);
            ProcessSideSpan(_master, _master.R, from, to);
            AudioProbe.End?.Invoke("Audio.MasterStrip");

            var masterGraph = _master.Graph;
            // The chain runs only when the master has a graph and both effect buffers exist. The
            // pre-chain strip output is captured to the input ring first and fed to the graph as
            // external input.
            if (masterGraph != null && _masterFxL != null && _masterFxR != null)
            {
                CaptureMasterInput(from, to);
                AudioProbe.Begin?.Invoke("Audio.MasterChain");
                masterGraph.SetExternalAudioInput(_master.L.Out, _master.R.Out);
                EnterTapStream(_tapMasterBar);
                masterGraph.RenderSpan(from, to, _masterFxL, _masterFxR, null, null, 1f);
                // After the chain, taps are switched off rather than restored to a prior state.
                AudioTaps.EnterOff();
                AudioProbe.End?.Invoke("Audio.MasterChain");
            }
            if (AudioCostProfiler.Enabled)
                _channelCostTicks[_channels.Length] += Stopwatch.GetTimestamp() - started;

            AudioProbe.Begin?.Invoke("Audio.FinalMixdown");
            short[] srcL = _master.Graph != null && _masterFxL != null ? _masterFxL : _master.L.Out;
            short[] srcR = _master.Graph != null && _masterFxR != null ? _masterFxR : _master.R.Out;
            // The passed limiter gain is used only when the staging equals the enum's default
            // value; any other staging uses 1.
            float gain = _limiterSettings.Staging == default(LegacyLimiterStaging) ? limiterGain : 1f;
            if (_leadRecording)
                RecordLeadFrames(srcL, srcR, from, to, gain);

            // Master peaks sit after the two slots per channel, at indices 2N and 2N+1. They are
            // raised by this span, never reset here.
            float peakL = _peakAccum[_channels.Length * 2];
            float peakR = _peakAccum[_channels.Length * 2 + 1];
            for (int i = from; i < to; i++)
            {
                int left = (int)(srcL[i] * gain * _masterMixer);
                int right = (int)(srcR[i] * gain * _masterMixer);
                // Frame i lands at interleaved index `(outFrames + i - from) * 2`. For example,
                // outFrames 256, from 1024 and i 1025 give index 514.
                int o = (outFrames + (i - from)) * 2;
                // Clamping to the short range and dividing by 32768 keeps each output sample
                // within -1..32767/32768.
                float l = ClampShort(left) / 32768f;
                float r = ClampShort(right) / 32768f;
                buffer[o] = l;
                buffer[o + 1] = r;
                if (l < 0f) l = -l;
                if (r < 0f) r = -r;
                if (l > peakL) peakL = l;
                if (r > peakR) peakR = r;
            }
            _peakAccum[_channels.Length * 2] = peakL;
            _peakAccum[_channels.Length * 2 + 1] = peakR;
            AudioProbe.End?.Invoke("Audio.FinalMixdown");
        }

        private static short ClampShort(int v)
        {
            if (v > 32767) return 32767;
            if (v < -32768) return -32768;
            return (short)v;
        }

        private void RefreshLimiterSettings()
        {
            // `_master` may be null; the null channel is then passed on to ReadFrom.
            _limiterSettings = LegacyLimiterModule.ReadFrom(_master?.Channel);
        }

        /// <summary>
        /// Sums every active top-level channel, meaning channels with no group parent, into
        /// `mixL`/`mixR` over two passes. The first pass measures the span's peak and adjusts
        /// `_limiter`; the second writes the gained and clamped mix.
        /// </summary>
        private void MixSpan(int from, int to, short[] mixL, short[] mixR)
        {
            float peak = 0f;
            for (int i = from; i < to; i++)
            {
                float sumL = 0f;
                float sumR = 0f;
                foreach (var ch in _channels)
                {
                    if (ch.BarActive && ch.GroupParent == null)
                    {
                        float vol = ch.ContribVol;
                        sumL += ch.L.Out[i] * vol * ch.PanL;
                        sumR += ch.R.Out[i] * vol * ch.PanR;
                    }
                }
                float abs = Math.Abs(sumL);
                if (abs > peak) peak = abs;
                abs = Math.Abs(sumR);
                if (abs > peak) peak = abs;
            }

            // The ceiling scales full scale by the settings' ceiling factor.
            float ceiling = 32767f * _limiterSettings.Ceiling;
            // The limiter drops in fixed steps until the peak fits, or until it reaches 0; this
            // runs in every staging mode. For example, with peak 40000, ceiling 32767 and step
            // 0.05, the limiter goes 1, 0.95, 0.9, 0.85, 0.8, stopping once 32000 fits.
            while (peak * _limiter > ceiling && _limiter > 0f)
            {
                _limiter -= _limiterDown * _limiterSettings.Down;
                if (_limiter < 0f)
                    _limiter = 0f;
            }

            // With staging Off, the mix gain is 1 unless the peak exceeds full scale. It is then
            // scaled so the peak lands exactly on 32767; for example, a peak of 65534 gives 0.5.
            float mixGain = _limiterSettings.Staging == LegacyLimiterStaging.Off ? 1f : _limiter;
            if (_limiterSettings.Staging == LegacyLimiterStaging.Off && peak > 32767f)
                mixGain = 32767f / peak;

            // Each channel's term is truncated to int before summing, and the sum is clamped per
            // frame.
            for (int i = from; i < to; i++)
            {
                int left = 0;
                int right = 0;
                foreach (var ch in _channels)
                {
                    if (ch.BarActive && ch.GroupParent == null)
                    {
                        float vol = ch.ContribVol;
                        left += (int)(ch.L.Out[i] * mixGain * vol * ch.PanL);
                        right += (int)(ch.R.Out[i] * mixGain * vol * ch.PanR);
                    }
                }
                mixL[i] = ClampShort(left);
                mixR[i] = ClampShort(right);
            }

            // Without per-bar recovery, the limiter climbs back by one up-step per span, capped at
            // 1.
            if (!_limiterSettings.PerBarRecovery && _limiter < 1f)
                _limiter = Math.Min(1f, _limiter + _limiterUp * _limiterSettings.Up);
        }

        /// <summary>
        /// Retunes the side's low-pass and high-pass from the red (side 0) and blue (side 1)
        /// amounts. It returns a make-up gain that fades the filter out near fully closed. If both
        /// sides use the same kind, the blue side writes last.
        /// </summary>
        private void ConfigureFilters(ChannelState ch, SideDsp sd, float red, float blue, out float lowPassGain, out float highPassGain)
        {
            lowPassGain = 1f;
            highPassGain = 1f;
            for (int side = 0; side < 2; side++)
            {
                FilterKind kind = side == 0 ? ch.Channel.RedFilter : ch.Channel.BlueFilter;
                float amount = side == 0 ? red : blue;
                switch (kind)
                {
                    case FilterKind.LowPass:
                    {
                        float a = amount;
                        // The low-pass opening is 1 - a^5. For example, at 44100 Hz with amount
                        // 0.5 the opening is 0.96875, giving about 10682 Hz. Below an opening of
                        // 0.025 the gain falls linearly, to 0.5 at 0.0125.
                        double open = 1f - a * a * a * a * a;
                        if (open < 0.025f)
                            lowPassGain = (float)(open * 40);
                        if (open < 0.001f) open = 0.001f;
                        if (open > 0.99f) open = 0.99f;
                        double frequency = _sampleRate * 0.25 * open;
                        // The filter is retuned only when the target moves by more than 5 Hz, and
                        // Q is set to 2 when it is retuned.
                        if (Math.Abs(sd.Lp.Frequency - frequency) > 5)
                        {
                            if (sd.Lp.Q != 2)
                                sd.Lp.Q = 2;
                            sd.Lp.Frequency = frequency;
                        }
                        break;
                    }
                    case FilterKind.HighPass:
                    {
                        // The high-pass cut is amount^3, clamped, scaled by half the sample rate,
                        // then mapped to 0.75 + f/4. For example, at 44100 Hz with amount 0.5 the
                        // cut is 0.125, f is 2756.25 and the target is about 689.8 Hz.
                        float cut = amount * amount * amount;
                        float open = 1f - cut;
                        if (open < 0.025f)
                            highPassGain = open * 40f;
                        if (cut < 0.001f) cut = 0.001f;
                        if (cut > 0.99f) cut = 0.99f;
                        float frequency = (float)(_sampleRate * 0.5) * cut;
                        if (Math.Abs(sd.Hp.Frequency - (0.75f + frequency / 4f)) > 5)
                        {
                            if (sd.Hp.Q != 2)
                                sd.Hp.Q = 2;
                            sd.Hp.Frequency = 0.75f + frequency / 4f;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Appends the mono sum of the master strip output to the ring, scaled by about 1/65534.
        /// The average of the two sides thus lands in roughly -1..1.
        /// </summary>
        private void CaptureMasterInput(int from, int to)
        {
            short[] outL = _master.L.Out;
            short[] outR = _master.R.Out;
            for (int i = from; i < to && i < outL.Length && i < outR.Length; i++)
            {
                _masterInputRing[_masterInputWrite] = (outL[i] + outR[i]) * 1.5259255e-05f;
                // The mask wrap requires the ring length to be `MasterInputRingMask + 1`.
                _masterInputWrite = (_masterInputWrite + 1) & MasterInputRingMask;
            }
        }

        /// <summary>
        /// Copies the most recent `dest.Length` ring samples into `dest`, oldest first. It rejects
        /// null, empty or too-long destinations.
        /// </summary>
        public bool ReadMasterInput(float[] dest)
        {
            if (dest == null || dest.Length == 0 || dest.Length > MasterInputRingMask + 1)
                return false;
            // The start index is the write index minus the length, wrapped by the mask. For
            // example, write index 10 with length 4 reads entries 6..9.
            int start = (_masterInputWrite - dest.Length + MasterInputRingMask + 1) & MasterInputRingMask;
            for (int i = 0; i < dest.Length; i++)
                dest[i] = _masterInputRing[(start + i) & MasterInputRingMask];
            return true;
        }

        /// <summary>
        /// Applies one side's lane automation and effects to `Work` over the span. It leaves the
        /// leveled, pre-mixer sample in `Work` and the sample with the mixer applied in `Out`. Each
        /// bar has 512 lane points; the point values are cached in SideDsp across calls and are
        /// reloaded only when a frame crosses into a new point.
        /// </summary>
        private void ProcessSideSpan(ChannelState ch, SideDsp sd, int from, int to)
        {
            int barFrames = _barFrames;
            short[] work = sd.Work;
            short[] output = sd.Out;
            float mixer = ch.MixerMod;
            float[][] lanes = ch.Vertices.Lanes;
            // Non-master channels are halved before leveling; the master is not.
            float gain = ch.Channel.IsMaster ? 1f : 0.5f;

            // A neutral chain applies only the green volume lane.
            if (ch.Vertices.ChainNeutral)
            {
                float[] greenLane = lanes[0];
                for (int i = from; i < to; i++)
                {
                    // The lane position is 512 * i / barFrames. For example, with barFrames 1024
                    // and i 3, the position is 1.5, so the level is the midpoint of points 1 and
                    // 2.
                    float pos = 512f * ((float)i / (float)barFrames);
                    int pps = (int)pos;
                    float frac = pos - pps;
                    if (pps != sd.PreviousPps)
                    {
                        sd.PreviousPps = pps;
                        int current = Math.Min(pps, 511);
                        // Green values are scaled by `StaticVolumeBoost` and then cubed.
                        sd.PGreen = Logmanize(greenLane[current] * StaticVolumeBoost);
                        int next = pps + 1;
                        if (next > 511) next = 511;
                        sd.XGreen = Logmanize(greenLane[next] * StaticVolumeBoost);
                    }
                    float level = Lerp(sd.PGreen, sd.XGreen, frac);
                    short sample = (short)(work[i] * gain);
                    sample = (short)(sample * level);
                    work[i] = sample;
                    output[i] = (short)(sample * mixer);
                }
                return;
            }

            // Lanes are green (level), red and blue (filter amounts) and yellow (echo).
            float[] green = lanes[0];
            float[] redLane = lanes[1];
            float[] blueLane = lanes[2];
            float[] yellow = lanes[3];
            FilterKind redKind = ch.Channel.RedFilter;
            FilterKind blueKind = ch.Channel.BlueFilter;
            bool isMaster = ch.Channel.IsMaster;
            bool loopPresent = ch.LoopPresent;

            for (int i = from; i < to; i++)
            {
                int readIx = i;
                short sample = (short)(work[readIx] * gain);
                float pos = 512f * ((float)i / (float)barFrames);
                int pps = (int)pos;
                float frac = pos - pps;
                if (pps != sd.PreviousPps)
                {
                    sd.PreviousPps = pps;
                    int current = Math.Min(pps, 511);
                    sd.PGreen = Logmanize(green[current] * StaticVolumeBoost);
                    sd.PYellow = yellow[current];
                    // Red and blue amounts are 1 minus the cube of the lane value, so a lane value
                    // of 1 means no effect.
                    sd.PBlue = 1f - Logmanize(blueLane[current]);
                    sd.PRed = 1f - Logmanize(redLane[current]);
                    int next = pps + 1;
                    if (next > 511) next = 511;
                    sd.XGreen = Logmanize(green[next] * StaticVolumeBoost);
                    sd.XYellow = yellow[next];
                    sd.XBlue = 1f - Logmanize(blueLane[next]);
                    sd.XRed = 1f - Logmanize(redLane[next]);
                    // At the start of the bar, the smoothed red and blue snap to the lane instead
                    // of gliding on from last bar's values.
                    if (pps == 0)
                    {
                        sd.Blue = sd.PBlue;
                        sd.Red = sd.PRed;
                    }
                }
                float level = Lerp(sd.PGreen, sd.XGreen, frac);
                // Red and blue glide toward the interpolated lane value by `LerpSpeed` per frame;
                // level and echo follow the lane directly.
                sd.Red = Lerp(sd.Red, Lerp(sd.PRed, sd.XRed, frac), LerpSpeed);
                sd.Blue = Lerp(sd.Blue, Lerp(sd.PBlue, sd.XBlue, frac), LerpSpeed);
                float echo = Lerp(sd.PYellow, sd.XYellow, frac);

                if (loopPresent || echo > 0f || sd.Red > 0f || sd.Blue > 0f || pps == 0 || pps > 511 || isMaster)
                {
                    ConfigureFilters(ch, sd, sd.Red, sd.Blue, out float lowPassGain, out float highPassGain);
                    for (int side = 0; side < 2; side++)
                    {
                        FilterKind kind = side == 0 ? redKind : blueKind;
                        float amount = side == 0 ? sd.Red : sd.Blue;
                        // Downsample holds the sample at a multiple of `step = int(32 * amount)`.
                        // For example, amount 0.5 gives step 16, so frame 37 reads frame 32.
                        if (kind == FilterKind.Downsample)
                        {
                            int step = (int)(32f * amount);
                            if (step > 0)
                            {
                                readIx = i / step;
                                readIx *= step;
                            }
                        }
                    }
                    // The sample is re-read from the possibly held index before leveling.
                    sample = (short)(work[readIx] * gain);
                    sample = (short)(sample * level);
                    for (int side = 0; side < 2; side++)
                    {
                        FilterKind kind = side == 0 ? redKind : blueKind;
                        float amount = side == 0 ? sd.Red : sd.Blue;
                        // Effects apply red first, then blue, and only when that side's amount is
                        // positive.
                        if (amount > 0f)
                        {
                            switch (kind)
                            {
                                case FilterKind.LowPass:
                                    // The make-up gain is applied both before and after the
                                    // filter.
                                    sample = (short)(sd.Lp.Process(sample * lowPassGain) * lowPassGain);
                                    break;
                                case FilterKind.HighPass:
                                    sample = (short)(sd.Hp.Process(sample * highPassGain) * highPassGain);
                                    break;
                                case FilterKind.BitCrush:
                                {
                                    // Bit crush truncates toward zero to multiples of `crush *
                                    // 128`, with crush at least 1. For example, amount 0.25 gives
                                    // a step of 1024, so 3000 becomes 2048.
                                    int crush = (int)(32f * amount);
                                    if (crush == 0) crush++;
                                    sample = (short)(sample / (crush * 128));
                                    sample = (short)(sample * (crush * 128));
                                    break;
                                }
                                case FilterKind.Distortion:
                                {
                                    // Distortion clips at ±(1 - amount) of full scale, then
                                    // divides by (1 - amount) to restore the level. For example,
                                    // amount 0.5 clips at 16383/-16384 and then doubles.
                                    short high = (short)(32767f * (1f - amount));
                                    short low = (short)(-32768f * (1f - amount));
                                    if (sample > high) sample = high;
                                    if (sample < low) sample = low;
                                    sample = (short)(sample / (1f - amount));
                                    break;
                                }
                                case FilterKind.Reverb:
                                {
                                    float wet = 0f;
                                    int[] delays = sd.ReverbDelays;
                                    float[] damps = sd.ReverbDamps;
                                    for (int t = 0; t < delays.Length; t++)
                                    {
                                        short tap = 0;
                                        // Reverb taps that fall before the bar's start read the
                                        // previous bar's buffer when one exists, at `i - delay +
                                        // barFrames`; otherwise they contribute 0. Taps inside the
                                        // bar read `Work`, which already holds processed frames.
                                        int at = i - delays[t];
                                        if (at < 0)
                                        {
                                            if (sd.HasEchoPrev)
                                            {
                                                at += barFrames;
                                                if (at >= 0)
                                                    tap = sd.EchoPrev[at];
                                            }
                                        }
                                        else
                                        {
                                            tap = work[at];
                                        }
                                        wet += tap * damps[t];
                                    }
                                    sample += (short)(wet * amount);
                                    break;
                                }
                            }
                        }
                    }
                }

                if (echo > 0f)
                {
                    short delayed = 0;
                    // The echo is one tap `EchoLength` back, scaled by echo * 0.8, with the same
                    // previous-bar fallback. Because earlier frames of `Work` are already
                    // processed, echoes repeat.
                    int at = i - sd.EchoLength;
                    if (at < 0)
                    {
                        if (sd.HasEchoPrev)
                        {
                            at += barFrames;
                            if (at >= 0)
                                delayed = sd.EchoPrev[at];
                        }
                    }
                    else
                    {
                        delayed = work[at];
                    }
                    sample += (short)(delayed * echo * 0.8f);
                }
                work[i] = sample;
                output[i] = (short)(sample * mixer);
            }
        }

        /// <summary>
        /// Rebuilds the channel's per-segment absolute peaks of its right-side output, from the
        /// stored frontier up to `frontier`.
        /// </summary>
        private void UpdatePeaks(ChannelState ch, int frontier)
        {
            long barFrames = _barFrames;
            short[] source = ch.R.Out;
            short[] peaks = ch.Peaks;
            // A bar holds 4096 segments, on the grid ProcessSideChainSpan reads them by: frame f
            // lies in segment f * 4096 / barFrames. Processing restarts from the segment holding
            // the old frontier, so a segment that was only partly filled last time is recomputed.
            int first = (int)(ch.PeaksFrontier * 4096L / barFrames);
            // The last segment index is capped at `MasterInputRingMask`.
            int last = Math.Min((int)((frontier - 1) * 4096L / barFrames), MasterInputRingMask);
            for (int s = first; s <= last; s++)
            {
                // Segment s spans frames ceil(s * barFrames / 4096) up to ceil((s+1) * barFrames /
                // 4096). For example, with barFrames 8192, segment 3 covers frames 6 and 7. With
                // fewer than 4096 frames per bar, some segments are empty and get peak 0.
                int start = (int)((s * barFrames + 4095) / 4096);
                int end = Math.Min((int)(((s + 1) * barFrames + 4095) / 4096), frontier);
                int peak = 0;
                for (int i = start; i < end; i++)
                {
                    int v = source[i];
                    if (v < 0) v = -v;
                    if (v > peak) peak = v;
                }
                peaks[s] = (short)Math.Min(peak, 32767);
            }
            ch.PeaksFrontier = frontier;
        }

        /// <summary>
        /// Ducks this channel's output using the side-chain source's peak table. The amount comes
        /// from the blue lane by default, the red lane if red is SideChain, and either lane set to
        /// SideChainInverse sets the inverse flag.
        /// </summary>
        private void ProcessSideChainSpan(ChannelState ch, int from, int to)
        {
            if (!ch.BarActive)
                return;
            var source = ch.ScSource;
            bool sourceActive = source.BarActive;
            int barFrames = _barFrames;
            float[] redLane = ch.Vertices.Lanes[1];
            float[] blueLane = ch.Vertices.Lanes[2];
            FilterKind redKind = ch.Channel.RedFilter;
            FilterKind blueKind = ch.Channel.BlueFilter;
            short[] outL = ch.L.Out;
            short[] outR = ch.R.Out;
            short[] peaks = source.Peaks;
            for (int i = from; i < to; i++)
            {
                float t = (float)i / (float)barFrames;
                int pps = (int)(512f * t);
                if (pps != ch.ScPreviousPps)
                {
                    ch.ScPreviousPps = pps;
                    int current = Math.Min(pps, 511);
                    float blue = 1f - Logmanize(blueLane[current]);
                    float red = 1f - Logmanize(redLane[current]);
                    ch.ScSideChain = blue;
                    if (redKind == FilterKind.SideChain)
                        ch.ScSideChain = red;
                    if (blueKind == FilterKind.SideChainInverse)
                    {
                        ch.ScSideChain = blue;
                        ch.ScInverse = true;
                    }
                    if (redKind == FilterKind.SideChainInverse)
                    {
                        ch.ScSideChain = red;
                        ch.ScInverse = true;
                    }
                }
                // With an inactive source, the output passes through untouched.
                if (sourceActive)
                {
                    // Segments are read only at multiples of 4, a quarter of the table's
                    // resolution.
                    int seg = (int)(4096f * t);
                    seg -= seg % 4;
                    // The level is scaled by 6 and capped at 1, so a peak near one sixth of full
                    // scale already reads as full.
                    float level = peaks[seg] / 32767f * 6f;
                    if (level > 1f) level = 1f;
                    // The fader rises instantly and falls by 0.035% of the gap per frame.
                    if (level > ch.ScFader)
                        ch.ScFader = level;
                    else
                        ch.ScFader = Lerp(ch.ScFader, level, 0.00035f);
                    // Normally the gain is 1 - fader * amount, and the inverse mode uses fader *
                    // amount. For example, fader 1 and amount 0.5 halve the output.
                    float duck = ch.ScFader * ch.ScSideChain;
                    if (!ch.ScInverse)
                        duck = 1f - duck;
                    outR[i] = (short)(outR[i] * duck);
                    outL[i] = (short)(outL[i] * duck);
                }
            }
        }

        private static float Logmanize(float v) => v * v * v;

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Nearest-neighbour resample. Output i reads input floor(i / destLength * input.Length);
        /// for example, 4 inputs stretched to 8 give 0,0,1,1,2,2,3,3.
        /// </summary>
        public static short[] SimpleStretch(short[] input, int destLength)
        {
            var result = new short[destLength];
            for (int i = 0; i < destLength; i++)
            {
                int src = (int)((double)i / (double)destLength * input.Length);
                result[i] = input[src];
            }
            return result;
        }

        public long ReplayedChannelSpans { get; private set; }

        public bool IsLane => _laneMode != null;

        public int LaneCount
        {
            get
            {
                using var _g = EnterGate();
                return _lanes.Count;
            }
        }

        /// <summary>
        /// Counts lanes recursively: each lane plus all lanes nested in its renderer, under the
        /// gate.
        /// </summary>
        public int LaneCountDeep
        {
            get
            {
                using var _g = EnterGate();
                int total = 0;
                foreach (var lane in _lanes) total += 1 + lane.Renderer.LaneCountDeep;
                return total;
            }
        }

        /// <summary>
        /// Sums the prime counts of each lane and, recursively, of its renderer.
        /// </summary>
        public long LanePrimes
        {
            get
            {
                using var _g = EnterGate();
                long total = 0;
                foreach (var lane in _lanes) total += lane.Primes + lane.Renderer.LanePrimes;
                return total;
            }
        }

        /// <summary>
        /// Maps a frame of the current bar to a stream position measured from `_sigmaBase`.
        /// </summary>
        internal long SigmaOf(int frameInBar) => _tapChannelBar + frameInBar - _sigmaBase;

        /// <summary>
        /// A channel is skipped only in lane mode when its id is not in the lane's channel set.
        /// </summary>
        private bool LaneSkips(ChannelState ch)
            => _laneMode != null && !_laneMode.Channels.Contains(ch.Channel.Id);
        private bool LaneSkips(Channel channel)
            => _laneMode is { } lm && !lm.Channels.Contains(channel.Id);
        /// <summary>
        /// Requires lane mode, since `_laneMode` is used without a null check. It writes each
        /// channel's span into the key, group and replay rings registered for its id, at the span's
        /// stream position.
        /// </summary>
        private void CaptureLaneSpan(int from, int to)
        {
            var lm = _laneMode;
            long sigma = SigmaOf(from);
            foreach (var ch in _channels)
            {
                var channel = ch.Channel;
                var cid = channel.Id;
                if (lm.KeyRings.TryGetValue(cid, out var kr))
                    kr.Write(sigma, ch.L.Work, ch.R.Work, from, to, ch.BarActive, ch.MixerMod / StaticVolumeBoost);
                if (lm.GroupRings.TryGetValue(cid, out var gr) && ch.GroupAccumL != null)
                    gr.WriteClamped(sigma, ch.GroupAccumL, ch.GroupAccumR, from, to);
                if (lm.ReplayRings.TryGetValue(cid, out var rr))
                {
                    rr.Item1.Write(sigma, ch.L.Out, ch.R.Out, from, to, ch.BarActive, 1f);
                    rr.Item2?.Write(sigma, ch.L.Work, ch.R.Work, from, to, ch.BarActive, 1f);
                }
            }
            // Each run records its stream position, its absolute frame from song start and its
            // length. The queue keeps at most `BodyLiveCrossfadeFrames` runs, dropping the oldest.
            long bits = (long)_currentBar * _barFrames + from;
            lm.Runs.Enqueue((sigma, bits, to - from));
            while (lm.Runs.Count > BodyLiveCrossfadeFrames)
                lm.Runs.Dequeue();
            // The captured end only moves forward.
            lm.CapturedThrough = Math.Max(lm.CapturedThrough, sigma + (to - from));
        }
        /// <summary>
        /// A channel's static lead: the sum of its chain's module latencies, in frames.
        /// </summary>
        private int StaticLead(Channel channel)
        {
            int lead = 0;
            foreach (var d in channel.Chain)
                lead += LookaheadModules.DeviceLatencyFrames(d, _song.ModuleDefinitions, _sampleRate);
            return lead;
        }

        /// <summary>
        /// True only for module channels whose chain declares latency and for which
        /// LookaheadDecline gives no reason to decline.
        /// </summary>
        private bool CompensatesLookahead(Channel channel, bool groupInput)
        {
            return channel.IsModuleChannel()
                && LookaheadModules.ChainDeclaresLatency(channel, _song.ModuleDefinitions, _sampleRate)
                && LookaheadDecline(channel, groupInput) == null;
        }

        /// <summary>
        /// A channel's closure: itself plus every channel that reaches it by a
        /// render-time pull — group members, its key and side-chain sources, and
        /// every channel that sends to it.
        /// </summary>
        private HashSet<Guid> ClosureOf(Channel channel)
        {
            // The master is left out of the lookup, so it is never reached through a relation;
            // dangling ids are ignored.
            var byId = new Dictionary<Guid, Channel>();
            foreach (var c in _song.Channels)
                if (!c.IsMaster) byId[c.Id] = c;
            var seen = new HashSet<Guid>();
            var stack = new Stack<Channel>();
            stack.Push(channel);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                // Visited ids are skipped, so cycles among groups, sources and sends terminate.
                if (!seen.Add(current.Id)) continue;
                // Members are found by scanning every channel for a matching parent id.
                foreach (var c in byId.Values)
                {
                    if (c.ParentId == current.Id) stack.Push(c);
                }
                if (current.KeySourceChannelId is { } key && byId.TryGetValue(key, out var keyCh)) stack.Push(keyCh);
                if (current.SideChainSourceId is { } scKey && byId.TryGetValue(scKey, out var scHost)) stack.Push(scHost);
                // Senders are found by scanning every channel's sends for this channel as target.
                foreach (var c in byId.Values)
                {
                    foreach (var s in c.Sends)
                        if (s.TargetChannelId == current.Id) stack.Push(c);
                }
            }
            return seen;
        }
    }
}
