using System;

namespace Selbevex.Audio;

/// <summary>A mono float region addressed mod its length, for the hybrid's looped lane sources.</summary>
internal readonly struct Mnts5LoopedFloatSource(float[] data) : IResampleSource
{
    public void Read(long start, Span<float> destination)
    {
        var buffer = data;
        int length = buffer.Length;
        // An empty region reads as silence instead of dividing by zero.
        if (length == 0) { destination.Clear(); return; }
        int i = (int)(start % length);
        // C# remainder keeps the sign of start, so a negative start is shifted into [0, length).
        if (i < 0) i += length;
        for (int d = 0; d < destination.Length; d++)
        {
            destination[d] = buffer[i];
            if (++i == length) i = 0;
        }
    }
}

/// <summary>
/// The MNTS hybrid instrument shifter: the percussive part of the source is retimed by the MNTS 5.0 engine, the
/// harmonic part by the vocoder, and the harmonic lane is gated off around every onset before the two are summed.
/// The split itself is done by the caller.
/// </summary>
internal sealed class Mnts5Hybrid<TSource> where TSource : struct, IResampleSource
{
    private readonly Mnts5Engine<TSource> _percussive;
    private readonly Mnts5Vocoder<TSource> _harmonic;
    private readonly IMnts5Onsets _onsets;
    private readonly int _preOut, _holdOut, _rampOut;
    private double _ideal;
    /// <summary>
    /// Scratch for the harmonic lane; grown on demand and reused so repeated calls do not allocate.
    /// </summary>
    private float[] _hl = new float[4096], _hr = new float[4096];

    public Mnts5Hybrid(in TSource percL, in TSource percR, IMnts5Onsets onsets,
        in TSource harmL, in TSource harmR, int sampleRate, double startPosition, bool preserveFormants,
        double lowerBound, Mnts5HybridTuning tuning)
    {
        _percussive = new Mnts5Engine<TSource>(in percL, in percR, formantCompensation: false, onsets,
            HybridParams(sampleRate), startPosition) { LowerBound = lowerBound };
        _harmonic = new Mnts5Vocoder<TSource>(in harmL, in harmR, sampleRate, startPosition, preserveFormants,
            tuning.HopDivisor, tuning.VocoderMaxHz);
        _onsets = onsets;
        _ideal = startPosition;
        _preOut = (int)(0.020 * sampleRate);
        _holdOut = (int)(0.020 * sampleRate);
        _rampOut = (int)(0.015 * sampleRate);
    }

    internal static Mnts5Params HybridParams(int sampleRate) => new(sampleRate, 36, 6, 24, 30, 11.5, 11.5, 20);

    /// <summary>Renders both lanes over the same output range and sums them.</summary>
    public void Render(Span<float> outL, Span<float> outR, double timeRate, double readRate)
    {
        int n = outL.Length;
        if (_hl.Length < n) { _hl = new float[n]; _hr = new float[n]; }
        var hl = _hl.AsSpan(0, n);
        var hr = _hr.AsSpan(0, n);
        _percussive.Render(outL, outR, timeRate, readRate);
        _harmonic.Render(hl, hr, timeRate, readRate);
        // The gate uses _ideal before it is advanced, so onsets are placed relative to this call's
        // first output sample.
        GateAtHits(hl, hr, timeRate);
        for (int i = 0; i < n; i++) { outL[i] += hl[i]; outR[i] += hr[i]; }
        // _ideal tracks source position; one output sample advances it by timeRate.
        _ideal += n * timeRate;
    }

    /// <summary>
    /// Zeroes the harmonic lane around each onset that falls into this call's output range: a raised-cosine fade over
    /// the pre-roll, silence through the hold, then a raised-cosine ramp back to unity.
    /// </summary>
    private void GateAtHits(Span<float> l, Span<float> r, double a)
    {
        int n = l.Length;
        // The search starts hold+ramp before the range so a hit from the previous call still
        // finishes its ramp here, and reaches pre-roll past the end so a fade for the next call's
        // hit starts in time.
        double lo = _ideal - (_holdOut + _rampOut) * a, hi = _ideal + (n + _preOut) * a;
        // The gate may begin up to the pre-roll before the hit.
        double o = _onsets.NextAfter(lo);
        while (o < hi)
        {
            // p is the hit's output index within this call; with a = 2 a hit 100 source samples
            // ahead lands at p = 50.
            double p = (o - _ideal) / a;
            int from = Math.Max(0, (int)Math.Floor(p - _preOut)), to = Math.Min(n, (int)Math.Ceiling(p + _holdOut + _rampOut));
            for (int i = from; i < to; i++)
            {
                double d = i - p;
                float k;
                // The final eighth of the pre-roll before the hit is already silent.
                if (d < -(_preOut / 8.0))
                {
                    double z = (d + _preOut) / (_preOut - _preOut / 8.0);
                    k = (float)(0.5 + 0.5 * Math.Cos(Math.PI * Math.Clamp(z, 0, 1)));
                }
                else if (d < _holdOut) k = 0;
                else
                {
                    double z = (d - _holdOut) / _rampOut;
                    k = (float)(0.5 - 0.5 * Math.Cos(Math.PI * Math.Clamp(z, 0, 1)));
                }
                l[i] *= k; r[i] *= k;
            }
            // Overlapping gates multiply rather than take the minimum.
            o = _onsets.NextAfter(o);
        }
    }
}
