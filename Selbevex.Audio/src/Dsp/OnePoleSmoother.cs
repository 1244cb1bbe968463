/*
 * Glides a value exponentially toward its target by storing the remaining error and shrinking it
 * by a decay factor each sample, then snapping to the exact target once the error is tiny.
 */
using System.Runtime.CompilerServices;

namespace Selbevex.Audio.Dsp;

public struct OnePoleSmoother
{
    public const float SnapEpsilon = 1e-6f;

    private float _current;
    private float _target;
    private float _error;
    private float _decay;
    private float _snapBelow;

    public OnePoleSmoother(float timeMs, float sampleRate, float initial = 0f)
    {
        _current = initial;
        _target = initial;
        _error = 0f;
        _decay = 0f;
        _snapBelow = SnapThreshold(initial);
        SetTime(timeMs, sampleRate);
    }

    public readonly float Current => _current;
    public readonly float Target => _target;
    public readonly bool IsSettled => _error == 0f;
    public readonly float Coefficient => 1f - _decay;

    public void SetTime(float timeMs, float sampleRate)
    {
        float taus = timeMs * 0.001f * sampleRate;
        // After timeMs the error falls to about 37%; 1 ms at 48000 Hz gives decay ≈ 0.979, and
        // timeMs ≤ 0 gives 0, reaching the target on the next sample.
        _decay = taus <= 0f ? 0f : MathF.Exp(-1f / taus);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetTarget(float target)
    {
        if (target == _target) return;
        // Measured from the current value, so a retarget mid-glide stays continuous.
        _error = target - _current;
        _target = target;
        _snapBelow = SnapThreshold(target);
    }

    public void Snap(float value)
    {
        _current = value;
        _target = value;
        _error = 0f;
        _snapBelow = SnapThreshold(value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Next()
    {
        if (_error == 0f) return _current;
        _error *= _decay;
        if (_error > -_snapBelow && _error < _snapBelow) _error = 0f;
        _current = _target - _error;
        return _current;
    }

    public void Fill(Span<float> destination)
    {
        if (IsSettled) { destination.Fill(_current); return; }
        for (int n = 0; n < destination.Length; n++) destination[n] = Next();
    }

    /// <summary>
    /// The threshold grows with the target's size: 1e-6 near zero, 2.4e-5 for a target of 100.
    /// </summary>
    private static float SnapThreshold(float target) => MathF.Max(SnapEpsilon, MathF.Abs(target) * 2.4e-7f);
}
