/*
 * Places a recorded take on a 192-ticks-per-bar timeline, snapping its fractional start to a whole
 * tick and measuring the run of samples that follows.
 */
using System;

namespace Selbevex.Core;

/// Timeline placement for recorded mono takes.
public readonly record struct TakePlacement(
    int StartTick,
    int EndTick,
    long RegionStart,
    long RegionEnd,
    double RegionTicks)
{
    public static TakePlacement? For(RecordedTake take)
    {
        ArgumentNullException.ThrowIfNull(take);
        const int Ticks = 192;

        double samplesPerTick = take.BarFrames / (double)Ticks / take.EngineFramesPerSample;
        double startTick = take.StartTicks;
        double floorTick = Math.Floor(startTick);
        // An offset under one sample rounds down; otherwise the take starts at the next tick and
        // the samples before it are skipped, e.g. 500 samples per tick and start 10.3 give tick 11
        // with 350 samples skipped.
        int insertionTick = (startTick - floorTick) * samplesPerTick < 1.0
            ? (int)floorTick
            : (int)Math.Ceiling(startTick);
        long skippedSamples = Math.Max(
            0,
            (long)Math.Round((insertionTick - startTick) * samplesPerTick));
        long totalSamples = take.Samples.Count;
        if (totalSamples - skippedSamples < 1)
        {
            return null;
        }

        double regionTicks = (totalSamples - skippedSamples) / samplesPerTick;
        int endTick = insertionTick + Math.Max(
            1,
            (int)Math.Floor(regionTicks + 1e-9));
        return new TakePlacement(
            insertionTick,
            endTick,
            skippedSamples,
            totalSamples,
            regionTicks);
    }
}
