/*
 * Provides a one-pole filter and a DC blocker. Each is a struct holding its own recurrence state;
 * it is configured by Set or SetCorner and advanced one sample per Process call. The one-pole's
 * Process derives every mode's output from its low branch, and its MagnitudeAt evaluates the same
 * mode mix in double precision.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Selbevex.Audio.Dsp;

public enum OnePoleMode { LowPass, HighPass, AllPass, LowShelf, HighShelf }

// Topology-preserving one-pole: low/high/all-pass and shelves from a single integrator.
public struct TptOnePole
{
    float _g, _gain;
    OnePoleMode _mode;
    // The state of the recurrence v = (x - s)*g, y = v + s, s' = y + v.
    float _s;

    public static TptOnePole Create(OnePoleMode mode, float cutoffHz, float sampleRate)
    { var p = new TptOnePole(); p.Set(mode, cutoffHz, 0f, sampleRate); return p; }

    public void Reset() { _s = 0f; }

    public void Set(OnePoleMode mode, float cutoffHz, float gainDb, float sampleRate)
    {
        float fc = Math.Clamp(cutoffHz, 0.1f, sampleRate * TptSvf.MaxCutoffRatio);
        float g = MathF.Tan(MathF.PI * fc / sampleRate);
        // g/(1+g) folds the trapezoidal solve into one factor. Shelf gain is linear amplitude
        // (dB/20), unlike the SVF, and Create passes 0 dB, so shelves start flat.
        _g = g / (1f + g);
        _gain = MathF.Pow(10f, gainDb / 20f);
        _mode = mode;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Process(float x)
    {
        float v = (x - _s) * _g;
        float lp = v + _s;
        _s = DenormalGuard.Flush(lp + v);
        // For the low shelf, lp equals x at DC, giving _gain*x, and lp tends to 0 at high
        // frequency, giving x. The all-pass output is 2*lp - x.
        return _mode switch
        {
            OnePoleMode.LowPass => lp,
            OnePoleMode.HighPass => x - lp,
            OnePoleMode.AllPass => lp - (x - lp),
            OnePoleMode.LowShelf => x + (_gain - 1f) * lp,
            OnePoleMode.HighShelf => x + (_gain - 1f) * (x - lp),
            _ => lp,
        };
    }

    // Only the low branch, for callers that need just the low component.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ProcessLowPass(float x)
    {
        // Ignores _mode and advances the same state _s that Process does.
        float v = (x - _s) * _g;
        float lp = v + _s;
        _s = DenormalGuard.Flush(lp + v);
        return lp;
    }

    // The analytic magnitude response of a one-pole with these settings at `hz`, for drawing curves.
    public static double MagnitudeAt(OnePoleMode mode, double cutoffHz, double gainDb, double sampleRate, double hz)
    {
        double fc = Math.Clamp(cutoffHz, 0.1, sampleRate * TptSvf.MaxCutoffRatio);
        double g = Math.Tan(Math.PI * fc / sampleRate);
        double w = Math.Tan(Math.PI * Math.Min(hz, sampleRate * 0.5 - 1e-9) / sampleRate);
        var s = new Complex(0d, w / g);
        Complex low = 1d / (s + 1d);
        Complex high = s / (s + 1d);
        double gain = Math.Pow(10d, gainDb / 20d);
        Complex response = mode switch
        {
            OnePoleMode.LowPass => low,
            OnePoleMode.HighPass => high,
            OnePoleMode.AllPass => low - high,
            OnePoleMode.LowShelf => gain * low + high,
            OnePoleMode.HighShelf => low + gain * high,
            _ => low,
        };
        return response.Magnitude;
    }
}

// One-pole DC blocker: y = x - x1 + r*y1.
public struct DcBlocker
{
    public const float DefaultCornerHz = 5f;

    float _r, _x1, _y1;

    public static DcBlocker Create(float sampleRate, float cornerHz = DefaultCornerHz)
    { var b = new DcBlocker(); b.SetCorner(cornerHz, sampleRate); return b; }

    /// <summary>
    /// 5 Hz at 48 kHz gives r ≈ 1 - 31.42/48000 ≈ 0.99935. Corners at or above sr/(2π) clamp r to
    /// 0, leaving y = x - x1, and the 0.99999 ceiling keeps the pole below 1.
    /// </summary>
    public void SetCorner(float cornerHz, float sampleRate) =>
        _r = Math.Clamp(1f - 2f * MathF.PI * cornerHz / sampleRate, 0f, 0.99999f);

    public void Reset() { _x1 = 0f; _y1 = 0f; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Process(float x)
    {
        float y = x - _x1 + _r * _y1;
        _x1 = x; _y1 = DenormalGuard.Flush(y);
        return y;
    }
}
