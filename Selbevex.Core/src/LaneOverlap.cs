namespace Selbevex.Core;

/// <summary>
/// Two clips of the same note lane whose time ranges overlap, with the overlap's tick bounds.
/// </summary>
/// <param name="StartTick">Where the two clips' ranges start to intersect.</param>
/// <param name="EndTick">The exclusive end of the overlap.</param>
/// <param name="FirstChannel">The first clip's channel.</param>
/// <param name="FirstClip">The first clip.</param>
/// <param name="SecondChannel">The second clip's channel.</param>
/// <param name="SecondClip">The second clip.</param>
public sealed record LaneOverlap(int StartTick, int EndTick,
                                 Channel FirstChannel, LoopClip FirstClip,
                                 Channel SecondChannel, LoopClip SecondClip);
