namespace Selbevex.Core;

/// <summary>
/// A sample clip's placement math, shared by the render engine and the editor. It covers the
/// region bounds, the lead-in before the loop region, and the source frame a clip tick plays,
/// as an affine function of the tick (<see cref="SourceFrameAt"/>). It also covers read rates
/// (<see cref="ReadRate"/>) and fades.
/// </summary>
public static class SampleClipMath
{
    /// <summary>The stable lane-parameter id of a sample clip's pitch.</summary>
    public const string PitchLaneParamId = "sample.pitch";

    /// <summary>The pitch lane's range in ±cents: <see cref="PitchLaneParamId"/>'s range.</summary>
    public const float PitchLaneRangeCents = 4800f;

    /// <summary>
    /// Every rounded drop width is a whole multiple of this.
    /// </summary>
    private const int TicksPerDropBar = 192;

    /// <summary>True when the clip plays source material (a <see cref="SampleClipSource"/> spec) rather than an authored piano roll.</summary>
    public static bool IsSampleClip(LoopClip clip) => clip?.Sample is not null;

    /// <summary>The region's length in frames at the asset's <paramref name="sampleFrames"/>: the end clamped at the asset; a zero region end plays to the end.</summary>
    public static long RegionFrames(SampleClipSource source, long sampleFrames)
    {
        var end = ResolvedRegionEnd(source, sampleFrames);
        var start = ResolvedRegionStart(source, sampleFrames);
        // A start past the end gives an empty region, not a negative length.
        return Math.Max(0, end - start);
    }

    /// <summary>
    /// The lower edge of the source region, resolved against the integer asset size. A fraction,
    /// when present, wins over the integer start.
    /// </summary>
    public static long ResolvedRegionStart(SampleClipSource source, long sampleFrames)
    {
        var frames = Math.Max(0L, sampleFrames);
        // With a fraction of 0.25 on 44100 frames, the start is 11025. The fraction is clamped to
        // 0..1 first.
        var start = source.RegionStartFraction is { } fraction
            ? (long)Math.Round(Math.Clamp(fraction, 0.0, 1.0) * frames)
            : source.RegionStart;
        return Math.Clamp(start, 0L, frames);
    }

    /// <summary>
    /// The exclusive source boundary, resolved against the integer asset size. A fraction, when
    /// present, wins over the integer end. A zero or negative integer end means the asset's end.
    /// </summary>
    public static long ResolvedRegionEnd(SampleClipSource source, long sampleFrames)
    {
        var frames = Math.Max(0L, sampleFrames);
        var end = source.RegionEndFraction is { } fraction
            ? (long)Math.Round(Math.Clamp(fraction, 0.0, 1.0) * frames)
            : source.RegionEnd <= 0 ? frames : source.RegionEnd;
        return Math.Clamp(end, 0L, frames);
    }

    /// <summary>True when the region spans the whole asset.</summary>
    public static bool IsWholeSample(SampleClipSource source) =>
        source.RegionStart <= 0 && source.RegionEnd <= 0
        && (source.RegionStartFraction ?? 0.0) <= 0.0
        && (source.RegionEndFraction ?? 1.0) >= 1.0;

    /// <summary>
    /// Converts a fractional region to integer frames once the asset size is known. An end at or
    /// past the asset becomes 0 (play to the end), and the fractions are cleared.
    /// </summary>
    public static void RegionToFrames(SampleClipSource source, long sampleFrames)
    {
        // A purely integer region is left untouched.
        if (source.RegionStartFraction is null && source.RegionEndFraction is null) return;
        var start = ResolvedRegionStart(source, sampleFrames);
        var end = ResolvedRegionEnd(source, sampleFrames);
        source.RegionStart = start;
        // An end at the asset's size is stored as 0, which keeps the "play to the end" meaning if
        // the asset length later differs.
        source.RegionEnd = end >= sampleFrames ? 0 : end;
        source.RegionStartFraction = null;
        source.RegionEndFraction = null;
    }

