using System;
using System.Collections.Generic;

namespace Selbevex.Core;

public sealed class RecordedTake
{
    public double SongStartFrame { get; init; }
    public int BarFrames { get; init; }
    public double EngineFramesPerSample { get; init; } = 1.0;
    /// <summary>
    /// A bar is 192 ticks, so SongStartFrame 144000 with BarFrames 96000 gives 288. A BarFrames of
    /// zero yields infinity or NaN, not an exception.
    /// </summary>
    public double StartTicks => SongStartFrame / BarFrames * 192.0;
    public double LengthTicks => Samples.Count * EngineFramesPerSample / BarFrames * 192.0;
    public List<float> Samples { get; } = [];
}

public sealed class TakeRecorder(double engineFramesPerSample)
{
    RecordedTake? current;
    readonly List<RecordedTake> takes = [];
    double expectedSong = double.NaN;

    public int MinTakeSamples { get; set; } = 2048;
    public double Step { get; } = engineFramesPerSample > 0
        ? engineFramesPerSample
        : throw new ArgumentOutOfRangeException(nameof(engineFramesPerSample));
    public double MinStreamFrame { get; set; }
    public double? PunchStartFrame { get; set; }
    public double? PunchEndFrame { get; set; }
    public IReadOnlyList<RecordedTake> Takes => takes;
    public RecordedTake? Current => current;
    public IReadOnlyList<RecordedTake> Finish()
    {
        EndTake();
        return takes;
    }

    void EndTake()
    {
        // Takes shorter than MinTakeSamples are dropped, but the state resets either way, so a
        // second Finish adds nothing.
        if (current is not null && current.Samples.Count >= MinTakeSamples)
        {
            takes.Add(current);
        }
        current = null;
        expectedSong = double.NaN;
    }
}
