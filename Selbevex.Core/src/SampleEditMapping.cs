namespace Selbevex.Core;

/// <summary>
/// Maps cue frames through timeline edits.
/// </summary>
public static class SampleEditMapping
{
    /// <summary>
    /// Maps a region start; a frame inside a deleted span lands on its start.
    /// </summary>
    /// <param name="s">The splice.</param>
    /// <param name="frame">The frame.</param>
    /// <returns>The mapped frame.</returns>
    public static long MapStart(
        SampleSplice s,
        long frame
    )
    {
        // A frame exactly on the splice start is before the change, so it stays put.
        if (frame <= s.Start)
        {
            return frame;
        }

        if (frame < s.End)
        {
            return s.Start;
        }

        // Frames at or past the span end shift by the splice's delta.
        return frame + s.Delta;
    }

    /// <summary>
    /// Maps a region end; a frame inside a deleted span lands after the cut, so a threshold on its
    /// far side survives.
    /// </summary>
    /// <param name="s">The splice.</param>
    /// <param name="frame">The frame.</param>
    /// <returns>The mapped frame.</returns>
    public static long MapEnd(
        SampleSplice s,
        long frame
    )
    {
        if (frame <= s.Start)
        {
            return frame;
        }

        if (frame < s.End)
        {
            // Unlike MapStart, this lands after the inserted frames, so an end inside the cut
            // keeps the inserted material in the region.
            return s.Start + s.InsertedFrames;
        }

        return frame + s.Delta;
    }

    /// <summary>
    /// Remaps a clip's region and cues through a list of splices.
    /// </summary>
    /// <param name="source">The clip.</param>
    /// <param name="oldFrames">The timeline length before the edit.</param>
    /// <param name="newFrames">The timeline length after the edit.</param>
    /// <param name="splices">The splices.</param>
    /// <returns>The remapped clip.</returns>
    public static SampleClipSource Apply(
        SampleClipSource source, long oldFrames, long newFrames,
        IReadOnlyList<SampleSplice> splices
    )
    {
        ArgumentNullException.ThrowIfNull(source);

        // Work on a copy, so the caller's clip is never changed.
        var clip = source.Clone();
        // This runs before RegionEnd is read below, so the whole-sample test sees frames.
        SampleClipMath.RegionToFrames(clip, oldFrames);
        // A region spanning the whole sample is not a recorded area: keep it spanning the new
        // length, not as an explicit frame range that would fail to reload.
        var wholeSample = clip.RegionEnd <= 0;

        var start = SampleClipMath.ResolvedRegionStart(clip, oldFrames);
        var end = SampleClipMath.ResolvedRegionEnd(clip, oldFrames);
        var oldRegion = end - start;

        var cues = clip.Cues;
        var intro = clip.IntroStart;
        foreach (var s in splices)
        {
            start = MapStart(s, start);
            end = MapEnd(s, end);
            if (intro.HasValue)
            {
                // The intro mark maps like a region start, so one inside a cut snaps to the cut's
                // start.
                intro = MapStart(s, intro.Value);
            }

            if (cues is not null)
            {
                // The list is rebuilt per splice, so each later splice sees frames already mapped
                // by the earlier ones. The splice order matters.
                var kept = new List<SampleCue>();
                foreach (var c in cues)
                {
                    // Only cues strictly inside the span are dropped. Cues exactly on its start or
                    // end survive.
                    if (c.Frame > s.Start && c.Frame < s.End)
                    {
                        continue;
                    }

                    kept.Add(new SampleCue { Frame = MapStart(s, c.Frame), Name = c.Name });
                }

                cues = kept;
            }
        }

        start = Math.Clamp(start, 0, newFrames);
        end = Math.Clamp(end, 0, newFrames);
        // An empty or inverted region left by the cuts falls back to the whole new sample.
        if (end <= start)
        {
            start = 0;
            end = newFrames;
            wholeSample = true;
        }

        // Cut audio must not speed the region up: keep its playback time
        var newRegion = end - start;
        if (oldRegion > 0 && newRegion != oldRegion)
        {
            // Multiplying before dividing keeps the ratio from truncating to zero. For example, 96
            // ticks with the region shrinking from 48000 to 24000 frames gives 48. The floor of
            // one keeps the region from getting no ticks.
            clip.RegionTicks = Math.Max(1, clip.RegionTicks * newRegion / oldRegion);
        }

        clip.RegionStart = start;
        // Zero marks a whole-sample region. It is used only while the region still reaches the new
        // end.
        clip.RegionEnd = wholeSample && end >= newFrames ? 0 : end;
        clip.Cues = Normalize(cues, newFrames);
        // The intro is kept only when it still lies before the region start.
        clip.IntroStart = intro.HasValue && intro.Value >= 0 && intro.Value < start
            ? intro.Value
            : null;
        return clip;
    }

    /// <summary>
    /// Mirrors cue frames inside a span onto the other side of its midpoint.
    /// </summary>
    /// <param name="source">The clip.</param>
    /// <param name="start">The span start.</param>
    /// <param name="end">The span end.</param>
    /// <returns>The clip with mirrored cues.</returns>
    public static SampleClipSource MirrorCues(
        SampleClipSource source, long start, long end
    )
    {
        var clip = source.Clone();
        if (clip.Cues is null)
        {
            return clip;
        }

        foreach (var cue in clip.Cues)
        {
            if (cue.Frame > start && cue.Frame < end)
            {
                // The cue reflects about the midpoint. With a span of 100 to 200, a cue at 130
                // moves to 170. Cues on either edge are left alone.
                cue.Frame = start + end - cue.Frame;
            }
        }

        // No upper bound applies, so this only sorts, drops duplicates and lifts negatives to
        // zero.
        clip.Cues = Normalize(clip.Cues, long.MaxValue);
        return clip;
    }

    /// <summary>
    /// Sorts cues by frame and clamps them into the sample.
    /// </summary>
    /// <param name="cues">The cues.</param>
    /// <param name="frames">The sample length, in frames.</param>
    /// <returns>The normalized cues, or null when there are none.</returns>
    public static List<SampleCue>? Normalize(
        List<SampleCue>? cues, long frames
    )
    {
        if (cues is null || cues.Count == 0)
        {
            return null;
        }

        var sorted = new List<SampleCue>();
        foreach (var cue in cues.OrderBy(c => c.Frame))
        {
            // A negative length clamps every cue to frame zero instead of giving Clamp an inverted
            // range.
            var frame = Math.Clamp(cue.Frame, 0, Math.Max(0, frames));
            // Cues that share a frame after clamping collapse to one. OrderBy is stable, so the
            // first in input order keeps its name.
            if (sorted.Count > 0 && sorted[^1].Frame == frame)
            {
                continue;
            }

            sorted.Add(new SampleCue { Frame = frame, Name = cue.Name });
        }

        return sorted.Count > 0 ? sorted : null;
    }
}