    /// <summary>
    /// The region's length as the clip's musical yardstick: the declared
    /// <see cref="SampleClipSource.RegionTicks"/>, at least 1.
    /// </summary>
    public static double RegionTicks(SampleClipSource source) => Math.Max(1.0, source.RegionTicks);

    /// <summary>The unrounded region start in source frames: the fraction times the asset size, else the resolved integer start.</summary>
    public static double ExactRegionStart(SampleClipSource source, long sampleFrames)
        => source.RegionStartFraction is { } fraction
            ? Math.Clamp(fraction, 0.0, 1.0) * Math.Max(0L, sampleFrames)
            : ResolvedRegionStart(source, sampleFrames);

    /// <summary>The unrounded region end in source frames: the fraction times the asset size, else the resolved integer end.</summary>
    public static double ExactRegionEnd(SampleClipSource source, long sampleFrames)
        => source.RegionEndFraction is { } fraction
            ? Math.Clamp(fraction, 0.0, 1.0) * Math.Max(0L, sampleFrames)
            : ResolvedRegionEnd(source, sampleFrames);

    /// <summary>
    /// The lead-in length before the loop region, in source frames: the distance from the intro
    /// start up to the region start. Zero without an intro start, for a reversed clip, for an
    /// empty asset or region, or when the intro start is not before the region.
    /// </summary>
    public static double IntroFrames(SampleClipSource source, long sampleFrames)
    {
        // Reversed clips never get a lead-in, so SourceFrameAt's lead-in path only ever reads
        // forward.
        if (source.IntroStart is not { } introStart || source.Reverse || sampleFrames <= 0) return 0.0;
        var exactRegionStart = ExactRegionStart(source, sampleFrames);
        var exactRegionEnd = ExactRegionEnd(source, sampleFrames);
        if (exactRegionEnd <= exactRegionStart) return 0.0;
        // The unrounded region start is used, so a fractional region can give a fractional
        // lead-in.
        var intro = exactRegionStart - Math.Clamp(introStart, 0L, sampleFrames);
        return intro > 0.0 ? intro : 0.0;
    }

    public static bool HasIntro(SampleClipSource source, long sampleFrames)
        => IntroFrames(source, sampleFrames) > 0.0;

    /// <summary>Canonical intro start: without an intro it is the region start.</summary>
    public static long ResolvedIntroStart(SampleClipSource source, long sampleFrames)
        => HasIntro(source, sampleFrames)
            ? Math.Clamp(source.IntroStart.Value, 0L, sampleFrames)
            : ResolvedRegionStart(source, sampleFrames);

    /// <summary>The lead-in's extent in ticks, its proportional share of one region pass. Zero without an intro.</summary>
    public static double IntroTicks(SampleClipSource source, long sampleFrames)
    {
        var introFrames = IntroFrames(source, sampleFrames);
        if (introFrames <= 0.0) return 0.0;
        var regionFrames = ExactRegionEnd(source, sampleFrames) - ExactRegionStart(source, sampleFrames);
        if (regionFrames <= 0.0) return 0.0;
        // A lead-in of 11025 frames before a 44100-frame region of 384 ticks gives 96 ticks.
        return introFrames / regionFrames * RegionTicks(source);
    }

    /// <summary>
    /// The source frame at a point on the unrolled source timeline: the lead-in first, then the
    /// region cycling, both at the region's frames-per-tick rate.
    /// </summary>
    public static double FrameAtUnrolled(SampleClipSource source, long sampleFrames, double unrolledTicks)
    {
        var exactRegionStart = ExactRegionStart(source, sampleFrames);
        var exactRegionEnd = ExactRegionEnd(source, sampleFrames);
        var regionTicks = RegionTicks(source);
        var introTicks = IntroTicks(source, sampleFrames);
        // The lead-in and the loop share one frames-per-tick rate, so the lead-in plays at the
        // region's speed.
        var frameRate = (exactRegionEnd - exactRegionStart) / regionTicks;
        // A negative position is held at the intro start.
        if (unrolledTicks < introTicks)
            return exactRegionStart - IntroFrames(source, sampleFrames) + Math.Max(0.0, unrolledTicks) * frameRate;
        // This is never negative, since the position here is at least introTicks. With intro 96,
        // region 384 and position 500, the result is 404 % 384 = 20.
        var ticker = (unrolledTicks - introTicks) % regionTicks;
        return exactRegionStart + ticker * frameRate;
    }

