/*
 * Moves a value linearly to a target over a fixed number of samples, set from milliseconds and
 * sample rate; Next advances one sample and Fill a whole block.
 */
using System.Runtime.CompilerServices;

namespace Selbevex.Audio.Dsp;

public struct LinearRamp
{
    private float _current;
    private float _target;
    private float _step;
    private int _remaining;
    private int _rampSamples;

    public LinearRamp(float timeMs, float sampleRate, float initial)
    {
        _current = initial;
        _target = initial;
        _step = 0f;
        _remaining = 0;
        _rampSamples = 0;
        SetTime(timeMs, sampleRate);
    }

    public readonly float Current => _current;
    public readonly float Target => _target;
    public readonly bool IsSettled => _remaining == 0;
    public readonly int RampSamples => _rampSamples;

    public void SetTime(float timeMs, float sampleRate)
    {
        // For example 10 ms at 48000 Hz gives 480 samples; zero or negative times give 0, so
        // targets apply at once.
        _rampSamples = Math.Max(0, (int)MathF.Round(timeMs * 0.001f * sampleRate));
    }

    public void SetTarget(float target)
    {
        // A repeated target is ignored even mid-ramp; a new one restarts a full-length ramp from
        // the current value.
        if (target == _target) return;
        _target = target;
        if (_rampSamples == 0) { _current = target; _remaining = 0; return; }
        _remaining = _rampSamples;
        _step = (target - _current) / _rampSamples;
    }

    public void Snap(float value)
    {
        _current = value;
        _target = value;
        _remaining = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Next()
    {
        if (_remaining == 0) return _current;
        _remaining--;
        // The last step lands exactly on the target instead of accumulating rounding error.
        _current = _remaining == 0 ? _target : _current + _step;
        return _current;
    }

    public void Fill(Span<float> destination)
    {
        if (IsSettled) { destination.Fill(_current); return; }
        for (int n = 0; n < destination.Length; n++) destination[n] = Next();
    }
}
