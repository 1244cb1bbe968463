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

    /// <summary>
    /// Records a block of input whose first sample was heard at <paramref name="streamFrame"/> while
    /// the song was at <paramref name="songFrame"/>; each sample moves both on by Step. Samples before
    /// MinStreamFrame or outside the punch window are not kept, and a song position that does not
    /// follow on from the last (a loop jump or a seek) ends the take, so the next kept sample begins another.
    /// </summary>
    public void Record(ReadOnlySpan<float> samples, double streamFrame, double songFrame, int barFrames)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            double song = songFrame + i * Step;
            // expectedSong is NaN while no take runs, and NaN never compares. Within half a step still
            // follows on, so rounding in a fractional Step does not split a take.
            if (Math.Abs(song - expectedSong) >= Step / 2)
            {
                EndTake();
            }
            if (streamFrame + i * Step < MinStreamFrame || song < PunchStartFrame || song >= PunchEndFrame)
            {
                continue;
            }
            current ??= new RecordedTake { SongStartFrame = song, BarFrames = barFrames, EngineFramesPerSample = Step };
            current.Samples.Add(samples[i]);
            expectedSong = song + Step;
        }
    }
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
