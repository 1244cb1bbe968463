namespace Selbevex.Core;

/// <summary>
/// One edit of a sample's timeline: frames <see cref="Start"/>..<see cref="End"/> replaced by
/// <see cref="InsertedFrames"/> new ones. <see cref="Delta"/> is how far later frames move.
/// </summary>
public readonly record struct SampleSplice(long Start, long End, long InsertedFrames)
{
    public long Delta => InsertedFrames - (End - Start);
}
