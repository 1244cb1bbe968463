using System;

namespace Selbevex.Audio;

/// <summary>
/// Resampling of mono float material read through <see cref="IResampleSource"/>. Two tiers: the
/// Hermite-cubic voice interpolator, and a Kaiser-windowed sinc that low-passes the material
/// when the rate is above one. Consumption is carried as a <c>double</c>; the fractional part is
/// what interpolation works on.
/// </summary>
public sealed class Resampler
{
    /// <summary>The Hermite-cubic voice interpolator - no kernel tables, no band limit.</summary>
    public static Resampler Hermite { get; } = new Resampler(2, 0);

    /// <summary>
    /// The band-limited resampler - 16 half-taps, a Kaiser window with beta 9.
    /// </summary>
    public static Resampler Sinc { get; } = new Resampler(16, 9.0);

    /// <summary>Evaluation table resolution, in table steps per unit of tap distance.</summary>
    private const int StepsPerSample = 512;

    /// <summary>
    /// Upper bound on how far the sinc kernel is stretched for rates above one, which also bounds
    /// the scratch spans the reads allocate on the stack.
    /// </summary>
    public const double MaxKernelStretch = 16;

    /// <summary>
    /// A phase within this distance of a whole frame is snapped onto it, so the same position
    /// reached along different arithmetic reads the same way.
    /// </summary>
    private const double WholeFrameSnap = 1e-7;

    private readonly float[] _table;   // kernel from 0 to HalfTaps, plus two guard entries
    private readonly float[] _poly;    // (Phases+1) x 2*HalfTaps kernel rows
    private const int Phases = 512;      // polyphase phases across one sample interval

    /// <param name="halfTaps">Kernel samples per side of the evaluation point. 2 or fewer builds
    /// no kernel and reads by Hermite cubic; otherwise 3..64.</param>
    /// <param name="kaiserBeta">Kernel window beta.</param>
    private Resampler(int halfTaps, double kaiserBeta)
    {
        HalfTaps = halfTaps;
        KaiserBeta = kaiserBeta;
        // The Hermite tier keeps _table null, which is what BandLimited and the cubic branch in
        // ReadCore test.
        if (halfTaps <= 2) return;

        // The window's Bessel normalisation is constant and its evaluation dominates table
        // build, so compute it once for the whole table.
        double i0Beta = BesselI0(kaiserBeta);
        // One table entry per 1/512 of tap distance: 16 half-taps give 8192 entries plus two
        // guards.
        int entries = halfTaps * StepsPerSample;
        _table = new float[entries + 2];
        for (int i = 0; i <= entries; i++)
            _table[i] = (float)Kernel(i / (double)StepsPerSample, halfTaps, kaiserBeta, i0Beta);
        _table[entries] = 0; // the guard entries must read zero, so the blend interpolates
        _table[entries + 1] = 0; // cleanly into the end of the kernel's support

        // Polyphase form of the same kernel: one row of taps per phase across a sample interval,
        // so the unity-rate read can interpolate between the two rows around its position.
        int width = 2 * halfTaps;
        _poly = new float[(Phases + 1) * width];
        for (int phase = 0; phase <= Phases; phase++)
        {
            double frac = phase / (double)Phases;
            // Tap indices run from 1-halfTaps to halfTaps, so the row covers the frames from
            // i+1-HalfTaps through i+HalfTaps around the read point.
            for (int tap = 1 - halfTaps; tap <= halfTaps; tap++)
                _poly[phase * width + tap + halfTaps - 1] =
                    (float)Kernel(Math.Abs(tap - frac), halfTaps, kaiserBeta, i0Beta);
        }
    }

    /// <summary>Tabulated Kaiser-windowed sinc, zero outside the support.</summary>
    private static double Kernel(double u, int halfTaps, double beta, double i0Beta)
    {
        if (u == 0) return 1;
        // Sinc is zero at every nonzero integer, so those are returned exactly rather than as
        // rounding noise.
        if (u >= halfTaps || u == Math.Floor(u)) return 0;
        double x = Math.PI * u;
        double r = u / halfTaps;
        return Math.Sin(x) / x * (BesselI0(beta * Math.Sqrt(1 - r * r)) / i0Beta);
    }

