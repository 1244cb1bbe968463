/*
 * Names the transport's loop modes; LoopSong is simply another name for Song.
 */
namespace Selbevex.Core;

public enum TransportLoop
{
    Off = 0,
    Song = 1,
    Selection = 2,
    LoopSong = Song,
}
