namespace Selbevex.Audio;

/// <summary>
///     Radix-2 FFT for power-of-two sizes. Both forward and
///     inverse directions live here: the smart stretcher's vocoder needs the inverse
///     for overlap-add reconstruction (<see cref="Mnts5Hybrid" />).
///     The inverse is the same transform with the conjugated twiddles, and dividing
///     the round trip by its length is the caller's business.
/// </summary>
internal sealed class Mnts5Fft
{
    private readonly float[] _cos;

    private readonly int _n;

    private readonly int[] _rev;

    private readonly float[] _sin;

    public Mnts5Fft(int n)
    {
        // The bit reversal and the halving stages only work on a power of two.
        if (n < 2 || (n & (n - 1)) != 0)
            throw new ArgumentException("FFT size must be a power of two.", nameof(n));

        _n = n;
        _rev = new int[n];

        int bits = 0;

        while ((1 << bits) < n) bits++;

        for (var i = 0; i < n; i++)
        {
            var r = 0;

            for (var b = 0; b < bits; b++)
                r |= ((i >> b) & 1) << (bits - 1 - b);

            _rev[i] = r;
        }

        _cos = new float[n / 2];
        _sin = new float[n / 2];

        for (var k = 0; k < n / 2; k++)
        {
            var a = -2.0 * Math.PI * k / n;
            _cos[k] = (float)Math.Cos(a);
            _sin[k] = (float)Math.Sin(a);
        }
    }

    /// <summary>The transform length this instance was built for.</summary>
    public int Size => _n;

    public void Transform(float[] re, float[] im, bool inverse = false)
    {
        var n = _n;

        for (var i = 0; i < n; i++)
        {
            var j = _rev[i];
            // Swaps each pair once; swapping on both indices would undo it.
            if (i >= j) continue;

            (re[i], re[j]) = (re[j], re[i]);
            (im[i], im[j]) = (im[j], im[i]);
        }

        var sign = inverse ? -1f : 1f; // e^{+2πi/len} for the inverse

        for (var len = 2; len <= n; len <<= 1)
        {
            var half = len >> 1;
            // The stride into the n/2 twiddle table that gives the len-point twiddles.
            var table = n / len;

            for (var i = 0; i < n; i += len)
            for (var k = 0; k < half; k++)
            {
                var wr = _cos[k * table];
                var wi = sign * _sin[k * table];
                var a = i + k;
                var b = a + half;

                var tr = re[b] * wr - im[b] * wi;
                var ti = re[b] * wi + im[b] * wr;

                re[b] = re[a] - tr;
                im[b] = im[a] - ti;
                re[a] += tr;
                im[a] += ti;
            }
        }
    }
}

/// <summary>
///     STFT shared by the smart stretcher's vocoder and its percussive part: the
///     size it's chosen in, and the window the frames are multiplied by.
///     a sqrt-Hann, because overlap-adding it back at the same shift is perfect
///     reconstruction (<see cref="Mnts5Hybrid" />).
/// </summary>
internal static class Mnts5Stft
{
    public static int SplitSizeFor(int sampleRate)
    {
        // The largest power of two within ~95 ms, from 512 up.
        var n = 512;

        while (n * 2 <= sampleRate * 0.095) n *= 2;

        return n;
    }

    public static int SizeFor(int sampleRate)
    {
        // The largest power of two within ~95 ms, from 1024 up, so the window
        // grows with the rate.
        var n = 1024;

        while (n * 2 <= sampleRate * 0.095) n *= 2;

        return n;
    }

    public static float[] SqrtHann(int n)
    {
        var w = new float[n];

        for (var i = 0; i < n; i++)
            w[i] = (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / n));

        return w;
    }
}

/// <summary>
///     The transient/sustained split of <see cref="Mnts5Hybrid" />'s vocoder (ADR-mnts5): harmonic/percussive
///     separation by median filtering of the magnitude spectrogram, along time
///     for the harmonic side, along frequency for the percussive one. Fitzgerald
///     2010: sustained energy on a frame is a peak in the frequency direction,
///     transient energy a peak in time, so comparing the two medians decides every
///     time-bin separately, and the soft mask hands it to one part or the other.
///     Soft rather than binary: no threshold to get wrong.
/// </summary>
internal static class Mnts5Hpss
{
    /// <summary>The samples of context the harmonic filter needs around a point:
    ///     one split window plus half the time median and two hops.</summary>
    public static int Context(int sampleRate)
    {
        var split = Mnts5Stft.SplitSizeFor(sampleRate);
        return split + (TimeFrames(sampleRate) / 2 + 2) * (split / 4);
    }

