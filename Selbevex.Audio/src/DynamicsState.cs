/*
 * Runs a stereo block through a dynamics stage. On each call, Render cleans and clamps the
 * incoming parameters and sets them as targets for per-sample smoothers. Each sample is scaled by
 * the input gain, and the louder channel drives a dB envelope with attack and release. A transfer
 * curve maps that envelope to an output level, and the difference is applied as gain. The meters
 * report what the latest Render left behind. Reset clears the envelope and meters and makes the
 * next Render jump straight to its targets.
 */
using Selbevex.Core;
using System;
using System.Runtime.CompilerServices;

namespace Selbevex.Audio;

public sealed class DynamicsState : IMeterSource
{
    private const float SmoothMs = 20f;

    private readonly float _sampleRate;
    /// <summary>
    /// When false, the next Render snaps every smoother to its target instead of ramping from the
    /// constructor defaults.
    /// </summary>
    private bool _primed;

    private Dsp.OnePoleSmoother _inGain;
    private Dsp.OnePoleSmoother _outGain;
    private Dsp.OnePoleSmoother _lowThreshold;
    private Dsp.OnePoleSmoother _lowRatio;
    private Dsp.OnePoleSmoother _highThreshold;
    private Dsp.OnePoleSmoother _highRatio;
    private Dsp.OnePoleSmoother _knee;

    private LevelFollower _level;
    private float _lastChangeDb;
    /// <summary>
    /// Detector envelope in dB, where -120 is the floor used for silence.
    /// </summary>
    private float _envDb = -120f;

    public DynamicsState(int sampleRate)
    {
        _sampleRate = sampleRate;
        _inGain = new(SmoothMs, sampleRate, 1f);
        _outGain = new(SmoothMs, sampleRate, 1f);
        _lowThreshold = new(SmoothMs, sampleRate, -40f);
        _lowRatio = new(SmoothMs, sampleRate, 2f);
        _highThreshold = new(SmoothMs, sampleRate, -12f);
        _highRatio = new(SmoothMs, sampleRate, 4f);
        _knee = new(SmoothMs, sampleRate, 6f);
    }
    public bool IsQuiet => true;

    public bool TryReadMeter(string meterId, out float value)
    {
        switch (meterId)
        {
            case "in":
                value = _level.Db;
                return true;
            case "gr":
                value = _lastChangeDb;
                return true;
            default:
                value = 0f;
                return false;
        }
    }

    public void Reset()
    {
        _envDb = -120f;
        _primed = false;
        _level.Reset();
        _lastChangeDb = 0f;
    }

    /// <summary>
    /// Gives the one-pole step for a time constant. For 0.005 s at 48000 Hz, 1 - exp(-1/240) ≈
    /// 0.00416. The lower bound keeps the divisor above zero.
    /// </summary>
    private static float Coefficient(float seconds, float sampleRate)
    {
        return 1f - MathF.Exp(-1f / (Math.Max(0.00005f, seconds) * sampleRate));
    }

    /// <summary>
    /// A NaN or infinite value gives the fallback. Any other value is clamped to the range.
    /// </summary>
    private static float Clean(float value, float min, float max, float fallback)
    {
        if (!float.IsFinite(value)) return fallback;
        return Math.Clamp(value, min, max);
    }

    public unsafe void Render(
        float inGainDb,
        float lowThresholdDb,
        float lowRatio,
        float highThresholdDb,
        float highRatio,
        float kneeDb,
        float attack,
        float release,
        float outGainDb,
        float[] inL,
        float[] inR,
        int count,
        float[] outL,
        float[] outR)
    {
        // 10^(dB/20) as a linear factor: 6 dB gives about 2.0.
        _inGain.SetTarget(MathF.Pow(10f, Clean(inGainDb, -24f, 24f, 0f) / SmoothMs));
        _outGain.SetTarget(MathF.Pow(10f, Clean(outGainDb, -24f, 24f, 0f) / SmoothMs));
        _lowThreshold.SetTarget(Clean(lowThresholdDb, -80f, 0f, -40f));
        _lowRatio.SetTarget(Clean(lowRatio, 0.5f, 20f, 1f));
        _highThreshold.SetTarget(Clean(highThresholdDb, -80f, 0f, -12f));
        _highRatio.SetTarget(Clean(highRatio, 0.5f, 20f, 1f));
        _knee.SetTarget(Clean(kneeDb, 0f, 24f, 0f));
        if (!_primed) { _primed = true; _inGain.Snap(_inGain.Target); _outGain.Snap(_outGain.Target); _lowThreshold.Snap(_lowThreshold.Target); _lowRatio.Snap(_lowRatio.Target); _highThreshold.Snap(_highThreshold.Target); _highRatio.Snap(_highRatio.Target); _knee.Snap(_knee.Target); }
        float attackCoeff = Coefficient(Clean(attack, 0.0001f, 0.5f, 0.005f), _sampleRate);
        float releaseCoeff = Coefficient(Clean(release, 0.005f, 2f, 0.08f), _sampleRate);
        // minGain keeps the per-sample gain change with the largest magnitude.
        float peak = 0f, minGain = 0f;
        for (int i = 0; i < count; i++)
        {
            float gain = _inGain.Next();
            float sampleL = inL[i] * gain, sampleR = inR[i] * gain;
            float rectified = MathF.Max(MathF.Abs(sampleL), MathF.Abs(sampleR));
            // A non-finite peak is left out so the level meter stays finite.
            if (rectified > peak && float.IsFinite(rectified)) peak = rectified;
            // Samples at or below 1e-6, and NaN, map to -120 dB rather than taking a log of zero.
            float detectorDb = rectified > 0.000001f ? 20f * MathF.Log10(rectified) : -120f;
            // Attack applies while the detector rises above the envelope, and release applies
            // while it falls.
            _envDb += (detectorDb - _envDb) * (detectorDb > _envDb ? attackCoeff : releaseCoeff);
            // Each smoother advances exactly once per sample here.
            var transfer = new TransferSettings(
                _highThreshold.Next(),
                _highRatio.Next(),
                _knee.Next(),
                1000f,
                _lowThreshold.Next(),
                _lowRatio.Next(),
                0f);
            float gainChange = TransferCurveMath.OutputDb(TransferCurveMode.PowerWah, ref transfer, _envDb) - _envDb;
            float outputGain = MathF.Pow(10f, gainChange / SmoothMs) * _outGain.Next();
            if (MathF.Abs(gainChange) > MathF.Abs(minGain)) minGain = gainChange;
            float left = sampleL * outputGain, right = sampleR * outputGain;
            // An infinite input pushes the envelope to infinity, so resetting it here keeps later
            // samples from staying silent.
            if (!float.IsFinite(left) || !float.IsFinite(right)) { _envDb = -120f; left = right = 0f; }
            outL[i] = left;
            outR[i] = right;
        }
        // The block peak is passed as a one-element span.
        float* level = stackalloc float[1]; level[0] = peak;
        _level.Observe(new ReadOnlySpan<float>(level, 1));
        // Reduction is reported as a positive value: a change of -6 dB reads as 6.
        _lastChangeDb = -minGain;
    }
}