    /// <summary>
    /// A clip's region ticker at <paramref name="ticksIntoClip"/>: how far into its region it
    /// plays, from its content offset at its tempo ratio, wrapped over the region length.
    /// </summary>
    public static double RegionTickAt(LoopClip clip, double ticksIntoClip)
    {
        if (clip.Sample is not { } source) throw new ArgumentException("not a sample clip", nameof(clip));
        var regionTicks = RegionTicks(source);
        // a tempo-stretched clip advances through its region at its tempo ratio.
        var ticker = (clip.ContentOffsetTicks + ticksIntoClip * ClipPlacementMath.TempoRatio(clip)) % regionTicks;
        // C# % keeps the dividend's sign, so a negative offset is shifted back into
        // 0..regionTicks: −10 becomes 374 at 384.
        return ticker < 0 ? ticker + regionTicks : ticker;
    }

    /// <summary>
    /// The source frame a clip plays at tick <paramref name="ticksIntoClip"/>. With a lead-in,
    /// the clock runs on the unrolled timeline (<see cref="FrameAtUnrolled"/>). Without one, it
    /// is the region phase times the region's frames. A reversed clip reads backward from the
    /// region end.
    /// </summary>
    public static double SourceFrameAt(LoopClip clip, double ticksIntoClip, long sampleFrames)
    {
        var source = clip.Sample;
        if (HasIntro(source, sampleFrames))
            return FrameAtUnrolled(source, sampleFrames,
                clip.ContentOffsetTicks + ticksIntoClip * ClipPlacementMath.TempoRatio(clip));

        var ticker = RegionTickAt(clip, ticksIntoClip);
        var phase = ticker / RegionTicks(source);
        var regionStart = ResolvedRegionStart(source, sampleFrames);
        var frames = RegionFrames(source, sampleFrames);
        // This path uses the rounded region bounds, while the lead-in path uses the unrounded
        // ones.
        var offset = phase * frames;
        if (!source.Reverse) return regionStart + offset;
        // The end is exclusive, so the read starts at end − 1. With region 0..100 and phase 0,
        // frame 99 is read.
        return ResolvedRegionEnd(source, sampleFrames) - 1 - offset;
    }

    /// <summary>
    /// The source frames read per output frame for a clip's region, at the given output frames
    /// per tick, scaled by the clip's tempo ratio.
    /// </summary>
    public static double ReadRate(LoopClip clip, long sampleFrames, double outputFramesPerTick)
        => ReadRate(clip.Sample, clip, sampleFrames, outputFramesPerTick);

    /// <summary>The same rate on an explicit spec, with the clip supplying the tempo ratio.</summary>
    public static double ReadRate(
        SampleClipSource source,
        LoopClip clip,
        long sampleFrames,
        double outputFramesPerTick)
    {
        var clipFrames = RegionTicks(source) * outputFramesPerTick;
        // Zero or negative output frames per tick fall back to a rate of 1.
        if (clipFrames <= 0.0) return 1.0;
        // tempo-stretched clips play the region at the stretch ratio; a ratio of 1 reads it at its natural length.
        return RegionFrames(source, sampleFrames) / clipFrames * ClipPlacementMath.TempoRatio(clip);
    }

    /// <summary>The source-to-output sample rate ratio; 1 when either rate is unknown.</summary>
    public static double NaturalRate(int entrySampleRate, int outputSampleRate) =>
        outputSampleRate <= 0 || entrySampleRate <= 0 ? 1.0 : (double)entrySampleRate / outputSampleRate;

