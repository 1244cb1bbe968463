/*
 * Runs a HalfbandFilter in polyphase form for 2x interpolation (Up) and 2x decimation (Down),
 * using the side taps and treating the centre tap as a plain delay. Each history array is twice
 * the branch length m, and every sample is written at both p and p+m, so a full window starts at p
 * without wrapping.
 */
using System.Runtime.CompilerServices;

namespace Selbevex.Audio.Dsp;

internal sealed class HalfbandStage
{
    private readonly float[] _b;
    private readonly int _m;
    private readonly int _k;

    private readonly float[] _upHist;
    private int _upPos;

    private readonly float[] _evenHist;
    private readonly float[] _oddHist;
    private int _downPos;

    public HalfbandStage(HalfbandFilter filter)
    {
        _b = filter.Branch;
        _m = _b.Length;
        _k = filter.K;
        _upHist = new float[_m * 2];
        _evenHist = new float[_m * 2];
        _oddHist = new float[_m * 2];
    }

    public void Reset()
    {
        Array.Clear(_upHist);
        Array.Clear(_evenHist);
        Array.Clear(_oddHist);
        _upPos = 0;
        _downPos = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Up(float x, out float y0, out float y1)
    {
        int p = _upPos == 0 ? _m - 1 : _upPos - 1;
        _upPos = p;
        float[] h = _upHist;
        h[p] = x;
        h[p + _m] = x;
        // Doubling makes up the gain lost by inserting samples; the other output is the centre
        // branch, 0.5 × 2, so just the input delayed by K.
        y0 = 2f * Dot(_b, h, p);
        y1= h[p + _k];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float Dot(float[] taps, float[] history, int offset)
    {
        int length = taps.Length;
        float acc = 0f;
        // The taps are symmetric, so each first-half tap multiplies a mirrored pair of history
        // values.
        int half = length >> 1;
        for (int i = 0; i < half; i++)
            acc += taps[i] * (history[offset + i] + history[offset + length - 1 - i]);
        return acc;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Down(float even, float odd)
    {
        int p = _downPos == 0 ? _m - 1 : _downPos - 1;
        _downPos = p;
        float[] e = _evenHist;
        float[] o = _oddHist;
        e[p] = even;
        e[p + _m] = even;
        o[p] = odd;
        o[p + _m] = odd;
        return Dot(_b, e, p) + (0.5f * o[p + _k + 1]);
    }
}