    /// <summary>
    /// Builds a band-limiting resampler. <paramref name="halfTaps"/> is the kernel half-width
    /// (the widest tap reach on either side of the read position);
    /// <paramref name="kaiserBeta"/> is the window's beta.
    /// </summary>
    public static Resampler CreateSinc(int halfTaps, double kaiserBeta) =>
        halfTaps < 3 || halfTaps > 64
            ? throw new ArgumentOutOfRangeException(nameof(halfTaps), "3..64")
            : new Resampler(halfTaps, kaiserBeta);

    /// <summary>Kernel half-width the sinc was built with.</summary>
    public int HalfTaps { get; }

    /// <summary>Window beta the sinc was built with.</summary>
    public double KaiserBeta { get; }

    /// <summary>Whether this resampler has a band-limiting kernel.</summary>
    public bool BandLimited => _table != null;

    /// <summary>The widest kernel ever read: the one at <see cref="MaxKernelStretch"/>, plus margin.</summary>
    private int MaxTaps => 2 * (int)Math.Ceiling(HalfTaps * MaxKernelStretch) + 4;

    /// <summary>This reader's kernel width at a given rate - wider where it resamples down.</summary>
    private int TapsFor(double rate) => Math.Max(4, 2 * (int)Math.Ceiling(HalfTaps * Stretch(rate)));

    /// <summary>
    /// Reads one stereo sample at a fractional read position. <paramref name="rate"/> is the
    /// resampling ratio (1 for unity transport). When that rate exceeds one, the kernel is
    /// stretched so content above the destination Nyquist is rejected; at or below one, this is
    /// a plain interpolation.
    /// </summary>
    public void Read<TSource>(in TSource left, in TSource right, double position, double rate,
        out float outLeft, out float outRight) where TSource : struct, IResampleSource
    {
        // This sizes the stack buffers for this rate only, and ReadCore slices at most
        // 2*ceil(HalfTaps*stretch) taps from them, so the two agree.
        int maxTaps = TapsFor(rate);
        Span<float> tapsL = stackalloc float[maxTaps];
        Span<float> tapsR = stackalloc float[maxTaps];
        outLeft = ReadCore(left, right, true, position, rate, tapsL, tapsR, out outRight);
    }

    /// <summary>One mono sample at a fractional read position, as the stereo <see cref="Read{TSource}(in TSource, in TSource, double, double, out float, out float)"/> reads it.</summary>
    public float Read<TSource>(in TSource source, double position, double rate) where TSource : struct, IResampleSource
    {
        Span<float> taps = stackalloc float[TapsFor(rate)];
        return ReadCore(source, source, false, position, rate, taps, default, out _);
    }