    private static int TimeFrames(int sampleRate)
    {
        // 200 ms at the split STFT's hop, odd so the median has a middle element.
        var hop = Mnts5Stft.SplitSizeFor(sampleRate) / 4;
        var frames = (int)Math.Round(0.200 * sampleRate / hop);

        // Setting the low bit rounds an even count up to the next odd one; three frames at least.
        return Math.Max(3, frames | 1);
    }

    /// <summary>
    /// The harmonic part of a stereo region, for the smart stretcher's tonal branch.
    ///
    /// Both channels go through one complex FFT, left as the real and right as the
    /// imaginary part, and the mask is taken from the magnitudes of their mid, so
    /// both channels get the same mask. Samples past the ends of the source read
    /// as zeros.
    /// </summary>
    public static (float[], float[]) Harmonic(float[] left, float[] right, int origin, int length, int sampleRate)
    {
        const double percussiveHz = 185.0; // half the width the frequency median spans

        var split = Mnts5Stft.SplitSizeFor(sampleRate);
        var hop = split / 4;
        var bins = split / 2 + 1;

        // The frequency median spans about 370 Hz whatever the split size, at least five bins.
        var percussiveHalf = Math.Max(2, (int)Math.Round(percussiveHz * split / sampleRate));

        // The median along time needs frames on both sides of the one it decides,
        // so the output lags the analysis by half the median's span.
        var spans = TimeFrames(sampleRate);
        var half = spans / 2;

        var fft = new Mnts5Fft(split);
        var window = Mnts5Stft.SqrtHann(split);

        // Frames from half a window before the region to half after, so every output sample gets
        // its full overlap.
        var firstHeldFrame = -(split / 2 / hop) - 1;
        var lastHeldFrame = (length + split / 2) / hop + 1;

        var outputLeft = new float[length];
        var outputRight = new float[length];

        var mags = new float[spans][]; // the recent magnitudes, per frequency, along time
        var re = new float[spans][];
        var im = new float[spans][]; // the recent spectra, to overlap-add the output back

        for (var i = 0; i < spans; i++)
        {
            mags[i] = new float[bins];
            re[i] = new float[split];
            im[i] = new float[split];
        }

        var frameRe = new float[split];
        var frameIm = new float[split];
        var timeRow = new float[spans];
        var binRow = new float[bins];
        var sorted = new float[2 * percussiveHalf + 1]; // what the sliding median keeps sorted

        // Analysis runs half a median ahead, so the frame decided at c has half its time
        // neighbours on each side.
        for (var idx = firstHeldFrame - half; idx <= lastHeldFrame + half; idx++)
        {
            var f = Mod(idx, spans); // the slot this frame's spectrum lives in
            var start = origin + idx * hop - split / 2;

            // The frame, windowed, in zeros past the ends of the source.
            for (var i = 0; i < split; i++)
            {
                var p = start + i;
                var inRegion = p >= 0 && p < left.Length;
                frameRe[i] = inRegion ? left[p] * window[i] : 0;
                frameIm[i] = inRegion ? right[p] * window[i] : 0;
            }

            fft.Transform(frameRe, frameIm);

            Array.Copy(frameRe, re[f], split);
            Array.Copy(frameIm, im[f], split);

            var m = mags[f];

            for (var k = 0; k < bins; k++)
            {
                var (lr, li, rr, ri) = Unpack(frameRe, frameIm, k, split);

                var sr = 0.5f * (lr + rr);
                var si = 0.5f * (li + ri);

                m[k] = MathF.Sqrt(sr * sr + si * si);
            }

            var c = idx - half;

            // The ramp-in and ramp-out frames only fill the buffers for the time median.
            if (c < firstHeldFrame || c > lastHeldFrame)
                continue;

            var col = Mod(c, spans);

            // The percussive side: the median along frequency within this frame.
            SlidingMedian(mags[col], percussiveHalf, bins, binRow, sorted);

            var specRe = re[col];
            var specIm = im[col];

            for (var k = 0; k < bins; k++)
            {
                // The harmonic side: the median along time at this bin.
                for (var t = 0; t < spans; t++) timeRow[t] = mags[t][k];

                var mh = Median(timeRow);
                var mp = binRow[k];
                var h2 = mh * mh;
                var p2 = mp * mp;
                // Wiener-like soft mask from squared medians; a silent bin gets half to each side.
                var g = h2 + p2 > 1e-20f ? h2 / (h2 + p2) : 0.5f;

                frameRe[k] = specRe[k] * g;
                frameIm[k] = specIm[k] * g;

                // Mirrored bins take the same gain, so both channels, packed as real and
                // imaginary, stay real after the inverse.
                if (k > 0 && k < split / 2)
                {
                    frameRe[split - k] = specRe[split - k] * g;
                    frameIm[split - k] = specIm[split - k] * g;
                }
            }

            fft.Transform(frameRe, frameIm, true);

            // The inverse is unnormalized, and the sqrt-Hann applied twice sums to
            // two at a quarter-window hop.
            var scale = 1f / (split * 2f);
            var outStart = c * hop - split / 2;

            for (var i = 0; i < split; i++)
            {
                var p = outStart + i;

                if (p >= 0 && p < length)
                {
                    outputLeft[p] += frameRe[i] * window[i] * scale;
                    outputRight[p] += frameIm[i] * window[i] * scale;
                }
            }
        }

        return (outputLeft, outputRight);
    }

