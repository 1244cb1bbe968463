/*
 * Answers the ahead-running copy's transport questions (arming, stepping, whether the consumer
 * plays, sigma) by asking the owning renderer, and feeds the copy audio read from the renderer's
 * song window. FeedPre keeps two bar-length buffers, reads each span into scratch buffers from
 * index 0, then copies it to the span's offset in the bar buffers before handing them to the
 * graph. No key signal is ever offered, and wrap and restart notices do nothing.
 */
namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// The host of a compensating sample-input graph's ahead-running copy: it feeds the copy the channel's
    /// sample clips as rendered for the bars it reaches, on the renderer's transport.
    /// </summary>
    private sealed class SampleLookaheadHost(NaiveSongRenderer renderer, ChannelState channel) : ILookaheadHost
    {
        /// <summary>
        /// All four start empty, so the first FeedPre always allocates them at the bar length.
        /// </summary>
        private short[] _l = Array.Empty<short>(), _r = Array.Empty<short>(), _readL = Array.Empty<short>(), _readR = Array.Empty<short>();

        public void BeginBar(ChannelModuleGraph graph, int bar) => graph.BeginBar(bar, null, null);

        /// <summary>
        /// A bar counts as having clips when the renderer finds any sample clips for this channel
        /// in it.
        /// </summary>
        public bool BarHasClips(int bar) => renderer.SampleClipsInBar(channel, bar).Count > 0;

        public void Arm(long position, ref bool armed) => armed = renderer.LookaheadArmed(position);

        public LookaheadTransportStep Step(ref long position, ref bool armed, int span) => renderer.LookaheadStep(ref position, ref armed, span);

        public bool ConsumerArmed => renderer.Playing;

        public void FeedPre(ChannelModuleGraph pre, int from, int to, long sigma, long songFrame)
        {
            // The buffers are reallocated, and their earlier contents lost, whenever the
            // renderer's bar length differs, so a span from..to always fits.
            if (_l.Length != renderer._barFrames)
            {
                _l = new short[renderer._barFrames];
                _r = new short[renderer._barFrames];
                _readL = new short[renderer._barFrames];
                _readR = new short[renderer._barFrames];
            }
            // For example, from 256 and to 512 reads 256 frames into scratch indices 0..255, which
            // then land at bar indices 256..511.
            renderer.ReadWindowInto(channel.Channel.Id, songFrame, to - from, _readL, _readR);
            Array.Copy(_readL, 0, _l, from, to - from);
            Array.Copy(_readR, 0, _r, from, to - from);
            pre.SetExternalAudioInputSpan(_l, _r, from, to);
        }

        public bool TryKeyForPre(ChannelModuleGraph pre, int from, int to, long sigma, long songFrame,
            out short[] keyL, out short[] keyR, out float keyFader)
        {
            // The out values only satisfy the signature; returning false tells the caller no key
            // exists.
            keyL = keyR = null!;
            keyFader = 1f;
            return false;
        }

        public long ConsumerSigma(int frameInBar) => renderer.SigmaOf(frameInBar);

        public void PreWrapped(ChannelModuleGraph pre) { }

        public void PreRestarted(ChannelModuleGraph pre) { }
    }
}
