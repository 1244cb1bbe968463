namespace Selbevex.Audio;

/// <summary>A finished master bar in the whole-bar out ring: where it starts in the ring stream, the song frame it
/// holds and its length.</summary>
internal struct OutBar
{
    public long Stream;
    public long SongFrame;
    public int Frames;
}
