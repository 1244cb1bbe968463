namespace Selbevex.Audio;

/// <summary>
/// The legacy limiter's settings as the renderer's mixdown applies them: how the gain is staged,
/// the ceiling as a fraction of full scale, the multipliers on the down and up steps, whether the
/// gain recovers once per bar rather than after every span, and whether the whole bar is settled
/// at once.
/// </summary>
public readonly record struct LegacyLimiterSettings
{
    public LegacyLimiterStaging Staging { get; init; }
    public float Ceiling { get; init; }
    public float Down { get; init; }
    public float Up { get; init; }
    public bool PerBarRecovery { get; init; }
    public bool WholeBar { get; init; }

    /// <summary>The legacy program's limiter, which is also every control's default: two taps,
    /// full-scale ceiling, unit steps, per-bar recovery, per-span window.</summary>
    public static LegacyLimiterSettings Legacy { get; } = new()
    {
        Staging = LegacyLimiterStaging.TwoTaps,
        Ceiling = 1f,
        Down = 1f,
        Up = 1f,
        PerBarRecovery = true,
        WholeBar = false,
    };
}
