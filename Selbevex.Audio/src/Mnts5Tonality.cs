namespace Selbevex.Audio;

/// <summary>
///     How tonal a region is, for the smart stretcher
///     to decide between its two algorithms.
///     <para>
///         The spectral flatness, the geometric over the arithmetic mean of the power
///         from 60 Hz to 6 kHz, is measured a window at a time on the mid of the two
///         channels, and the score is the median of the windows' -log10 of it, so a
///         quiet gap in the middle of a noisy region only counts as that gap.
///     </para>
/// </summary>
internal static class Mnts5Tonality
{
    // How many windows the region is sampled at, at most.
    private const int Windows = 24;

    // The median score, in decades, from which a region counts as tonal.
    public const double TonalFrom = 2.0;

    /// <summary>The median of -log10 of the spectral flatness, in decades, over up to
    /// <see cref="Windows"/> windows spread across the region.</summary>
    public static double Measure<TSource>(in TSource left, in TSource right, int length, int sampleRate)
        where TSource : struct, IResampleSource
    {
        const int window = 2048; // ~43 ms at 48kHz

        // Regions shorter than one window score zero, which is never tonal.
        if (length < window) return 0; // too short to have lines that mean anything

        var fft = new Mnts5Fft(window);
        var hann = Mnts5Stft.SqrtHann(window);
        var re = new float[window];
        var im = new float[window];
        var mono = new float[window];
        var rightBuf = new float[window];

        // 60 Hz to 6 kHz whatever the rate.
        var lo = Math.Max(1, (int)Math.Round(60.0 * window / sampleRate));
        var hi = Math.Min(window / 2, (int)Math.Round(6000.0 * window / sampleRate));

        // The windows are spread evenly over the region, at least a window apart.
        var stride = Math.Max(window, (length - window) / Math.Max(1, Windows - 1));

        var scores = new List<double>();

        for (long offset = 0; offset + window <= length; offset += stride)
        {
            left.Read(offset, mono);
            right.Read(offset, rightBuf);

            var power = 0.0;

            for (var i = 0; i < window; i++)
            {
                mono[i] = 0.5f * (mono[i] + rightBuf[i]);
                power += mono[i] * mono[i];
                // The square-root Hann squared is a full Hann.
                re[i] = mono[i] * hann[i] * hann[i];
                im[i] = 0;
            }

            // A window of near-silence has no flatness to speak of.
            if (power / window < 1e-8) continue;

            fft.Transform(re, im);

            // Linear energy in the window's own band, and its geometric mean.
            var linear = 0.0;
            var logSum = 0.0;
            var bins = 0;

            for (var k = lo; k < hi; k++)
            {
                var p = (double)re[k] * re[k] + (double)im[k] * im[k];
                linear += p;
                logSum += Math.Log(p + 1e-20);
                bins++;
            }

            if (bins == 0 || linear <= 0) continue;

            var flatness = Math.Exp(logSum / bins) / (linear / bins);

            // -log10 of spectral flatness: 0 for a flat spectrum,
            // growing by one for every factor of ten in peakiness.
            var score = -Math.Log10(Math.Max(flatness, 1e-12));

            scores.Add(score);
        }

        if (scores.Count == 0) return 0;

        scores.Sort();

        // The upper middle of an even count, so no averaging.
        return scores[scores.Count / 2];
    }

    public static bool IsTonal(double score) => score >= TonalFrom;
}
