using System;
using System.Linq;

namespace Selbevex.Audio;

/// <summary>
/// MNTS 5.0 as an <see cref="IRegionStretcher"/>: a single engine instance over the looped region, with onsets
/// detected once over the region and repeated by the loop.
/// </summary>
internal sealed class Mnts5RegionStretcher : IRegionStretcher
{
    private readonly Mnts5Engine<LoopedRegionSource> _engine;

    public Mnts5RegionStretcher(in LoopedRegionSource left, in LoopedRegionSource right, int sampleRate,
        double startPosition)
    {
        // Onsets are found once here and repeated every lap by the looped onset source.
        int length = left.Length;
        _engine = new Mnts5Engine<LoopedRegionSource>(in left, in right, formantCompensation: false,
            new Mnts5LoopedOnsets(LapOnsets(in left, in right, length, sampleRate), length),
            new Mnts5Params(sampleRate, 36, 6, 24, 30, 11.5, 11.5, 0), startPosition);
    }

    public void Render(double timeRate, double readRate, Span<float> left, Span<float> right)
        => _engine.Render(left, right, timeRate, readRate);

    /// <summary>
    /// Onsets of [0,length): the source is read from a negative offset to warm up the detector and past the end to
    /// flush its windows.
    /// </summary>
    internal static long[] LapOnsets<TSource>(in TSource left, in TSource right, int length, int sampleRate,
        double sensitivity = 1.5) where TSource : struct, IResampleSource
    {
        // An empty region has no onsets.
        if (length <= 0) return [];
        var detector = new Mnts5OnsetDetector(sampleRate, sensitivity);
        // Warm-up is at most half a second and never longer than the region, so a short loop is
        // not read more than one lap back.
        int warm = Math.Min(length, sampleRate / 2);
        // The tail flushes one window plus two hops so onsets near the region's end are still
        // reported.
        int tail = detector.Window + 2 * detector.Hop + 64;
        int count = warm + length + tail;
        var l = new float[count];
        var r = new float[count];
        // The sources are copied to locals because Read is called on an in parameter.
        var lSource = left;
        lSource.Read(-warm, l);
        var rSource = right;
        rSource.Read(-warm, r);
        for (int i = 0; i < count; i++)
            detector.Feed(0.5f * (l[i] + r[i]));
        // Only onsets inside the region, relative to its start.
        return detector.Onsets.Where(o => o >= warm && o < warm + length).Select(o => o - warm).ToArray();
    }
}
