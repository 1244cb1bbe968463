using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The graph side of an automation lane's trick regions: inside a region the lane's value is
/// swept by the region's LFO, centred on the drawn value, at the depth the region ramps through.
/// </summary>
public static class TrickPhase
{
    /// <summary>
    /// The offset the regions add at <paramref name="beat"/>: half the region's depth times the
    /// sine of its sweep phase, 0 outside every region. Where regions overlap the last one
    /// covering the beat wins. <paramref name="cursor"/> is the caller's region cursor, rewound
    /// when the beat moves back.
    /// </summary>
    public static float SampleRegions(List<TrickRegion> regions, ref int cursor, double beat)
    {
        if (regions.Count == 0) return 0f;
        if (cursor >= regions.Count || cursor < 0 || beat < regions[cursor].StartBeats) cursor = 0;
        while (cursor < regions.Count - 1 && regions[cursor].EndBeats <= beat) cursor++;
        for (var i = regions.Count - 1; i >= cursor; i--)
        {
            var region = regions[i];
            if (beat < region.StartBeats || beat >= region.EndBeats) continue;
            var phase = TrickLaneMath.Phase(region, beat);
            return 0.5f * TrickLaneMath.DepthAt(region, beat) * MathF.Sin(2f * MathF.PI * (float)phase);
        }
        return 0f;
    }
}
