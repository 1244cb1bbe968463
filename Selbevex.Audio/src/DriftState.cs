namespace Selbevex.Audio;

/// <summary>Runtime state of one <c>mod.drift</c>: where it is between two random points.</summary>
public sealed class DriftState
{
    private readonly uint _seed;
    private uint _random;
    private double _progress;
    private float _from, _to;

    public DriftState(uint seed)
    {
        _random = _seed = seed | 1u;
        _to = Next();
    }

    public void Reset()
    {
        _random = _seed;
        _progress = 0;
        _from = 0f;
        _to = Next();
    }

    /// <summary>Moves on by a slice at <paramref name="rate"/> points a second, easing (cosine) from point to point.</summary>
    public float Render(float rate, int frames, int sampleRate)
    {
        _progress += Math.Max(0f, rate) * frames / (double)sampleRate;
        while (_progress >= 1)
        {
            _progress -= 1;
            _from = _to;
            _to = Next();
        }
        var ease = 0.5f - 0.5f * MathF.Cos(MathF.PI * (float)_progress);
        return _from + (_to - _from) * ease;
    }

    private float Next()
    {
        _random ^= _random << 13;
        _random ^= _random >> 17;
        _random ^= _random << 5;
        return _random / (float)uint.MaxValue * 2f - 1f;
    }
}
