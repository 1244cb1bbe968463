using System;

namespace Selbevex.Audio;

/// <summary>
/// The legacy feed controls slew by a fixed `rate` per audio SAMPLE:
/// `current = current + (target - current) * rate`, snapping to the target once
/// the remaining distance is negligible. The `rate` was tuned at 44.1 kHz and
/// is scaled for other output rates so the time constant stays the same.
/// </summary>
public sealed class LegacyControlSlew
{
    public const float LegacyRatePerSample = 0.0025f;
    public const int LegacySampleRate = 44100;
    /// <summary>Distance to the target below which the slew snaps onto it.</summary>
    private const float SnapDistance = 1e-06f;

    /// <summary>
    /// Each step keeps (1 - rate) of the remaining distance. At 88200 Hz that factor is 0.9975^0.5,
    /// giving a rate near 0.00125; at 22050 Hz it is 0.9975^2, giving 0.00499375. The rate stays
    /// between 0 and 1, so a step never overshoots.
    /// </summary>
    private readonly float _rate;
    private float _value;
    private bool _primed;

    public LegacyControlSlew(int sampleRate)
    {
        // The legacy 0.0025 rate was tuned at 44.1 kHz; keep that exact value
        // there and scale it to other output rates with the same time constant.
        // A sample rate below 1 is treated as 1 rather than dividing by zero.
        _rate = sampleRate == LegacySampleRate
            ? LegacyRatePerSample
            : 1.0f - MathF.Pow(1.0f - LegacyRatePerSample, LegacySampleRate / (float)Math.Max(1, sampleRate));
    }

    public float Rate => _rate;

    /// <summary>The current (pre-step) slewed value.</summary>
    public float Value => _value;

    /// <summary>Forget the current position; the next Step snaps straight to its target.</summary>
    public void Reset() => _primed = false;

    /// <summary>
    /// Has the slew reached its target? An unprimed slew counts as settled.
    /// </summary>
    public bool IsSettledAt(float target) => !_primed || _value == target;

    /// <summary>Pin the position outright; the next Step continues from here rather than snapping.</summary>
    public void Hold(float target)
    {
        _value = target;
        _primed = true;
    }

    /// <summary>
    /// Advance the slew one sample at the rate for the configured sample rate.
    /// </summary>
    public float Step(float target)
    {
        // The first step after construction or Reset jumps straight to the target instead of
        // gliding up from zero.
        if (!_primed)
        {
            _primed = true;
            _value = target;
            return _value;
        }
        float value = _value + (target - _value) * _rate;
        // Without this snap the value only approaches the target geometrically and might never
        // equal it exactly, so IsSettledAt, which compares exactly, could stay false.
        // A step that rounds back to the same value can make no further progress, so it snaps too.
        if (MathF.Abs(target - value) < SnapDistance || value == _value) value = target;
        _value = value;
        return value;
    }
}
