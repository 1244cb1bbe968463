namespace Selbevex.Audio;

/// <summary>
/// The MNTS 5.0 onset engine's settings, in milliseconds: the grain it splices, how far either side of
/// the ideal position it searches for the best-matching splice and over how much audio it compares,
/// how long it plays on unstretched after a snapped onset, the cross-fade into (attack) and out of
/// (release) a snap, and how far before an onset a snapped grain starts.
/// </summary>
internal readonly record struct Mnts5Params(int SampleRate, double GrainMs, double SearchMs, double CorrelationMs,
    double HoldMs, double AttackMs, double ReleaseMs, double PreRollMs)
{
    /// <summary>A duration in whole frames at the sample rate.</summary>
    public int Frames(double ms) => (int)Math.Round(ms * 0.001 * SampleRate);
}
