/*
 * Implements a state-variable filter. Set turns mode, cutoff, Q and gain into three integrator
 * coefficients and three output mix weights, and the per-sample methods share the two integrator
 * states. A default instance has all-zero mix weights and outputs silence, so Set or Create must
 * run first. Process mixes input, band and low through the weights, ProcessSaturated also
 * soft-clips the states, and ProcessAll returns raw low, band and high. MagnitudeAt repeats Set's
 * formulas in double precision to evaluate the response without touching any filter.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace Selbevex.Audio.Dsp;

public enum SvfMode { LowPass, HighPass, BandPass, Notch, Peak, AllPass, Bell, LowShelf, HighShelf }

// Band filters. TPT topology-preserving SVFs (Zavalishin, "The Art of VA Filter Design", ch.3):
// unlike a plain biquad they stay stable under modulation, saturate gracefully when overdriven,
// and expose low/band/high simultaneously.
public struct TptSvf
{
    /// <summary>
    /// Cutoff is clamped to this fraction of the sample rate because tan(pi*fc/sr) grows without
    /// bound as fc nears Nyquist; at 48 kHz the ceiling is 23520 Hz.
    /// </summary>
    public const float MaxCutoffRatio = 0.49f;       // ~0.98*Nyquist
    public const float MinQ = 0.025f;

    float _a1, _a2, _a3;       // 1/(1+g(g+k)), g*a1, g*a2; recomputed only when cutoff/q/gain change
    float _k;                  // the damping the high output needs
    float _m0, _m1, _m2;       // output = input*m0 + band*m1 + low*m2
    float _ic1, _ic2;

    public static TptSvf Create(float sampleRate)
    {
        var svf = new TptSvf(); svf.Set(SvfMode.LowPass, 1000f, 1f / MathF.Sqrt(2f), 0f, sampleRate); return svf;
    }

    // Clears the integrators; the coefficients are kept.
    public void Reset() { _ic1 = 0f; _ic2 = 0f; }

    /// <summary>
    /// Example at 48 kHz, 1 kHz, Q 0.707: g = tan(pi/48) ≈ 0.0655, k ≈ 1.414, and _a1 ≈ 1/(1 +
    /// 0.0655*1.480) ≈ 0.912.
    /// </summary>
    public void Set(SvfMode mode, float cutoffHz, float q, float gainDb, float sampleRate)
    {
        float fc = Math.Clamp(cutoffHz, 1f, sampleRate * MaxCutoffRatio);
        q = MathF.Max(q, MinQ);
        float g = MathF.Tan(MathF.PI * fc / sampleRate);
        float k = 1f / q;

        switch (mode)
        {
            case SvfMode.LowPass:   _m0 = 0f;  _m1 = 0f;  _m2 = 1f;  break;
            case SvfMode.HighPass:  _m0 = 1f;  _m1 = -k;  _m2 = -1f; break;
            case SvfMode.BandPass:  _m0 = 0f;  _m1 = k;   _m2 = 0f;  break;
            case SvfMode.Notch:     _m0 = 1f;  _m1 = -k;  _m2 = 0f;  break;
            case SvfMode.Peak:      _m0 = 1f;  _m1 = -k;  _m2 = -2f; break;
            case SvfMode.AllPass:   _m0 = 1f;  _m1 = -2f * k; _m2 = 0f; break;
            // Gain enters as a = 10^(dB/40), the square root of linear gain; at the cutoff band =
            // 1/k, so the output is 1 + (a*a - 1) = a*a, about 1.995 for 6 dB.
            case SvfMode.Bell:
                {
                    float a = GainToA(gainDb);
                    k = 1f / (q * a);
                    _m0 = 1f; _m1 = k * (a * a - 1f); _m2 = 0f;
                    break;
                }
            // The low shelf divides g by sqrt(a) and the high shelf multiplies it; the low-shelf
            // mix gives a*a at DC and 1 at high frequency, and the high-shelf mix gives the
            // reverse.
            case SvfMode.LowShelf:
                {
                    float a = GainToA(gainDb);
                    g /= MathF.Sqrt(a);
                    _m0 = 1f; _m1 = k * (a - 1f); _m2 = a * a - 1f;
                    break;
                }
            case SvfMode.HighShelf:
                {
                    float a = GainToA(gainDb);
                    g *= MathF.Sqrt(a);
                    _m0 = a * a; _m1 = k * (1f - a) * a; _m2 = 1f - a * a;
                    break;
                }
        }

        // Stored after the switch so that ProcessAll's high output uses the Bell-adjusted damping
        // when that mode is set.
        _k = k;
        _a1 = 1f / (1f + g * (g + k));
        _a2 = g * _a1;
        _a3 = g * _a2;
    }

    // Takes over another filter's coefficients while keeping this filter's own state.
    public void CopyCoefficientsFrom(in TptSvf other)
    {
        _a1 = other._a1; _a2 = other._a2; _a3 = other._a3;
        _k = other._k;
        _m0 = other._m0; _m1 = other._m1; _m2 = other._m2;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Process(float v0)
    {
        // The two trapezoidal integrators are solved in closed form, then each state advances to
        // 2*output - old state; the returned mix uses the values from before that update.
        float v3 = v0 - _ic2;
        float band = _a1 * _ic1 + _a2 * v3;
        float low = _ic2 + _a2 * _ic1 + _a3 * v3;
        _ic1 = DenormalGuard.Flush(2f * band - _ic1);
        _ic2 = DenormalGuard.Flush(2f * low - _ic2);
        return _m0 * v0 + _m1 * band + _m2 * low;
    }

    // As Process, but the integrator states are soft-clipped so an overdriven filter saturates.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ProcessSaturated(float v0)
    {
        float v3 = v0 - _ic2;
        float band = _a1 * _ic1 + _a2 * v3;
        float low = _ic2 + _a2 * _ic1 + _a3 * v3;
        _ic1 = DenormalGuard.Flush(SoftClip(2f * band - _ic1));
        _ic2 = DenormalGuard.Flush(SoftClip(2f * low - _ic2));
        return _m0 * v0 + _m1 * band + _m2 * low;
    }

    /// <summary>
    /// Bounded to (-1, 1) and near-linear for small u: 1 gives about 0.707, and 3 gives about
    /// 0.949.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static float SoftClip(float u) => u / MathF.Sqrt(1f + u * u);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void ProcessAll(float v0, out float low, out float band, out float high)
    {
        float v3 = v0 - _ic2;
        float v1 = _a1 * _ic1 + _a2 * v3;
        float v2 = _ic2 + _a2 * _ic1 + _a3 * v3;
        _ic1 = DenormalGuard.Flush(2f * v1 - _ic1);
        _ic2 = DenormalGuard.Flush(2f * v2 - _ic2);
        low = v2;
        band = v1;
        // High is the input minus the damped band and the low, independent of the mode's mix
        // weights.
        high = v0 - _k * v1 - v2;
    }

    // The analytic magnitude response of a filter with these settings at `hz`, for drawing curves.
    public static double MagnitudeAt(SvfMode mode, double cutoffHz, double q, double gainDb, double sampleRate, double hz)
    {
        double fc = Math.Clamp(cutoffHz, 1d, sampleRate * MaxCutoffRatio);
        q = Math.Max(q, MinQ);
        double g = Math.Tan(Math.PI * fc / sampleRate);
        // hz is held just under Nyquist, where tan would diverge; w and g are prewarped the same
        // way, so at hz equal to the cutoff s = j.
        double w = Math.Tan(Math.PI * Math.Min(hz, sampleRate * 0.5 - 1e-9) / sampleRate);
        double k = 1d / q;
        double a = Math.Pow(10d, gainDb / 40d);
        switch (mode)
        {
            case SvfMode.LowShelf: g /= Math.Sqrt(a); break;
            case SvfMode.HighShelf: g *= Math.Sqrt(a); break;
            case SvfMode.Bell: k = 1d / (q * a); break;
        }

        var s = new Complex(0d, w / g);
        // For low-pass at the cutoff den = k*j, so the magnitude is q, about 0.707 at the default
        // Q.
        Complex den = s * s + k * s + 1d;
        Complex low = 1d / den;
        Complex band = s / den;
        // An unlisted mode yields flat unity gain.
        var (m0, m1, m2) = mode switch
        {
            SvfMode.LowPass => (0d, 0d, 1d),
            SvfMode.HighPass => (1d, -k, -1d),
            SvfMode.BandPass => (0d, k, 0d),
            SvfMode.Notch => (1d, -k, 0d),
            SvfMode.Peak => (1d, -k, -2d),
            SvfMode.AllPass => (1d, -2d * k, 0d),
            SvfMode.Bell => (1d, k * (a * a - 1d), 0d),
            SvfMode.LowShelf => (1d, k * (a - 1d), a * a - 1d),
            SvfMode.HighShelf => (a * a, k * (1d - a) * a, 1d - a * a),
            _ => (1d, 0d, 0d),
        };
        return (m0 + m1 * band + m2 * low).Magnitude;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static float GainToA(float gainDb) => MathF.Pow(10f, gainDb / 40f);
}
