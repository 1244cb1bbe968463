using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// One rendered channel: its strip sides, its graphs (the full one, and the split, downstream, sample-input
    /// and merged ones a bar may use instead), its wiring to key, side-chain, group and send partners, its clips
    /// indexed by bar, and what the current bar renders.
    /// </summary>
    private sealed class ChannelState
    {
        public required Channel Channel;
        public required SideDsp L, R;
        public float MixerMod;
        public float PanL = 1f, PanR = 1f;
        /// <summary>The gains the channel's output reaches its mix (group parent or master) and its post-fader sends with.</summary>
        public float ContribVol = 1f, SendVol = 1f;

        public ChannelModuleGraph? Graph, GeneratorGraph, DownstreamGraph, SampleInputGraph, MergedGeneratorGraph, PendingGraph;
        public long GraphSignature;
        public int CompileGeneration;
        public bool CompileInFlight, InFlightAcceptsGroupInput, GraphSwapPending, MidBarSwap;
        public bool MergedBuildInFlight, DropMergedGraphsAtBarLine;
        public GraphHost? LastGeneratorHost;

        // What the current bar renders.
        public bool BarActive, BarRenderedWhole, LoopPresent, PlainBarThisBar;
        public bool UseSplitThisBar, UseMergedBarThisBar, UseCachedPcmOnlyThisBar, UseDownstreamGraphThisBar, UseSampleGraphThisBar;
        public bool LastBarUsedCachedPcm, SplitHasSamples;
        public Guid? LiveSplitClipId;
        public ClipVertices Vertices = null!;
        public bool MutedByTree, SoloedByTree;
        public Lane? Replay;

        // Wiring.
        public ChannelState? KeySource, ScSource, GroupParent;
        public bool IsScSource, NeedsSideChain, HasGroupChildren, HasSendInputs;
        public bool HasAudioInputs => HasGroupChildren || HasSendInputs;
        public readonly List<SendRoute> SendsOut = new();
        public int[]? GroupAccumL, GroupAccumR;
        public short[]? GroupInL, GroupInR;
        public short[]? MergedBodyL, MergedBodyR, MergedFeedL, MergedFeedR;

        // Side chain: the source's peaks and the ducked channel's state.
        public short[] Peaks = Array.Empty<short>();
        public int PeaksFrontier;
        public int ScPreviousPps = -1;
        public float ScSideChain, ScFader;
        public bool ScInverse;

        // Clips.
        public readonly Dictionary<int, LoopClip> ClipsByBar = new();
        public readonly Dictionary<int, List<LoopClip>> PatternClipsInBar = new();
        public readonly List<LoopClip> SampleClips = new();
        public readonly List<MergedNoteSource> BarClipSources = new();

        // Sample clips.
        public SampleClipBarRenderer? SampleVoices;
        public short[]? SampleL, SampleR;
        public SampleWork SampleWorkMode;
        public int SampleWorkDone;
        public ChannelModuleGraph? SampleExternalGraph;

        // Warm-up and cross-fade of a generator taking over from other audio.
        public bool WarmThisBar;
        public int WarmFrom;
        public short[] WarmL = Array.Empty<short>(), WarmR = Array.Empty<short>();
        public int XfadeInFrames, SwapFrom, SwapTo;
        public short[] XfadeL = Array.Empty<short>(), XfadeR = Array.Empty<short>();

        public ChannelLookaheadHost? LookaheadHost;
        public SampleLookaheadHost? SampleLookaheadHost;
    }
}
