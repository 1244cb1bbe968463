using Selbevex.Core;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>One resolved send: its target, the send, its level lane, whether solo lets it through, and the
    /// level it last played at with the lane cursors that found it.</summary>
    private sealed class SendRoute
    {
        public required ChannelState Target;
        public required ChannelSend Send;
        public AutomationLane? Lane;
        public float SoloGate = 1f;
        public float LiveLevel = float.NaN;
        public int PointCursor;
        public int RegionCursor;
    }
}