    internal static (float er, float ei, float en, float eni) Unpack(float[] re, float[] im, int k, int n)
    {
        // Two real signals packed as the real and imaginary parts of one FFT:
        // returns the real and imaginary parts of the first signal's spectrum at k,
        // then those of the second's.
        var j = k == 0 ? 0 : n - k;

        var pr = re[k];
        var pi = im[k];
        var nr = re[j];
        var ni = -im[j];

        return (
            0.5f * (pr + nr),
            0.5f * (pi + ni),
            0.5f * (pi - ni),
            -0.5f * (pr - nr)
        );
    }

    private static int Mod(int a, int m) => ((a % m) + m) % m;

    // The median of each bin's neighbourhood along frequency, with zeros past
    // the ends of the spectrum.
    private static void SlidingMedian(float[] m, int half, int bins, float[] result, float[] sorted)
    {
        // A sorted buffer the window edges in and out of one bin at a time, so the
        // window's median is read off in place rather than copied out and sorted.
        var len = 2 * half + 1;

        for (var i = 0; i < len; i++)
        {
            var p = i - half;
            sorted[i] = p >= 0 && p < bins ? m[p] : 0;
        }

        Array.Sort(sorted, 0, len);

        for (var c = 0; c < bins; c++)
        {
            result[c] = sorted[half];

            var dropIdx = c - half; // the value leaving and the one entering the window
            var takeIdx = c + half + 1;

            var drop = dropIdx >= 0 && dropIdx < bins ? m[dropIdx] : 0f;
            var take = takeIdx >= 0 && takeIdx < bins ? m[takeIdx] : 0f;

            // One remove, one insert, shifting only what lies between them.
            var from = Array.BinarySearch(sorted, 0, len, drop);
            if (from < 0) from = ~from;
            // The leaving value is known to be in the buffer, so a hit or insertion point is where
            // it sits.
            Array.Copy(sorted, from + 1, sorted, from, len - from - 1);

            // Searches the len - 1 values left after the removal.
            var to = Array.BinarySearch(sorted, 0, len - 1, take);
            if (to < 0) to = ~to;
            Array.Copy(sorted, to, sorted, to + 1, len - 1 - to);
            sorted[to] = take;
        }
    }

    private static float Median(float[] v)
    {
        var a = v.ToArray();
        return MedianInPlace(a);
    }

    // an insertion sort: the arrays are small
    private static float MedianInPlace(Span<float> v)
    {
        for (var j = 1; j < v.Length; j++)
        {
            var key = v[j];
            int i;

            // the slot the value goes in, found down from j
            for (i = j - 1; i >= 0 && v[i] > key; i--) v[i + 1] = v[i];
            v[i + 1] = key;
        }

        return v[v.Length / 2];
    }
}
