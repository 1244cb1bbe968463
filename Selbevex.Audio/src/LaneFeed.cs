namespace Selbevex.Audio;

/// <summary>One consumer's route out of a lane: the ring it reads and the bar-long buffers it reads into.</summary>
internal sealed class LaneFeed
{
    public Lane Lane = null!;
    public LaneRing Ring = null!;
    public short[] TempL = Array.Empty<short>();
    public short[] TempR = Array.Empty<short>();
}