    /// <summary>
    /// A dropped region's width in integer ticks. Declared bars win and are rounded to whole bars.
    /// Otherwise the bar length comes from the source's declared bpm
    /// (<paramref name="sourceBpm"/>) when it has one, else from the song's tempo.
    /// </summary>
    public static int DropRegionTicks(
        long regionFrames,
        int entrySampleRate,
        double songBpm,
        int beatsPerBar,
        double? declaredBars,
        double? sourceBpm)
    {
        // Declared bars beat any bpm and round to whole bars. 1.4 gives 1 bar, and 0.3 still gives
        // 1 bar.
        if (declaredBars is > 0) return WholeBarTicks(declaredBars.Value);
        var perBar = Math.Max(1, beatsPerBar);
        // An unknown sample rate gives 0 seconds, which skips the source-bpm path and ends at the
        // 1-tick floor.
        var seconds = entrySampleRate > 0 ? regionFrames / (double)entrySampleRate : 0.0;
        if (sourceBpm is > 0 && seconds > 0)
            return WholeBarTicks(seconds * sourceBpm.Value / 60.0 / perBar);

        // The song-tempo fallback rounds to whole ticks, not whole bars. 3 s at 120 bpm in 4/4
        // gives 0.5 bars per second × 192 × 3 = 288 ticks.
        var song = songBpm / 60.0 / perBar * TicksPerDropBar;
        return Math.Max(1, (int)Math.Round(seconds * song));
    }
    /// <summary>
    /// The fade gain at normalized progress <paramref name="t"/> (0..1) for a fade-in shape.
    /// Linear is t. FastStart and FastEnd are 1-(1-t)^2 and t^2, and their Steep forms use the
    /// fourth power. SlowStartEnd is a cosine S-curve. SlowStartEndSteep is 8t^4 for t&lt;½ and
    /// 1-8(1-t)^4 for t≥½.
    /// </summary>
    public static double FadeGain(SampleFadeShape shape, double t)
    {
        // Clamping makes progress past either end give exactly 0 or 1 gain.
        t = Math.Clamp(t, 0.0, 1.0);
        return shape switch
        {
            SampleFadeShape.FastStart => 1.0 - (1.0 - t) * (1.0 - t),
            SampleFadeShape.FastEnd => t * t,
            SampleFadeShape.FastStartSteep => 1.0 - Math.Pow(1.0 - t, 4.0),
            SampleFadeShape.FastEndSteep => Math.Pow(t, 4.0),
            SampleFadeShape.SlowStartEnd => 0.5 - 0.5 * Math.Cos(Math.PI * t),
            SampleFadeShape.SlowStartEndSteep => t < 0.5
                ? 8.0 * t * t * t * t
                : 1.0 - 8.0 * Math.Pow(1.0 - t, 4.0),
            _ => t,
        };
    }

    /// <summary>
    /// The clip's fade gain at <paramref name="ticksIntoClip"/>. It is the product of the fade-in
    /// ramp over the first <c>FadeInTicks</c> ticks and the fade-out ramp over the last
    /// <c>FadeOutTicks</c>. The fade-out uses <see cref="FadeGain"/> on the distance from the
    /// clip's end. Without fades the gain is exactly 1.0.
    /// </summary>
    public static double FadeGainAt(SampleClipSource source, double ticksIntoClip, double clipTicks)
    {
        var gain = 1.0;
        // The fade-in and fade-out multiply, so overlapping fades both apply. A 100-tick linear
        // fade-in gives 0.5 at tick 50.
        if (source.FadeInTicks > 0 && ticksIntoClip < source.FadeInTicks)
            gain *= FadeGain(source.FadeInShape, ticksIntoClip / source.FadeInTicks);
        var fromEnd = clipTicks - ticksIntoClip;
        // At the clip's last tick fromEnd is 0, so the gain there is 0. Past the end the negative
        // progress clamps to 0.
        if (source.FadeOutTicks > 0 && fromEnd < source.FadeOutTicks)
            gain *= FadeGain(source.FadeOutShape, fromEnd / source.FadeOutTicks);
        return gain;
    }

    /// <summary>
    /// A fraction of a bar that rounds to 0 still yields one whole bar.
    /// </summary>
    private static int WholeBarTicks(double bars) => Math.Max(1, (int)Math.Round(bars)) * TicksPerDropBar;
}
