/*
 * Builds one hybrid engine over a single loop of a region. It reads the region once with HPSS
 * context on both sides and takes the vocoder part. It gates that part around onsets found over
 * the loop, wrapping at the ends. The percussive part is the region minus the gated part, so the
 * two sum to the region. Both parts become looped sources for Mnts5Hybrid, and Render forwards to
 * it.
 */
using System;
using System.Linq;

namespace Selbevex.Audio;

/// <summary>
/// The instrument's region lane on the hybrid: a seamless single loop instance over the region, split once with
/// HPSS context on both sides and hit-gated with onsets detected over the loop.
/// </summary>
internal sealed class Mnts5HybridRegionStretcher : IRegionStretcher
{
    private readonly Mnts5Hybrid<Mnts5LoopedFloatSource> _engine;

    public static IRegionStretcher Lite(in LoopedRegionSource left, in LoopedRegionSource right, int sampleRate,
        double startPosition, StretchOptions options)
        => new Mnts5HybridRegionStretcher(in left, in right, sampleRate, startPosition, options,
            Mnts5HybridTuning.Lite);

    public Mnts5HybridRegionStretcher(in LoopedRegionSource left, in LoopedRegionSource right, int sampleRate,
        double startPosition, StretchOptions options)
        : this(in left, in right, sampleRate, startPosition, options, Mnts5HybridTuning.Full) { }

    public Mnts5HybridRegionStretcher(in LoopedRegionSource left, in LoopedRegionSource right, int sampleRate,
        double startPosition, StretchOptions options, Mnts5HybridTuning tuning)
    {
        // The length is at least 1, so an empty region still gets one-sample buffers.
        int length = Math.Max(1, left.Length);
        int context = Mnts5Hpss.Context(sampleRate);
        // Each buffer is length + 2·context long. Reading from -context fills the context on both
        // sides, and Take with origin = context returns only the length region samples.
        var l = new float[length + 2 * context]; var r = new float[length + 2 * context];
        left.Read(-context, l); right.Read(-context, r); // read once, with context on both sides
        var (harmL, harmR) = Mnts5Vocoderable.Take(options.PreserveFormants ? Mnts5Split.None : tuning.Split,
            tuning.BandHz, tuning.BandPoles, l, r, context, length, sampleRate);
        // Onsets come from the unsplit looped sources and use the formant sensitivity when
        // formants are preserved.
        var onsets = Mnts5RegionStretcher.LapOnsets(in left, in right, length, sampleRate,
            options.PreserveFormants ? Mnts5HybridOffline.FormantHitSensitivity : tuning.HitSensitivity);
        // The same gate as the offline renderer, wrapping around the loop.
        Mnts5HitGate.Apply(harmL, harmR, onsets, sampleRate, circular: true);
        var (percL, percR) = (new float[length], new float[length]);
        // harmL starts at the region's first sample, while l is offset by context, so the two are
        // aligned by adding context.
        for (int i = 0; i < length; i++) { percL[i] = l[context + i] - harmL[i]; percR[i] = r[context + i] - harmR[i]; }
        var percLoop = new Mnts5LoopedFloatSource(percL);
        var percRLoop = new Mnts5LoopedFloatSource(percR);
        var hitLoop = new Mnts5LoopedOnsets(onsets, length);
        // lowerBound is negative infinity here, where the offline renderer passes 0. The looped
        // sources wrap negative positions.
        _engine = new Mnts5Hybrid<Mnts5LoopedFloatSource>(in percLoop, in percRLoop, hitLoop,
            new Mnts5LoopedFloatSource(harmL), new Mnts5LoopedFloatSource(harmR), sampleRate, startPosition,
            options.PreserveFormants, lowerBound: double.NegativeInfinity, tuning: tuning);
    }

    public void Render(double timeRate, double readRate, Span<float> left, Span<float> right)
        => _engine.Render(left, right, timeRate, readRate);
}
