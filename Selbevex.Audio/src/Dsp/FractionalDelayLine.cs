/*
 * Stores recent samples in a power-of-two ring buffer and reads them back at integer, linearly
 * interpolated or cubic Hermite delays, each counted back from the newest written sample. Index
 * wrapping uses the mask instead of a modulo, and every read clamps its delay to the buffer's
 * range.
 */
using System.Runtime.CompilerServices;

namespace Selbevex.Audio.Dsp;

public sealed class FractionalDelayLine
{
    private readonly float[] _buffer;
    private readonly int _mask;
    private int _write;

    public FractionalDelayLine(int maxDelaySamples)
    {
        // Adds four spare slots, then rounds up to a power of two: 100 requested gives 104 needed,
        // a 128-slot buffer and MaxDelay 124.
        int needed = Math.Max(4, maxDelaySamples + 4);
        int size = 1;
        while (size < needed) size <<= 1;
        _buffer = new float[size];
        _mask = size - 1;
    }

    public int MaxDelay => _buffer.Length - 4;

    public void Clear()
    {
        Array.Clear(_buffer);
        _write = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Write(float x)
    {
        // Advancing before storing makes delay 0 read the sample just written.
        _write = (_write + 1) & _mask;
        _buffer[_write] = DenormalGuard.Flush(x);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ReadInteger(int delay)
    {
        delay = Math.Clamp(delay, 0, MaxDelay);
        return _buffer[(_write - delay) & _mask];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ReadLinear(float delay)
    {
        delay = Math.Clamp(delay, 0f, MaxDelay);
        int whole = (int)delay;
        float frac = delay - whole;
        int i0 = (_write - whole) & _mask;
        int i1 = (i0 - 1) & _mask;
        float a = _buffer[i0];
        return a + ((_buffer[i1] - a) * frac);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float ReadHermite(float delay)
    {
        delay = Math.Clamp(delay, 1f, MaxDelay);
        int whole = (int)delay;
        float frac = delay - whole;
        int i0 = (_write - whole) & _mask;

        // xm1 is one sample newer than x0, which is why the delay is clamped to at least 1.
        float xm1 = _buffer[(i0 + 1) & _mask];
        float x0 = _buffer[i0];
        float x1 = _buffer[(i0 - 1) & _mask];
        float x2 = _buffer[(i0 - 2) & _mask];

        float c = (x1 - xm1) * 0.5f;
        float v = x0 - x1;
        float w = c + v;
        float a = w + v + ((x2 - x0) * 0.5f);
        float b = w + a;
        return ((((a * frac) - b) * frac + c) * frac) + x0;
    }
}
