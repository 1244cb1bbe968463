namespace Selbevex.Audio;

/// <summary>Picks the MNTS 5.3 algorithm for a region.</summary>
public static class Mnts5Smart
{
    /// <summary>
    /// The vocoder for a tonal region, the onset edit for everything else.
    /// </summary>
    public static IRegionStretcher Region(
        in LoopedRegionSource left, in LoopedRegionSource right,
        int sampleRate, double startPosition, StretchOptions options)
    {
        var t = Mnts5Tonality.Measure(left, right, left.Length, sampleRate);

        // A region that asked to keep its formants always goes to the vocoder.
        if (!options.PreserveFormants && !Mnts5Tonality.IsTonal(t))
            return new Mnts5RegionStretcher(left, right, sampleRate, startPosition);

        return Mnts5HybridRegionStretcher.Lite(left, right, sampleRate, startPosition, options);
    }

    /// <summary>
    /// The tonality score and whether the decision went to the vocoder,
    /// for the engine's logs.
    /// </summary>
    public static (double tonality, bool vocoder) Decide(
        in LoopedRegionSource left, in LoopedRegionSource right,
        int sampleRate, bool preserveFormants = false)
    {
        var t = Mnts5Tonality.Measure(left, right, left.Length, sampleRate);
        // Matches the decision in Region: formant preservation forces the vocoder regardless of
        // the score.
        return (t, preserveFormants || Mnts5Tonality.IsTonal(t));
    }
}
