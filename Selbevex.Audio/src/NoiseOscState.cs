/*
 * Fills a buffer with noise from a seeded xorshift generator: each sample takes one white value in
 * [−1, 1], and kind 1 sums six one-pole sections plus a direct term, scales by 0.11 and clamps.
 * Reset restores the seed and filter state, so a seed replays its sequence.
 */
namespace Selbevex.Audio;

/// <summary>
/// Noise source: white (xorshift32) or pink (six-pole filtered white noise).
/// </summary>
internal sealed class NoiseOscState
{
    private uint _rng;
    private readonly uint _seed;
    private float _p0, _p1, _p2, _p3, _p4, _p5;

    public NoiseOscState(uint seed)
    {
        // Setting the low bit keeps the state nonzero, because xorshift started from zero would
        // stay zero.
        _seed = seed | 1u;
        _rng = _seed;
    }

    public void Reset()
    {
        _rng = _seed;
        _p0 = _p1 = _p2 = _p3 = _p4 = _p5 = 0f;
    }

    private float NextWhite()
    {
        _rng ^= _rng << 13;
        _rng ^= _rng >> 17;
        _rng ^= _rng << 5;
        return (_rng / (float)uint.MaxValue) * 2f - 1f;
    }

    public void Render(int kind, float level, int from, int to, float[] outBuf)
    {
        var pink = kind == 1;
        for (var i = from; i < to; i++)
        {
            var white = NextWhite();
            float sample;
            if (pink)
            {
                _p0 = 0.99886f * _p0 + white * 0.0555179f;
                _p1 = 0.99332f * _p1 + white * 0.0750759f;
                _p2 = 0.96900f * _p2 + white * 0.1538520f;
                _p3 = 0.86650f * _p3 + white * 0.3104856f;
                _p4 = 0.55000f * _p4 + white * 0.5329522f;
                _p5 = -0.7616f * _p5 - white * 0.0168980f;
                sample = (_p0 + _p1 + _p2 + _p3 + _p4 + _p5 + white * 0.5362f) * 0.11f;
                sample = Math.Clamp(sample, -1f, 1f);
            }
            else
            {
                sample = white;
            }
            // Writes from index 0, so outBuf needs to − from slots.
            outBuf[i - from] = sample * level;
        }
    }
}
