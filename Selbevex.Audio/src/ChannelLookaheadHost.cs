namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// The host of a compensating channel graph's ahead-running copy: it opens the copy's bars from the
    /// channel's clips, runs it on the renderer's transport, and feeds it the group input and key its lane
    /// captured.
    /// </summary>
    private sealed class ChannelLookaheadHost(NaiveSongRenderer renderer, ChannelState channel) : ILookaheadHost
    {
        public void BeginBar(ChannelModuleGraph graph, int bar)
        {
            if (channel.PatternClipsInBar.TryGetValue(bar, out var clips))
                graph.BeginBarClips(bar, renderer.SourcesOf(clips));
            else if (channel.ClipsByBar.TryGetValue(bar, out var clip) && clip.PatternId is { } id
                     && renderer._patternsById.TryGetValue(id, out var pattern))
                graph.BeginBar(bar, pattern, clip);
            else
                graph.BeginBar(bar, null, null);
        }

        /// <summary>A bus hears its inputs in any bar, so it counts as having something to play.</summary>
        public bool BarHasClips(int bar) =>
            channel.HasAudioInputs || channel.ClipsByBar.ContainsKey(bar) || channel.PatternClipsInBar.ContainsKey(bar);

        public void Arm(long position, ref bool armed) => armed = renderer.LookaheadArmed(position);

        public LookaheadTransportStep Step(ref long position, ref bool armed, int span) => renderer.LookaheadStep(ref position, ref armed, span);

        public bool ConsumerArmed => renderer.Playing;

        /// <remarks>The copy's sigma is where its output plays; its input, the lead further on, is where the lane
        /// holds the song frame it renders.</remarks>
        public void FeedPre(ChannelModuleGraph pre, int from, int to, long sigma, long songFrame) =>
            renderer.LaneFeedGroup(channel, pre, from, to, sigma + Lead, songFrame);

        public bool TryKeyForPre(ChannelModuleGraph pre, int from, int to, long sigma, long songFrame,
            out short[] keyL, out short[] keyR, out float keyFader) =>
            renderer.LaneKeyFor(channel, pre, from, to, sigma + Lead, songFrame, out keyL, out keyR, out keyFader);

        private long Lead => channel.Graph?.LookaheadLeadFrames ?? 0;

        public long ConsumerSigma(int frameInBar) => renderer.SigmaOf(frameInBar);

        public void PreWrapped(ChannelModuleGraph pre) { }

        public void PreRestarted(ChannelModuleGraph pre) { }
    }
}
