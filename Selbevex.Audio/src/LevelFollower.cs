namespace Selbevex.Audio;

/// <summary>
/// A peak meter for a module's level readout: each observed block raises the held peak to its own
/// loudest sample, and between blocks the held peak falls, so the readout follows the signal
/// without flickering. A default value is a silent follower.
/// </summary>
public struct LevelFollower
{
    /// <summary>The floor of the readout, and what silence reads.</summary>
    public const float FloorDb = -120f;

    /// <summary>Share of the held peak kept per observed block (about −0.9 dB).</summary>
    private const float Fall = 0.9f;

    private float _peak;

    /// <summary>The held peak in dB full scale, never below <see cref="FloorDb"/>.</summary>
    public readonly float Db => _peak > 1e-6f ? 20f * MathF.Log10(_peak) : FloorDb;

    public void Observe(ReadOnlySpan<float> block)
    {
        float peak = 0f;
        foreach (float x in block)
        {
            float a = MathF.Abs(x);
            // A non-finite sample never enters the peak, so the readout stays finite.
            if (a > peak && float.IsFinite(a)) peak = a;
        }
        _peak = MathF.Max(peak, _peak * Fall);
    }

    public void Reset() => _peak = 0f;
}
