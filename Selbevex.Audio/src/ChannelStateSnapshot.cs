namespace Selbevex.Audio;

/// <summary>
/// A channel graph's running state at one song frame (voices, envelopes, delay lines, filters),
/// taken by <see cref="ChannelModuleGraph.CaptureState"/> so the same bar can be rendered again.
/// </summary>
public sealed class ChannelStateSnapshot
{
    internal ChannelStateSnapshot(long frame, object state, long bytes)
    {
        Frame = frame;
        State = state;
        Bytes = bytes;
    }

    /// <summary>The song frame the state was taken at.</summary>
    public long Frame { get; }

    /// <summary>The memory the state holds, in bytes.</summary>
    public long Bytes { get; }

    internal object State { get; }
}