    /// <summary>
    /// The shared read path, mono or stereo. Returns the left (or only) channel and writes the
    /// right one to <paramref name="outRight"/>, zero when not stereo.
    /// </summary>
    private float ReadCore<TSource>(in TSource left, in TSource right, bool stereo, double position, double rate,
        Span<float> tapsL, Span<float> tapsR, out float outRight)
        where TSource : struct, IResampleSource
    {
        // Floor rather than a cast keeps negative positions rounding down, so frac stays in [0,
        // 1).
        long i = (long)Math.Floor(position);
        double frac = position - i;
        // A boundary position arrives as 0.9999999 or 1.0 depending on the accumulated rate;
        // snap both onto the whole frame.
        if (frac < WholeFrameSnap) frac = 0;
        else if (frac > 1 - WholeFrameSnap) { i += 1; frac = 0; }

        // Above unity the stretched kernel must still low-pass, so even an on-frame read goes
        // through the kernel.
        if (frac == 0 && Math.Abs(rate) <= 1)
        {
            // Exactly on a frame at or below unity rate: the read reduces to the stored sample.
            Span<float> tap = tapsL[..1];
            left.Read(i, tap);
            if (stereo)
            {
                Span<float> tapR = tapsR[..1];
                right.Read(i, tapR);
                outRight = tapR[0];
            }
            else outRight = 0;
            return tap[0];
        }

        // Without a kernel table this is the Hermite cubic, reading four taps from i-1.
        if (_table == null)
        {
            float f = (float)frac;
            Span<float> tap = tapsL[..4];
            left.Read(i - 1, tap);
            if (stereo)
            {
                Span<float> tapR = tapsR[..4];
                right.Read(i - 1, tapR);
                outRight = HermiteAt(tapR[0], tapR[1], tapR[2], tapR[3], f);
            }
            else outRight = 0;
            return HermiteAt(tap[0], tap[1], tap[2], tap[3], f);
        }
        // Weights are summed and divided out, so the kernel's ripple does not change the DC gain;
        // for example, taps summing to 0.98 are scaled up by about 2%.
        float outL = 0, dR = 0, weightSum = 0;
        double stretch = Stretch(rate);
        if (stretch == 1)
        {
            // Unity kernel: each tap's weight is interpolated between the two polyphase rows
            // around the fractional position.
            int width = 2 * HalfTaps;
            Span<float> frameL = tapsL[..width];
            left.Read(i + 1 - HalfTaps, frameL);
            (int row, float cubic) = PolyRow(frac);
            ReadOnlySpan<float> c0 = _poly.AsSpan(row, width), c1 = _poly.AsSpan(row + width, width);
            if (stereo)
            {
                Span<float> frameR = tapsR[..width];
                right.Read(i + 1 - HalfTaps, frameR);
                for (int t = 0; t < width; t++)
                {
                    float w = c0[t] + (c1[t] - c0[t]) * cubic;
                    outL += w * frameL[t];
                    dR += w * frameR[t];
                    weightSum += w;
                }
            }
            else
                for (int t = 0; t < width; t++)
                {
                    float w = c0[t] + (c1[t] - c0[t]) * cubic;
                    outL += w * frameL[t];
                    weightSum += w;
                }
        }
        else
        {
            // Kernel widened by the stretch: the table is read at StepsPerSample/stretch steps
            // per tap, which lowers the kernel's cutoff in proportion to the rate.
            float factor = (float)(StepsPerSample / stretch);
            float fracF = (float)frac;
            int taps = (int)Math.Ceiling(HalfTaps * stretch);
            int count = 2 * taps;
            Span<float> frameL = tapsL[..count];
            // For mono reads the second frame is aliased onto the left one, so the unused dR sum
            // never reads an uninitialised span.
            Span<float> frame = stereo ? tapsR[..count] : tapsL[..count];
            left.Read(i + 1 - taps, frameL);
            if (stereo)
                right.Read(i + 1 - taps, frame);
            float[] t = _table;
            int limit = t.Length - 2;
            for (int k = 0; k < count; k++)
            {
                // Distance from tap k to the read point, in table steps; a stretch of 2 halves the
                // step count per tap, which doubles the kernel's width.
                float fi = MathF.Abs(k + 1 - taps - fracF) * factor;
                int ti = (int)fi;
                // Taps beyond the kernel's support are skipped; the two guard entries keep ti+1 in
                // range for the last one read.
                if (ti >= limit) continue;
                float w = t[ti] + (t[ti + 1] - t[ti]) * (fi - ti);
                outL += w * frameL[k];
                dR += w * frame[k];
                weightSum += w;
            }
        }
        // If every weight cancels or is skipped, silence is returned rather than dividing by zero.
        if (weightSum > 0)
        {
            float inv = 1 / weightSum;
            outRight = stereo ? dR * inv : 0;
            return outL * inv;
        }
        outRight = 0;
        return 0;
    }

