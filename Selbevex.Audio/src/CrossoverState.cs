using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>
/// Runtime state of one <c>fx.crossover</c> or <c>fx.allpass</c>. Each band is two Butterworth
/// sections in series; the low and high bands sum to the second-order allpass (Q 1/√2) the
/// allpass renders on its own.
/// </summary>
public sealed class CrossoverState
{
    private const float Butterworth = 0.70710677f;
    private readonly int _sampleRate;
    private readonly TptSvf[] _filters = new TptSvf[8];
    private float _freq = -1f;

    public CrossoverState(int sampleRate) => _sampleRate = sampleRate;

    public void Reset()
    {
        for (var i = 0; i < _filters.Length; i++) _filters[i].Reset();
    }

    private void Tune(float freq, bool allpass)
    {
        if (freq == _freq) return;
        _freq = freq;
        for (var i = 0; i < _filters.Length; i++)
            _filters[i].Set(allpass ? SvfMode.AllPass : i < 4 ? SvfMode.LowPass : SvfMode.HighPass, freq, Butterworth, 0f, _sampleRate);
    }

    /// <summary>Filters 0,1 (left) and 2,3 (right) make the low band, 4..7 the high band.</summary>
    public void Split(float freq, float[] inL, float[] inR, int count, float[] lowL, float[] lowR, float[] highL, float[] highR)
    {
        Tune(freq, false);
        for (var i = 0; i < count; i++)
        {
            lowL[i] = _filters[1].Process(_filters[0].Process(inL[i]));
            lowR[i] = _filters[3].Process(_filters[2].Process(inR[i]));
            highL[i] = _filters[5].Process(_filters[4].Process(inL[i]));
            highR[i] = _filters[7].Process(_filters[6].Process(inR[i]));
        }
    }

    public void Allpass(float freq, float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        Tune(freq, true);
        for (var i = 0; i < count; i++)
        {
            outL[i] = _filters[0].Process(inL[i]);
            outR[i] = _filters[1].Process(inR[i]);
        }
    }
}
