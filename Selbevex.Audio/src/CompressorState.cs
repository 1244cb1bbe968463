namespace Selbevex.Audio;

/// <summary>
/// Runtime state of one <c>fx.compressor</c>: a feed-forward compressor. The detector follows the
/// louder side of the input (or of the key pair with <c>useKeySource</c>, high-passed at
/// <c>scHighPass</c>), by peak or by 10 ms RMS; the gain computer applies <c>ratio</c> above
/// <c>threshold</c> with a soft knee <c>knee</c> dB wide; the reduction moves at <c>attack</c> and
/// <c>release</c>, and the output takes <c>makeup</c> (linear), <c>makeupDb</c> and, with
/// <c>autoMakeup</c>, half the reduction a full-scale signal would get.
/// </summary>
internal sealed class CompressorState
{
    private readonly int _sampleRate;
    private float _reductionDb, _meanSquare, _keyLowL, _keyLowR;

    public CompressorState(int sampleRate) => _sampleRate = sampleRate;

    public void Reset() => _reductionDb = _meanSquare = _keyLowL = _keyLowR = 0f;

    /// <summary>The gain change in dB (at most 0) the curve gives a level.</summary>
    internal static float CurveDb(float levelDb, float thresholdDb, float ratio, float kneeDb)
    {
        var over = levelDb - thresholdDb;
        var slope = 1f / Math.Max(1f, ratio) - 1f;
        if (kneeDb > 0f && Math.Abs(over) <= kneeDb / 2f)
            return slope * (over + kneeDb / 2f) * (over + kneeDb / 2f) / (2f * kneeDb);
        return over > 0f ? slope * over : 0f;
    }

    public void Render(float[] inL, float[] inR, float[]? keyL, float[]? keyR, float threshold, float ratio, float knee, bool rms,
        float attack, float release, float makeup, float makeupDb, bool autoMakeup, float scHighPass, int n, float[] outL, float[] outR)
    {
        var attackCoefficient = 1f - MathF.Exp(-1f / (Math.Max(0.0005f, attack) * _sampleRate));
        var releaseCoefficient = 1f - MathF.Exp(-1f / (Math.Max(0.01f, release) * _sampleRate));
        var rmsCoefficient = 1f - MathF.Exp(-1f / (0.01f * _sampleRate));
        var highPass = scHighPass > 0f ? 1f - MathF.Exp(-2f * MathF.PI * scHighPass / _sampleRate) : 0f;
        var fixedDb = makeupDb + (autoMakeup ? -CurveDb(0f, threshold, ratio, knee) / 2f : 0f);
        var fixedGain = Math.Max(0f, makeup) * MathF.Pow(10f, fixedDb / 20f);
        for (var i = 0; i < n; i++)
        {
            float sideL = inL[i], sideR = inR[i];
            if (keyL is not null && keyR is not null)
            {
                sideL = keyL[i];
                sideR = keyR[i];
                if (highPass > 0f)
                {
                    _keyLowL += (sideL - _keyLowL) * highPass;
                    _keyLowR += (sideR - _keyLowR) * highPass;
                    sideL -= _keyLowL;
                    sideR -= _keyLowR;
                }
            }
            var peak = MathF.Max(MathF.Abs(sideL), MathF.Abs(sideR));
            float level;
            if (rms)
            {
                _meanSquare += (peak * peak - _meanSquare) * rmsCoefficient;
                level = MathF.Sqrt(_meanSquare);
            }
            else level = peak;
            var levelDb = level > 1e-6f ? 20f * MathF.Log10(level) : -120f;
            var target = CurveDb(levelDb, threshold, ratio, knee);
            // More reduction moves at the attack rate, less at the release rate.
            _reductionDb += (target - _reductionDb) * (target < _reductionDb ? attackCoefficient : releaseCoefficient);
            var gain = MathF.Pow(10f, _reductionDb / 20f) * fixedGain;
            outL[i] = inL[i] * gain;
            outR[i] = inR[i] * gain;
        }
    }
}