    /// <summary>
    /// Fills <paramref name="output"/> with the source read at a glide from one rate to
    /// another - the rate ramped linearly across the span - and returns the position after the
    /// last sample.
    /// </summary>
    /// <remarks>
    /// Each sample advances the position by its own rate, and the band limit follows that
    /// instantaneous rate.
    /// </remarks>
    public double Render<TSource>(in TSource source, double position, double rateFrom, double rateTo,
        Span<float> output) where TSource : struct, IResampleSource
    {
        int count = output.Length;
        // With an empty span the step is zero rather than a division by zero; the glide ends one
        // step short of rateTo, which the next block starts on.
        double step = count > 0 ? (rateTo - rateFrom) / count : 0;
        // MaxTaps covers the widest stretch, so one stack buffer serves every rate in the glide.
        Span<float> scratch = stackalloc float[MaxTaps];
        for (int i = 0; i < count; i++)
        {
            double rate = rateFrom + step * i;
            // The right span is default because the mono path never touches it.
            output[i] = ReadCore(source, source, false, position, rate, scratch, default, out _);
            position += rate;
        }
        return position;
    }

    /// <summary>
    /// The stereo counterpart of <see cref="Render{TSource}(in TSource,double,double,double,Span{float})"/>:
    /// both channels read for the same positions at the same rate.
    /// </summary>
    public double Render<TSource>(in TSource left, in TSource right, double position, double rateFrom, double rateTo,
        Span<float> outputLeft, Span<float> outputRight) where TSource : struct, IResampleSource
    {
        if (outputLeft.Length != outputRight.Length)
            throw new ArgumentException("Left and right outputs differ in length.");
        int count = outputLeft.Length;
        double step = count > 0 ? (rateTo - rateFrom) / count : 0;
        int maxTaps = MaxTaps;
        Span<float> tapsL = stackalloc float[maxTaps];
        Span<float> tapsR = stackalloc float[maxTaps];
        for (int i = 0; i < count; i++)
        {
            double rate = rateFrom + step * i;
            outputLeft[i] = ReadCore(left, right, true, position, rate, tapsL, tapsR, out outputRight[i]);
            position += rate;
        }
        return position;
    }

    /// <summary>
    /// Cents detune converted to a playback rate ratio - 100 cents is a semitone.
    /// </summary>
    public static double RateForCents(double cents) => Math.Pow(2, cents / 1200.0);

    /// <summary>
    /// The polyphase row for a fractional position - the offset of the <see cref="Phases"/> row
    /// at or below it, and the fraction of the way to the next row.
    /// </summary>
    private (int Offset, float Cubic) PolyRow(double frac)
    {
        double scaled = frac * Phases;
        int phase = (int)scaled;
        // frac is below 1 after the snap, but rounding can still push scaled to Phases; the row is
        // capped so that row+1 stays within the Phases+1 rows.
        if (phase >= Phases) phase = Phases - 1;
        return (phase * 2 * HalfTaps, (float)(scaled - phase));
    }

    /// <summary>
    /// The kernel-widening factor for a rate: 1 at or below unity, the rate's magnitude above it,
    /// clamped at <see cref="MaxKernelStretch"/>.
    /// </summary>
    private static double Stretch(double rate)
    {
        double up = Math.Abs(rate);
        // Negative rates (reverse play) stretch by their magnitude.
        return up > 1 ? Math.Min(up, MaxKernelStretch) : 1;
    }

    /// <summary>Catmull-Rom cubic through four equally spaced taps, <paramref name="x0"/> at <paramref name="f"/>=0.</summary>
    private static float HermiteAt(float xm1, float x0, float x1, float x2, float f)
    {
        float c1 = 0.5f * (x1 - xm1);
        float c2 = xm1 - 2.5f * x0 + 2f * x1 - 0.5f * x2;
        float c3 = 0.5f * (x2 - xm1) + 1.5f * (x0 - x1);
        return ((c3 * f + c2) * f + c1) * f + x0;
    }

    /// <summary>
    /// Modified Bessel I0 by its power series - the Kaiser window's normalisation.
    /// </summary>
    private static double BesselI0(double x)
    {
        double sum = 1, term = 1, half = x / 2;
        for (int k = 1; k < 50; k++)
        {
            term *= half / k;
            double t = term * term;
            sum += t;
            // Stops once a term no longer changes the sum at double precision; 50 terms is the
            // upper bound.
            if (t < sum * 1e-17) break;
        }
        return sum;
    }
}
