namespace Selbevex.Core;

/// <summary>
/// How a sample clip's drawn face splits into its lead-in part and its looping part, given the
/// clip's content offset and length.
/// </summary>
public static class SampleClipFace
{
    private const float SnapFraction = 0.0001f;

    /// <summary>
    /// Lays out a clip face. At an offset past the lead-in, or without one, the face is loop only,
    /// starting at the offset's fraction of a region pass. Otherwise the face shows the visible
    /// part of the lead-in, in song ticks and as a from/to fraction of the lead-in.
    /// </summary>
    public static Layout Compute(
        double regionTicks,
        double introTicks,
        double offsetTicks,
        double ratio,
        double lengthSongTicks)
    {
        // A non-positive ratio is treated as 1, which keeps the division in the lead-in length
        // finite.
        ratio = ratio > 0.0 ? ratio : 1.0;
        // A floor of 1 tick keeps the modulo and division below away from zero.
        regionTicks = Math.Max(1.0, regionTicks);
        offsetTicks = Math.Max(0.0, offsetTicks);

        if (introTicks <= 0.0 || offsetTicks >= introTicks)
        {
            // With intro 96, offset 160 and region 384, the result is (64 % 384) / 384 ≈ 0.167 of
            // a pass.
            var loopStart = (float)((offsetTicks - Math.Max(0.0, introTicks)) % regionTicks / regionTicks);
            // Fractions under SnapFraction snap to 0 so that rounding noise does not show as a
            // sliver.
            return new Layout(0.0, 0f, 0f, loopStart < SnapFraction ? 0f : loopStart);
        }

        var length = Math.Max(0.0, lengthSongTicks);
        // With intro 96, offset 32, ratio 2 and length 100, the lead-in shows (96 − 32) / 2 = 32
        // song ticks, from 0.333 to min(1, 232 / 96) = 1.
        var introSongTicks = Math.Min((introTicks - offsetTicks) / ratio, length);
        var introFrom = (float)(offsetTicks / introTicks);
        var introTo = (float)Math.Min(1.0, (offsetTicks + length * ratio) / introTicks);
        // A zero-length clip shows neither part.
        if (introSongTicks <= 0.0 || introTo <= introFrom)
            return new Layout(0.0, 0f, 0f, 0f);

        return new Layout(introSongTicks, introFrom < SnapFraction ? 0f : introFrom, introTo, 0f);
    }

    /// <summary>The layout of a sample clip's face at its own region, intro and tempo ratio.</summary>
    public static Layout For(LoopClip clip, long sampleFrames, double offsetTicks, double lengthSongTicks)
    {
        ArgumentNullException.ThrowIfNull(clip);
        var source = clip.Sample ?? throw new ArgumentException("not a sample clip", nameof(clip));
        return Compute(
            SampleClipMath.RegionTicks(source),
            SampleClipMath.IntroTicks(source, sampleFrames),
            offsetTicks,
            ClipPlacementMath.TempoRatio(clip),
            lengthSongTicks);
    }

    /// <summary>
    /// A clip face's split: the lead-in's visible length in song ticks and its from/to fractions,
    /// and where the loop part starts within a region pass.
    /// </summary>
    public readonly record struct Layout(
        double IntroSongTicks,
        float IntroFrom,
        float IntroTo,
        float LoopStartFraction)
    {
        /// <summary>True when part of the lead-in is visible.</summary>
        public bool ShowsIntro => IntroSongTicks > 0.0;
    }
}
