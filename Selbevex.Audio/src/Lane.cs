namespace Selbevex.Audio;

/// <summary>
/// A lookahead lane: a sub-renderer that runs <see cref="Lead"/> frames ahead of its owner for the channels a
/// compensating channel depends on, capturing their signals into its mode's rings for the owner to replay.
/// </summary>
internal sealed class Lane
{
    public int Lead;
    public NaiveSongRenderer Renderer = null!;
    public LaneMode Mode = null!;
    public bool Primed;
    public long Primes;

    /// <summary>The interleaved scratch the lane renders into: 4096 frames, the largest block it is asked for.</summary>
    public float[] Scratch = new float[2 * 4096];
}
