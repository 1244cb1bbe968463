/*
 * Chooses the signal the hybrid's vocoder voices: the HPSS harmonic part, a cascaded one-pole
 * low-pass, or a copy. Each result covers length samples starting at origin in the given arrays.
 */
using System;

namespace Selbevex.Audio;

/// <summary>Picks the part of a signal that the hybrid's vocoder lane voices.</summary>
internal static class Mnts5Vocoderable
{
    /// <summary>
    /// Returns the vocoder lane for [origin, origin + length): the HPSS harmonic part, a low-passed band, or the
    /// unchanged signal.
    /// </summary>
    public static (float[] Left, float[] Right) Take(Mnts5Split split, double bandHz, int poles, float[] left,
        float[] right, int origin, int length, int sampleRate)
    {
        switch (split)
        {
            case Mnts5Split.Harmonic:
                return Mnts5Hpss.Harmonic(left, right, origin, length, sampleRate);
            case Mnts5Split.LowBand:
                return (LowPass(left, origin, length, bandHz, sampleRate, poles),
                    LowPass(right, origin, length, bandHz, sampleRate, poles));
            // Any other split, including None, copies the slice, so later gating does not alter
            // the caller's arrays.
            default:
                return (left.AsSpan(origin, length).ToArray(), right.AsSpan(origin, length).ToArray());
        }
    }

    private static float[] LowPass(float[] x, int origin, int length, double hz, int sampleRate, int poles)
    {
        // Poles are clamped to 1..8, which also bounds the stackalloc size.
        poles = Math.Clamp(poles, 1, 8);
        // The one-pole coefficient is c = 1 − exp(−2π·hz/sampleRate). At 2600 Hz and 44100 Hz, c ≈
        // 0.31.
        float c = (float)(1 - Math.Exp(-2 * Math.PI * hz / sampleRate));
        Span<float> state = stackalloc float[poles];
        // Warms the state over up to 50 ms before origin, or fewer samples when origin is nearer
        // the array start, so the output does not begin from zero state.
        int warm = Math.Min(origin, sampleRate / 20);
        for (int i = origin - warm; i < origin; i++)
        {
            float v = x[i];
            for (int p = 0; p < poles; p++) { state[p] += c * (v - state[p]); v = state[p]; }
        }
        var output = new float[length];
        for (int i = 0; i < length; i++)
        {
            float v = x[origin + i];
            // Each pole smooths the previous pole's output, so the cascade steepens the roll-off.
            for (int p = 0; p < poles; p++) { state[p] += c * (v - state[p]); v = state[p]; }
            output[i] = v;
        }
        return output;
    }
}
