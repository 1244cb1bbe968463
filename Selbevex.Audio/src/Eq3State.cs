/*
 * Three filters run in series per side, with each side keeping its own filter state.
 */
using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>Runtime state of one <c>fx.eq3</c>: a shelf, bell and shelf per side.</summary>
internal sealed class Eq3State
{
    private readonly int _sampleRate;
    private readonly TptSvf[] _bands = new TptSvf[6];

    public Eq3State(int sampleRate)
    {
        _sampleRate = sampleRate;
        for (var i = 0; i < _bands.Length; i++) _bands[i] = TptSvf.Create(sampleRate);
    }

    public void Reset()
    {
        for (var i = 0; i < _bands.Length; i++) _bands[i].Reset();
    }

    public void Render(float lowGain, float lowFreq, float midGain, float midFreq, float midQ, float highGain, float highFreq,
        float[] inL, float[] inR, int n, float[] outL, float[] outR)
    {
        // Filters are set once per block, so control changes take effect at block boundaries; band
        // index is side × 3 plus 0 for the low shelf, 1 for the bell and 2 for the high shelf.
        for (var side = 0; side < 2; side++)
        {
            _bands[side * 3].Set(SvfMode.LowShelf, lowFreq, Eq3Module.ShelfQ, lowGain, _sampleRate);
            _bands[side * 3 + 1].Set(SvfMode.Bell, midFreq, midQ, midGain, _sampleRate);
            _bands[side * 3 + 2].Set(SvfMode.HighShelf, highFreq, Eq3Module.ShelfQ, highGain, _sampleRate);
        }
        for (var i = 0; i < n; i++)
        {
            // Left passes through bands 0, 1, 2 in order, and right through bands 3, 4, 5.
            outL[i] = _bands[2].Process(_bands[1].Process(_bands[0].Process(inL[i])));
            outR[i] = _bands[5].Process(_bands[4].Process(_bands[3].Process(inR[i])));
        }
    }
}
