namespace Selbevex.Audio;

/// <summary>Runtime state of one <c>mod.follower</c>: the envelope it holds.</summary>
public sealed class FollowerState
{
    private readonly int _sampleRate;
    private float _envelope;

    public FollowerState(int sampleRate) => _sampleRate = sampleRate;

    public void Reset() => _envelope = 0f;

    /// <summary>Follows the louder side's magnitude with one-pole attack and release; returns the envelope after the slice.</summary>
    public float Render(float attack, float release, float[] inL, float[] inR, int count)
    {
        var up = 1f - MathF.Exp(-1f / (Math.Clamp(attack, 0.0001f, 1f) * _sampleRate));
        var down = 1f - MathF.Exp(-1f / (Math.Clamp(release, 0.005f, 2f) * _sampleRate));
        for (var i = 0; i < count; i++)
        {
            var level = Math.Min(1f, Math.Max(Math.Abs(inL[i]), Math.Abs(inR[i])));
            _envelope = DenormalGuard.Flush(_envelope + (level - _envelope) * (level > _envelope ? up : down));
        }
        return _envelope;
    }
}
