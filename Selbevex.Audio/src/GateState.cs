/*
 * Follows the louder of two detector channels with a peak detector that rises at once and falls
 * exponentially, and gates on it with hysteresis. Reaching the threshold opens the gate and
 * reloads the hold count; closing waits until the hold has run out and the detector is below the
 * lower tolerance level. One smoothed gain, eased towards 1 or the range floor, multiplies both
 * channels, and each block records its deepest reduction and its final openness for the meters.
 */
namespace Selbevex.Audio;

using System;

/// <summary>
/// Open and close. Above the threshold it opens at once; below it holds for
/// <c>hold</c> seconds, then closes once the detector has fallen below the
/// threshold less the tolerance. One gain drives both channels.
/// </summary>
public sealed class GateState : IMeterSource
{
    private readonly float _sampleRate;
    private readonly float _detectorRelease;

    private float _detector;
    private bool _open;
    private int _holdLeft;
    private bool _primed;
    private LevelFollower _level;
    private float _lastReductionDb;
    private float _lastOpen;
    private float _gain = 1f;

    public GateState(int sampleRate)
    {
        _sampleRate = sampleRate;
        // Fixed per-sample fall coefficient for the detector; at 48 kHz the 8 ms time constant is
        // 384 samples, which gives about 0.0026.
        _detectorRelease = 1f - MathF.Exp(-1f / (GateModule.DetectorReleaseMs / 1000f * sampleRate));
    }

    public bool IsQuiet => true;
    public bool IsOpen => _open;

    public bool TryReadMeter(string meterId, out float value)
    {
        switch (meterId)
        {
            case "in": value = _level.Db; return true;
            case "gr": value = _lastReductionDb; return true;
            case "gate": value = _lastOpen; return true;
            default: value = 0f; return false;
        }
    }

    public void Reset()
    {
        _detector = 0f;
        _open = false;
        _holdLeft = 0;
        _gain = 1f;
        _primed = false;
        _level.Reset();
        _lastReductionDb = 0f;
        _lastOpen = 0f;
    }

    /// <summary>
    /// One-pole step size for a time constant in seconds, floored at 5e-5 s; for example, a 0.1 s
    /// release at 48 kHz spans 4800 samples and gives about 0.00021.
    /// </summary>
    private static float Coefficient(float seconds, float sampleRate)
        => 1f - MathF.Exp(-1f / (MathF.Max(5e-5f, seconds) * sampleRate));

    public void Render(
        float thresholdDb, float toleranceDb, float attack, float hold, float release,
        float rangeDb, bool flip,
        float[] inL, float[] inR, float[] keyL, float[] keyR, bool useKey,
        int count, float[] outL, float[] outR)
    {
        var open = MathF.Pow(10f, Math.Clamp(thresholdDb, GateModule.ThresholdMin, GateModule.ThresholdMax) / 20f);
        var close = open * MathF.Pow(10f, -Math.Clamp(toleranceDb, 0f, GateModule.ToleranceMax) / 20f);
        // Range at its minimum gives a true zero floor; otherwise -20 dB, for example, gives 0.1.
        var floor = rangeDb <= GateModule.RangeMin
            ? 0f
            : MathF.Pow(10f, Math.Clamp(rangeDb, GateModule.RangeMin, 0f) / 20f);

        var attackAlpha = Coefficient(Math.Clamp(attack, GateModule.AttackMin, GateModule.AttackMax), _sampleRate);
        var releaseAlpha = Coefficient(Math.Clamp(release, GateModule.ReleaseMin, GateModule.ReleaseMax), _sampleRate);
        var holdFrames = (int)(Math.Clamp(hold, 0f, GateModule.HoldMax) * _sampleRate);

        if (!_primed)
        {
            // Start from the closed state so the first block does not ramp
            // down from unity.
            _primed = true;
            // With flip the closed state passes at unity, so that becomes the starting gain.
            _gain = flip ? 1f : floor;
        }

        var detectorL = useKey ? keyL : inL;
        var detectorR = useKey ? keyR : inR;

        _level.Observe(detectorL.AsSpan(0, count));
        _level.Observe(detectorR.AsSpan(0, count));

        var minGain = 1f;
        var lastOpen = 0f;

        for (var i = 0; i < count; i++)
        {
            var peak = MathF.Max(MathF.Abs(detectorL[i]), MathF.Abs(detectorR[i]));
            // Peaks are taken at once; lower values only pull the detector down gradually.
            _detector = peak > _detector ? peak : _detector + (peak - _detector) * _detectorRelease;

            if (_detector >= open)
            {
                _open = true;
                _holdLeft = holdFrames;
            }
            else
            {
                if (_holdLeft > 0)
                {
                    _holdLeft--;
                }

                // With hold at 0 the gate closes on the first frame below close, and between close
                // and open it keeps its current state.
                if (_open && _holdLeft == 0 && _detector < close)
                {
                    _open = false;
                }
            }

            // Flip swaps the open and closed gains.
            var openGain = _open != flip ? 1f : floor;

            // Asymmetric one-pole: ease in to a higher target with attack,
            // fall back with release.
            _gain += (openGain - _gain) * (openGain > _gain ? attackAlpha : releaseAlpha);
            _gain = DenormalGuard.Flush(_gain);

            outL[i] = inL[i] * _gain;
            outR[i] = inR[i] * _gain;

            if (_gain < minGain)
            {
                minGain = _gain;
            }

            // Openness of the final frame: a floor of 0.1 and a gain of 0.55 give 0.5; a floor of
            // 1 leaves no span to measure, so 1 is reported.
            lastOpen = floor >= 1f ? 1f : Math.Clamp((_gain - floor) / (1f - floor), 0f, 1f);
        }

        // The deepest gain in the block becomes a positive reduction, so 0.1 gives 20 dB; gains at
        // or below 1e-5 read 100 so the log never sees zero, and an empty block reads 0.
        _lastReductionDb = minGain >= 1f ? 0f : minGain <= 1e-5f
            ? 100f
            : -20f * MathF.Log10(minGain);
        _lastOpen = lastOpen;
    }
}
