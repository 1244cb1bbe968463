/*
 * Reads a fractional delay from a FractionalDelayLine by first-order allpass interpolation,
 * keeping the filter's last output as per-reader state that Reset clears.
 */
using System.Runtime.CompilerServices;

namespace Selbevex.Audio.Dsp;

public struct AllpassReader
{
    private float _previousOut;

    public void Reset() => _previousOut = 0f;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Read(FractionalDelayLine line, float delay)
    {
        delay = Math.Clamp(delay, 0.5f, line.MaxDelay - 1);
        int whole = (int)delay;
        float frac = delay - whole;
        // Keeps frac within [0.5, 1.5): delay 3.25 becomes whole 2, frac 1.25, giving c ≈ -0.11.
        if (frac < 0.5f)
        {
            whole--;
            frac += 1f;
        }

        float c = (1f - frac) / (1f + frac);
        float x = line.ReadInteger(whole);
        float y = line.ReadInteger(whole + 1);
        float output = (c * (x - _previousOut)) + y;
        _previousOut = DenormalGuard.Flush(output);
        return output;
    }
}
