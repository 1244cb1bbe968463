namespace Selbevex.Audio;

/// <summary>
/// A power-of-two ring of stereo frames addressed by stream position (sigma), with whether the channel was
/// active and its fader at each frame.
/// </summary>
internal sealed class LaneRing
{
    private readonly short[] _l, _r;
    private readonly bool[] _active;
    private readonly float[] _fader;
    private readonly int _mask;

    public LaneRing(int capacity)
    {
        _l = new short[capacity];
        _r = new short[capacity];
        _active = new bool[capacity];
        _fader = new float[capacity];
        _mask = capacity - 1;
    }

    /// <summary>Frames <paramref name="from"/>..<paramref name="to"/> of the buffers, the first at <paramref name="sigma"/>.</summary>
    public void Write(long sigma, short[] l, short[] r, int from, int to, bool active, float fader)
    {
        for (int i = from; i < to; i++)
        {
            int slot = (int)((sigma + i - from) & _mask);
            _l[slot] = l[i];
            _r[slot] = r[i];
            _active[slot] = active;
            _fader[slot] = fader;
        }
    }

    /// <summary>Accumulator frames, clamped to 16 bits; always active at unity.</summary>
    public void WriteClamped(long sigma, int[] l, int[] r, int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            int slot = (int)((sigma + i - from) & _mask);
            _l[slot] = (short)Math.Clamp(l[i], short.MinValue, short.MaxValue);
            _r[slot] = (short)Math.Clamp(r[i], short.MinValue, short.MaxValue);
            _active[slot] = true;
            _fader[slot] = 1f;
        }
    }

    /// <summary>Reads into <paramref name="from"/>..<paramref name="to"/> of the buffers, the first from <paramref name="sigma"/>.</summary>
    public void ReadInto(long sigma, short[] l, short[] r, int from, int to)
    {
        for (int i = from; i < to; i++)
        {
            int slot = (int)((sigma + i - from) & _mask);
            l[i] = _l[slot];
            r[i] = _r[slot];
        }
    }

    public bool ActiveAt(long sigma) => _active[(int)(sigma & _mask)];

    public float FaderAt(long sigma) => _fader[(int)(sigma & _mask)];
}
