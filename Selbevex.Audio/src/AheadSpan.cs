namespace Selbevex.Audio;

/// <summary>A span of the mix-ahead ring: where it starts in the ring stream, the song frame it holds, its length
/// and the limiter gain it was mixed at.</summary>
internal struct AheadSpan
{
    public long Stream;
    public long SongFrame;
    public int Frames;
    public float Limiter;
}
