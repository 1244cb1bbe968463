/*
 * Frame position plus beat length; At120 sets half a second per beat.
 */
namespace Selbevex.Audio.Dsp;

public readonly record struct SongClock(long Frame, double FramesPerBeat)
{
    public static SongClock At120(int sampleRate) => new(0, sampleRate * 0.5);
}
