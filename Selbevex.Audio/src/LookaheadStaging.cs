namespace Selbevex.Audio;

// The host side of the bar-by-bar look-ahead pre-pass run ahead of the play thread.
internal interface ILookaheadHost
{
    void BeginBar(ChannelModuleGraph graph, int bar);
    bool BarHasClips(int bar);
    void Arm(long position, ref bool armed);
    /// <summary>
    /// Position and armed are updated in place; the result says whether the transport continued,
    /// wrapped or stopped.
    /// </summary>
    LookaheadTransportStep Step(ref long position, ref bool armed, int span);
    bool ConsumerArmed { get; }
    void FeedPre(ChannelModuleGraph pre, int from, int to, long sigma, long songFrame);
    /// <summary>
    /// On false the key arrays and fader are not to be read.
    /// </summary>
    bool TryKeyForPre(ChannelModuleGraph pre, int from, int to, long sigma, long songFrame,
                      out short[] keyL, out short[] keyR, out float keyFader);
    long ConsumerSigma(int frameInBar);
    // Group boundaries the loop has crossed.
    void PreWrapped(ChannelModuleGraph pre);
    void PreRestarted(ChannelModuleGraph pre);
}

// What the transport did during one look-ahead step.
internal enum LookaheadTransportStep { Continue, Wrapped, Stopped }

// The note-lifecycle seam a tap implements: it receives the rendered audio of one voice, named by the
// note it plays.
public interface INoteVoiceTap
{
    // `count` is how many frames were rendered this pass, starting at `frameInBar`.
    void Voice(Guid noteId, short[] left, short[] right, int frameInBar, int count);
}
