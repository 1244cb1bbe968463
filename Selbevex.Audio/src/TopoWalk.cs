namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>The state of a depth-first dependency walk over the channels: per channel 0 unvisited, 1 in
    /// progress, 2 done; each channel's index; and the order channels finished in.</summary>
    private struct TopoWalk
    {
        public byte[] state;
        public Dictionary<ChannelState, int> indexOf;
        public List<int> order;
    }
}
