using System.Numerics;

namespace Selbevex.Audio;

/// <summary>The tuned comb's response model: a feedback comb at a pitch, with a damping low pass in its loop.</summary>
public static class TunedCombModule
{
    /// <summary>
    /// The comb's gain in dB at <paramref name="hz"/>: 1 / (1 − s·g·LP(z)·z^−D) with D one period
    /// of <paramref name="freq"/>, s −1 for minus polarity, LP a one-pole set by the damping.
    /// </summary>
    public static double ResponseDb(float freq, float feedback, bool minus, float damping, int sampleRate, float hz)
    {
        var delay = sampleRate / (double)Math.Max(freq, 1f);
        var w = 2.0 * Math.PI * Math.Min(hz, sampleRate * 0.5) / sampleRate;
        var a = Math.Clamp(damping, 0f, 0.99f);
        var lowPass = (1.0 - a) / (1.0 - a * Complex.Exp(new Complex(0, -w)));
        var loop = (minus ? -1.0 : 1.0) * Math.Clamp(feedback, -0.999f, 0.999f) * lowPass * Complex.Exp(new Complex(0, -w * delay));
        return 20.0 * Math.Log10(Math.Max(1e-9, 1.0 / (1.0 - loop).Magnitude));
    }
}
