namespace Selbevex.Audio;

/// <summary>Runtime state of one <c>mod.lfo</c>: its free-running progress and its held random value.</summary>
public sealed class LfoState
{
    private double _progress;
    private long _cycle = -1;
    private float _held;
    private uint _random;
    private readonly uint _seed;

    public LfoState(uint seed) => _random = _seed = seed | 1u;

    public void Reset()
    {
        _progress = 0;
        _cycle = -1;
        _held = 0f;
        _random = _seed;
    }

    /// <summary>
    /// Advances over a slice and returns the value there. <paramref name="locked"/> cycles are the
    /// song position over the cycle length (so every bar starts alike); otherwise the progress
    /// runs on at <paramref name="rate"/> from the voice's start, or from the song's start when
    /// <paramref name="worldPhase"/> is set.
    /// </summary>
    public float Render(float rate, int wave, bool locked, double cycleFrames, LfoMode mode, IReadOnlyList<LfoShape.Point>? shape,
        long songFrame, int sampleRate, bool worldPhase, int frames)
    {
        double progress;
        if (locked) progress = songFrame / Math.Max(1.0, cycleFrames);
        else if (worldPhase) progress = songFrame * (double)rate / sampleRate;
        else progress = _progress += (double)rate * frames / sampleRate;

        var position = LfoShape.Position(mode, progress);
        if (shape is { Count: >= 2 }) return LfoShape.Sample(shape, position) * 2f - 1f;
        return wave switch
        {
            1 => position < 0.5f ? 4f * position - 1f : 3f - 4f * position,
            2 => 2f * position - 1f,
            3 => position < 0.5f ? 1f : -1f,
            4 => Held((long)Math.Floor(progress)),
            _ => MathF.Sin(2f * MathF.PI * position),
        };
    }

    /// <summary>A new random value in -1..1 each cycle.</summary>
    private float Held(long cycle)
    {
        if (cycle == _cycle) return _held;
        _cycle = cycle;
        _random ^= _random << 13;
        _random ^= _random >> 17;
        _random ^= _random << 5;
        return _held = _random / (float)uint.MaxValue * 2f - 1f;
    }
}
