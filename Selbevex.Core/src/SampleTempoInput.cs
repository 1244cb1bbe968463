/*
 * Bundles the arguments for a SampleTempoJob and creates the job from them.
 */
namespace Selbevex.Core;

/// <summary>Inputs for sample tempo detection.</summary>
public sealed record SampleTempoInput(
    float[] Mono,
    int SampleRate,
    long TotalFrames = 0,
    double? PreferBpm = null)
{
    public SampleTempoJob CreateJob()
        => new(Mono, SampleRate, TotalFrames, PreferBpm);
}
