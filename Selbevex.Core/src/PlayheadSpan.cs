namespace Selbevex.Core;

/// <summary>
/// A span of audio seen on two clocks: where the STREAM stands and where the SONG stands, with
/// the span's frame count. <see cref="BarFrames"/> is a bar length in frames used as a divisor.
/// </summary>
public readonly record struct PlayheadSpan(long StreamFrame, long SongFrame, int Frames, int BarFrames);
