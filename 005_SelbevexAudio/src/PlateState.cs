using MF = System.MathF;

namespace Selbevex.Audio;

/// <summary>
/// One delay line of the plate, read a given number of frames behind its write position
/// with linear interpolation.
/// </summary>
internal sealed class PlateLine
{
    private readonly float[] _ring;
    private int _write;

    public PlateLine(int capacity) => _ring = new float[Math.Max(4, capacity)];

    public void Clear()
    {
        Array.Clear(_ring);
        _write = 0;
    }

    /// <summary>A read <paramref name="d"/> frames behind the next write, linearly
    /// interpolated. At an integer <paramref name="d"/> this is the written sample
    /// itself.</summary>
    public float Tap(float d)
    {
        int n = _ring.Length;
        // d is meant to be no larger than the ring length. A larger d still wraps, because of the
        // loop below.
        float position = _write - d;
        while (position < 0) position += n;
        int i = (int)position;
        if (i >= n) i -= n;                 // float rounding can hand back exactly `n`
        // The neighbour wraps to index 0 at the end of the ring, so interpolation across the seam
        // reads the correct sample.
        int j = i + 1 >= n ? 0 : i + 1;
        float frac = position - MF.Floor(position);
        return _ring[i] + (_ring[j] - _ring[i]) * frac;
    }

    public void Push(float v)
    {
        _ring[_write] = v;
        if (++_write >= _ring.Length) _write = 0;
    }
}

/// <summary>Schroeder allpass over one <see cref="PlateLine"/>, with an arbitrary
/// (possibly modulated) delay for the plate's diffusers.</summary>
internal sealed class PlateAllpass
{
    private readonly PlateLine _line;
    public PlateAllpass(int capacity) => _line = new PlateLine(capacity);
    public void Clear() => _line.Clear();
    public float Tap(float d) => _line.Tap(d);
    public PlateLine Line => _line;

    /// <summary>v = x - g*d, where d is the delayed node; pushes v (flushed) and returns
    /// g*v + d.</summary>
    public float Process(float x, float g, float delay)
    {
        float delayed = _line.Tap(delay);
        float newNode = x - g * delayed;
        // The delayed node is read before the push, so a delay of 0 reads the oldest slot rather
        // than the value just written.
        _line.Push(DenormalGuard.Flush(newNode));
        return g * newNode + delayed;
    }
}

/// <summary>`fx.plate`'s one-pole low-pass: `open` 1 passes the input straight through,
/// `open` 0 holds the stored value.</summary>
internal struct PlateOnePole
{
    private float _store;

    public void Clear() => _store = 0f;

    public float Process(float x, float open)
    {
        // `open` works as 1 minus a feedback coefficient. For example, 0.5 moves half of the way
        // to x on each sample.
        _store = DenormalGuard.Flush(x + (_store - x) * (1f - open));
        return _store;
    }
}
