using System;
using System.Numerics;
using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>
/// The transfer function of what <see cref="FormantFilterModule"/> renders — the same tables and
/// the same interpolation — evaluated in the frequency domain instead of run on a signal. The
/// chart's formant section calls this so its displayed curve follows the module's voicing.
/// </summary>
public static class FormantResponse
{
    /// <summary>
    /// The three formants at a vowel position — the vowel control's own table lookup — with the
    /// shift control's pitch scaling applied.
    /// </summary>
    public static (float f1, float f2, float f3) Formants(float vowel, float shift, float sampleRate)
    {
        var vowels = FormantFilterState.Vowels;
        float p = Math.Clamp(vowel, 0.0f, 1.0f) * (vowels.Length - 1);
        // Capped at Length − 2 so that vowel = 1 interpolates the last pair at t = 1, instead of
        // indexing past the end.
        int lower = Math.Min((int)p, vowels.Length - 2);
        float t = p - lower;

        // Shift ±1 maps to ±2 octaves, a scale from 0.25 to 4.
        float scale = MathF.Pow(2.0f, Math.Clamp(shift, -1.0f, 1.0f) * 2.0f);
        // Scaled formants are kept between 40 Hz and 0.45 of the sample rate, so the band-pass
        // design below never reaches Nyquist.
        float F(int f) => Math.Clamp(
            FormantFilterState.Lerp(vowels[lower][f], vowels[lower + 1][f], t) * scale,
            40.0f, sampleRate * 0.45f);

        return (F(0), F(1), F(2));
    }

    /// <summary>
    /// The corners of the low and high passes, matched to the formant voicing: the low pass at 0.7
    /// times the lowest formant, the high pass at 1.4 times the highest, below 0.45 of the sample rate.
    /// </summary>
    public static (float low, float high) PassCorners(float vowel, float shift, float sampleRate)
    {
        var (f1, f2, f3) = Formants(vowel, shift, sampleRate);
        float outer = Math.Min(f1, Math.Min(f2, f3));
        float by = Math.Max(f1, Math.Max(f2, f3));
        return (
            outer * 0.7f,
            Math.Min(by * 1.4f, sampleRate * 0.45f));
    }

    /// <summary>The module's wet-path response in dB, ready for the chart's transfer-function overlay.</summary>
    public static double WetDb(
        float vowel, float resonance, float shift, float lows, float highs,
        double sampleRate, double hz)
    {
        var (f1, f2, f3) = Formants(vowel, shift, (float)sampleRate);
        float[] formants = [f1, f2, f3];

        // The engine's own Q mapping.
        float q = 3.0f + Math.Clamp(resonance, 0.0f, 1.0f) * 21.0f;

        // The frequency is clamped to Nyquist, so w stays between 0 and π.
        double w = Math.Tau * Math.Clamp(hz, 0.0, sampleRate * 0.5) / sampleRate;
        var z = Complex.FromPolarCoordinates(1.0, -w);
        var z2 = z * z;

        // The formant bank is parallel: its response is the weighted sum of its band-pass sections.
        Complex formantResponse = 0.0;
        for (int i = 0; i < 3; i++)
        {
            double wf = Math.Tau * formants[i] / sampleRate;
            // An RBJ constant-peak-gain band-pass. It has unit gain at wf and zero gain at DC and
            // Nyquist.
            double alpha = Math.Sin(wf) / (2.0 * q), a0 = 1.0 + alpha;
            var section = (alpha / a0) * (1.0 - z2)
                / (1.0 + (-2.0 * Math.Cos(wf) / a0) * z + ((1.0 - alpha) / a0) * z2);
            formantResponse += section * FormantFilterState.FormantGain[i];
        }

        // The engine's makeup gain.
        formantResponse *= 1.8f;

        var (passLow, passHigh) = PassCorners(vowel, shift, (float)sampleRate);

        // The low and high passes are added at the voicing's edges.
        if (lows > 0.0f)
            formantResponse += lows * SvfPath(SvfMode.LowPass, passLow, sampleRate, w);
        if (highs > 0.0f)
            formantResponse += highs * SvfPath(SvfMode.HighPass, passHigh, sampleRate, w);

        return 20.0 * Math.Log10(Math.Max(1e-9, formantResponse.Magnitude));
    }

    /// <summary>A second-order Butterworth low or high pass at the cutoff, through the bilinear transform.</summary>
    private static Complex SvfPath(SvfMode mode, double cutoff, double sampleRate, double w)
    {
        // The cutoff is capped at 0.49 of the sample rate because tan diverges at π/2.
        double g = Math.Tan(Math.PI * Math.Min(cutoff, sampleRate * 0.49f) / sampleRate);
        // This keeps w just short of π, where tan(w/2) would blow up at Nyquist.
        double k = Math.Tan(Math.Min(w, Math.PI - 1e-9) / 2.0);
        var s = new Complex(0.0, k / g);
        // √2 is the damping of a second-order Butterworth, which is −3 dB at the cutoff.
        var denominator = s * s + 1.41421356 * s + 1.0;
        return mode == SvfMode.LowPass ? 1.0 / denominator : s * s / denominator;
    }

}

/// <summary>
/// The voicing's vowel table read as F1 / F2 points, and the least-squares fit of a measured pair
/// back onto it, which is how a voice is matched.
/// </summary>
public static class FormantVowels
{
    /// <summary>F1 and F2 at a vowel position — the engine's own lookup and interpolation.</summary>
    public static (float f1, float f2) At(float vowel)
    {
        var vowels = FormantFilterState.Vowels;
        float p = Math.Clamp(vowel, 0.0f, 1.0f) * (vowels.Length - 1);
        int lower = Math.Min((int)p, vowels.Length - 2);
        float t = p - lower;
        return (
            vowels[lower][0] + (vowels[lower + 1][0] - vowels[lower][0]) * t,
            vowels[lower][1] + (vowels[lower + 1][1] - vowels[lower][1]) * t);
    }

    /// <summary>
    /// The vowel position and shift that best match measured F1 and F2. The errors are taken in
    /// log2 frequency, so equal relative errors weigh equally; their mean, clamped to ±2 octaves,
    /// is the shift, returned in semitones. The vowel is found by a sweep of 400 steps.
    /// </summary>
    public static (float vowel, float velocity) Fit(float f1, float f2)
    {
        // Frequencies are floored at 1 Hz, so Log2 never sees zero or a negative value.
        double l1 = Math.Log2(Math.Max(1.0f, f1));
        double l2 = Math.Log2(Math.Max(1.0f, f2));
        float bestVowel = 0.0f, bestVelocity = 0.0f;
        double best = double.MaxValue;
        const int steps = 400;

        for (int i = 0; i <= steps; i++)
        {
            float vowel = i / (float)steps;
            var (p1, p2) = At(vowel);
            double d1 = l1 - Math.Log2(p1);
            double d2 = l2 - Math.Log2(p2);
            // The best common shift in log space is the mean of the two errors. With the clamp, a
            // far-off pair costs more instead of being absorbed by an unlimited shift.
            double dv = Math.Clamp((d1 + d2) / 2.0, -2.0, 2.0);
            double cost = (d1 - dv) * (d1 - dv) + (d2 - dv) * (d2 - dv);
            // Only a strictly better cost replaces the best, so on ties the lowest vowel position
            // wins.
            if (cost < best - 1e-12)
            {
                best = cost;
                bestVowel = vowel;
                // Octaves become semitones: a shift of 0.5 octave gives 6.
                bestVelocity = (float)(dv * 12.0);
            }
        }

        return (bestVowel, bestVelocity);
    }
}
