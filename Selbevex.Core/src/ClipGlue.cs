namespace Selbevex.Core;

/// <summary>What selecting a run of clips and gluing them collapses into.</summary>
public enum ClipGlueKind
{
    /// <summary>Fewer than two pattern or sample clips are selected.</summary>
    Nothing,

    /// <summary>Every selected clip is a pattern clip — they become a single pattern.</summary>
    Patterns,

    /// <summary>Every selected clip wraps a sample.</summary>
    Samples,

    /// <summary>Pattern clips and sample clips together.</summary>
    Mixed,
}

/// <summary>
/// Gluing the selected clips: collapsing a run of clips into fewer, longer ones
/// to the exact tick, with no bar or beat snapping. Pattern clips are laid out as
/// they are heard (<see cref="NotesPlayed"/>) and joined into one pattern and one
/// clip (<see cref="GluePatterns"/>); a rendered replacement for a run goes in
/// through <see cref="SampleReplaceEdits"/>.
/// </summary>
public static class ClipGlue
{
    /// <summary>
    /// The bar is fixed at 192 ticks whatever the meter; a beat is 192 / beatsPerBar ticks, for
    /// example 48 at 4 beats.
    /// </summary>
    private const int TicksPerBar = 192;

    /// <summary>
    /// Tolerance for beat comparisons, so rounding noise never yields a sliver note or an extra
    /// empty cycle.
    /// </summary>
    private const double EpsilonBeats = 1e-9;

    /// <summary>What these clips glue into, by <see cref="ClipGlueKind"/>.</summary>
    public static ClipGlueKind KindOf(IEnumerable<LoopClip> clips)
    {
        ArgumentNullException.ThrowIfNull(clips);
        var patterns = 0;
        var samples = 0;
        foreach (var clip in clips)
        {
            // A clip with a sample counts as a sample clip even if it also has a PatternId; clips
            // with neither are not counted.
            if (clip.Sample != null)
            {
                samples++;
            }
            else if (clip.PatternId.HasValue)
            {
                patterns++;
            }
        }

        if (patterns + samples < 2)
        {
            return ClipGlueKind.Nothing;
        }

        if (patterns > 0 && samples > 0)
        {
            return ClipGlueKind.Mixed;
        }

        return patterns > 0 ? ClipGlueKind.Patterns : ClipGlueKind.Samples;
    }

    /// <summary>
    /// The bounding tick span of a run of clips (earliest start, latest end);
    /// (0, 0) when there are none.
    /// </summary>
    public static (int Start, int End) Span(IEnumerable<LoopClip> clips)
    {
        // These sentinels survive only when there are no clips, which is what the (0, 0) check
        // detects.
        var start = int.MaxValue;
        var end = int.MinValue;
        foreach (var clip in clips)
        {
            start = Math.Min(start, ClipPlacementMath.EffectiveStartTick(clip));
            end = Math.Max(end, ClipPlacementMath.EffectiveEndTick(clip));
        }

        return start == int.MaxValue ? (0, 0) : (start, end);
    }

    /// <summary>
    /// One pattern clip's notes as they are actually heard inside its clip body,
    /// with times measured from <paramref name="originTick"/> in glued beats —
    /// source beats scaled by <paramref name="gluedRatio"/> over the clip's own
    /// tempo ratio. Every cycle of the pattern the body reaches counts, a
    /// trailing partial cycle too; notes are cut at the body's bounds, and a cut
    /// note's slice offset and bend move on by the part cut away.
    /// </summary>
    public static List<Note> NotesPlayed(Pattern pattern, LoopClip clip, int originTick, double gluedRatio, int beatsPerBar)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(clip);
        var notes = new List<Note>();
        // A non-positive meter falls back to 4 beats per bar.
        var bpb = beatsPerBar > 0 ? beatsPerBar : 4;
        var ticksPerBeat = (double)TicksPerBar / bpb;
        var patternLengthBeats = pattern.LengthBars * bpb;
        // The negated comparison also rejects NaN lengths.
        if (!(patternLengthBeats > 0.0) || pattern.Notes.Count == 0)
        {
            return notes;
        }

        var ratio = ClipPlacementMath.TempoRatio(clip);
        var outRatio = gluedRatio > 0 ? gluedRatio : 1.0;
        // Example: clip ratio 2 glued at ratio 1 gives gain 0.5, so two source beats become one
        // glued beat.
        var gain = outRatio / ratio;
        var clipStart = ClipPlacementMath.EffectiveStartTick(clip);
        // w0..w1 is the window of pattern beats the clip body plays, measured in the clip's own
        // tempo.
        var w0 = ClipPlacementMath.ContentOffsetBeats(clip, bpb);
        var w1 = w0 + ClipPlacementMath.EffectiveLengthTicks(clip) / ticksPerBeat * ratio;
        var originBeats = (clipStart - originTick) / ticksPerBeat * outRatio;
        double ToGlued(double v) => originBeats + (v - w0) * gain;

        // Every cycle of the pattern the body reaches.
        var firstCycle = (long)Math.Floor(w0 / patternLengthBeats);
        // Cycles repeat until the body's end, so a body longer than the pattern loops it and the
        // last cycle can be partial.
        for (var k = firstCycle; k * patternLengthBeats < w1 - EpsilonBeats; k++)
        {
            var shift = k * patternLengthBeats;
            foreach (var note in pattern.Notes)
            {
                // Notes of zero length or starting outside the pattern are skipped.
                if (note.LengthBeats <= 0 || note.StartBeats >= patternLengthBeats || note.StartBeats < 0)
                {
                    continue;
                }

                var gStart = shift + note.StartBeats;
                // A note's end is cut at the pattern length, so it never spills into the next
                // cycle.
                var gEnd = shift + Math.Min(note.StartBeats + note.LengthBeats, patternLengthBeats);
                var kept0 = Math.Max(gStart, w0);
                var kept1 = Math.Min(gEnd, w1);
                if (kept1 - kept0 <= EpsilonBeats)
                {
                    continue;
                }

                var elapsed = kept0 - gStart;
                // Example: a 2-beat note cut 0.5 beats in gives offset 0.25, and a SliceOffset of
                // 0.2 becomes 0.2 + 0.25 * 0.8 = 0.4.
                var offset = elapsed > EpsilonBeats ? Math.Clamp(elapsed / note.LengthBeats, 0.0, 1.0) : 0.0;
                notes.Add(new Note
                {
                    Pitch = note.Pitch,
                    Velocity = note.Velocity,
                    StartBeats = Tidy(ToGlued(kept0)),
                    LengthBeats = Tidy((kept1 - kept0) * gain),
                    SliceOffset = offset > 0.0
                        ? (float)Math.Clamp(note.SliceOffset + offset * (1.0 - note.SliceOffset), 0.0, 1.0)
                        : note.SliceOffset,
                    Bend = RebaseBend(note.Bend, offset > 0.0 ? elapsed : 0.0, gain),
                });
            }
        }

        return notes;
    }

    /// <summary>
    /// A bend contour cut off by the clip boundary: vertices before
    /// <paramref name="elapsed"/> fold into one starting offset (the contour
    /// keeps its position and everything after it), the rest shift and scale
    /// with the span.
    /// </summary>
    public static List<BendVertex>? RebaseBend(List<BendVertex>? bend, double elapsed, double factor)
    {
        if (bend == null || bend.Count == 0)
        {
            return null;
        }

        var rebased = new List<BendVertex>();
        // A single folded vertex at beat 0 replaces every vertex before the cut point.
        if (elapsed > 0.0 && bend[0].Beats < elapsed)
        {
            // The contour's offset at the cut point survives as the start's
            // effective bend.
            rebased.Add(new BendVertex
            {
                Beats = 0.0,
                Semitones = BendCurve.Offset(bend, elapsed),
                Curvature = bend[Math.Max(0, BendCurve.SegmentAt(bend, elapsed))].Curvature,
            });
        }

        foreach (var vertex in bend)
        {
            if (vertex.Beats < elapsed)
            {
                continue;
            }

            // A vertex exactly at the cut point would duplicate the folded start vertex at beat 0.
            if (rebased.Count > 0 && vertex.Beats <= elapsed)
            {
                continue; // already represented by the folded start vertex
            }

            rebased.Add(new BendVertex
            {
                Beats = Tidy((vertex.Beats - elapsed) * factor),
                Semitones = vertex.Semitones,
                Curvature = vertex.Curvature,
            });
        }

        return rebased;
    }

    /// <summary>
    /// A run of pattern clips as one new pattern and one clip: each clip's
    /// <see cref="NotesPlayed"/> rendering, sorted by start, over the run's whole
    /// <see cref="Span"/>, the result named by <see cref="GluedName"/>. A run
    /// that shares one tempo ratio keeps it; a mixed run glues at ratio 1. Clips
    /// without a pattern contribute no notes.
    /// </summary>
    public static (Pattern Pattern, LoopClip Clip) GluePatterns(Song song, IReadOnlyList<LoopClip> clips)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(clips);
        var beatsPerBar = SongTiming.BeatsPerBar(song);
        var (originTick, endTick) = Span(clips);
        // clips must not be empty; indexing clips[0] throws otherwise.
        var ratio = ClipPlacementMath.TempoRatio(clips[0]);
        foreach (var clip in clips)
        {
            // One differing ratio is enough to switch the whole glue to ratio 1.
            if (Math.Abs(ClipPlacementMath.TempoRatio(clip) - ratio) > 1e-12)
            {
                ratio = 1.0;
                break;
            }
        }

        var glue = new List<Note>();
        Pattern? firstPattern = null;
        // Going through the clips in start order makes firstPattern, and with it the name, come
        // from the earliest clip.
        foreach (var clip in clips.OrderBy(ClipPlacementMath.EffectiveStartTick))
        {
            if (clip.PatternId is not { } patternId
                || song.Patterns.Find(p => p.Id == patternId) is not { } pattern)
            {
                continue; // no pattern behind this clip — contributes no notes
            }

            firstPattern ??= pattern;
            glue.AddRange(NotesPlayed(pattern, clip, originTick, ratio, beatsPerBar));
        }

        // List.Sort is not stable, so notes with equal starts have no guaranteed order.
        glue.Sort((x, y) => x.StartBeats.CompareTo(y.StartBeats));
        // At least one tick, so an empty or zero-width span still yields a valid clip.
        var gluedLengthTicks = Math.Max(1, endTick - originTick);
        var glued = new Pattern
        {
            Name = GluedName(firstPattern?.Name),
            LengthBars = gluedLengthTicks * ratio / TicksPerBar,
            Notes = glue,
        };
        var clip0 = new LoopClip
        {
            PatternId = glued.Id,
            TempoRatio = ratio,
        };
        Place(clip0, originTick, gluedLengthTicks);
        return (glued, clip0);
    }

    /// <summary>The name a glued clip or pattern takes — <paramref name="name"/> with <c>" (glued)"</c> appended in place of any <c>" (rendered)"</c>, no stacking on an already-glued name.</summary>
    public static string GluedName(string? name)
    {
        // A blank or missing name becomes "Pattern".
        var baseName = string.IsNullOrWhiteSpace(name) ? "Pattern" : name.Trim();
        if (baseName.EndsWith(" (glued)", StringComparison.Ordinal))
        {
            return baseName;
        }

        if (baseName.EndsWith(" (rendered)", StringComparison.Ordinal))
        {
            baseName = baseName[..^" (rendered)".Length];
        }

        return baseName + " (glued)";
    }

    /// <summary>Snaps <paramref name="clip"/>'s placement to exactly <paramref name="startTick"/>/<paramref name="lengthTicks"/> — derived Bar/LengthBars so loading stays coherent.</summary>
    public static void Place(LoopClip clip, int startTick, int lengthTicks)
    {
        ArgumentNullException.ThrowIfNull(clip);
        var ticks = Math.Max(1, lengthTicks);
        clip.StartTick = startTick;
        clip.LengthTicks = ticks;
        clip.Bar = startTick / TicksPerBar;
        // Example: start 190 with 10 ticks ends at tick 199, which spans bars 0 and 1, so
        // LengthBars is 2.
        clip.LengthBars = Math.Max(1, (startTick + ticks - 1) / TicksPerBar - clip.Bar + 1);
    }

    /// <summary>
    /// The whole edit set a pattern glue commits, undone and redone as one unit:
    /// delete every source clip, add <paramref name="pattern"/> as a duplicate of
    /// the earliest source clip's pattern, then add <paramref name="glued"/>.
    /// </summary>
    public static List<IEdit> PatternGlueEdits(Channel channel, IReadOnlyList<LoopClip> clips, Pattern pattern, LoopClip glued)
    {
        ArgumentNullException.ThrowIfNull(channel);

        var edits = new List<IEdit>();
        foreach (var clip in clips)
        {
            edits.Add(new DeleteClipEdit(clip.Id, channel.Id));
        }

        // When no source clip has a pattern, Guid.Empty is passed as the source id.
        var sourceId = clips.OrderBy(ClipPlacementMath.EffectiveStartTick)
            .Select(c => c.PatternId)
            .FirstOrDefault(id => id.HasValue) ?? Guid.Empty;
        edits.Add(new DuplicatePatternEdit(channel.Id, sourceId, pattern));
        edits.Add(new AddClipEdit(channel.Id, glued));
        return edits;
    }

    /// <summary>
    /// The whole edit set a sample replacement commits: add the rendered
    /// <paramref name="entry"/>, delete every removed clip, then add
    /// <paramref name="replacement"/> in their place on
    /// <paramref name="channel"/>.
    /// </summary>
    public static List<IEdit> SampleReplaceEdits(Channel channel, IEnumerable<LoopClip> removed, WaveBankEntry entry, LoopClip replacement)
    {
        ArgumentNullException.ThrowIfNull(channel);
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(replacement);
        // The wave bank entry goes in ahead of the clip that reads it.
        var edits = new List<IEdit> { new AddWaveBankEntryEdit(entry) };
        foreach (var clip in removed)
        {
            edits.Add(new DeleteClipEdit(clip.Id, channel.Id));
        }

        // The replacement reads its own rendered entry, not a shared definition.
        replacement.SampleDefinitionId = null;
        edits.Add(new AddClipEdit(channel.Id, replacement));
        return edits;
    }

    /// <summary>A rendered entry's source: the whole stored PCM, spanning the smallest tick count whose frames reach <paramref name="frames"/>.</summary>
    public static SampleClipSource RenderedSource(Guid entryId, long frames, double framesPerTick)
    {
        // Example: 1000 frames at 3 frames per tick gives about 333.33 ticks; if the product
        // rounds just under 1000, BitIncrement raises ticks one representable double at a time
        // until it covers every frame.
        var ticks = frames / framesPerTick;
        while (ticks * framesPerTick < frames)
        {
            ticks = Math.BitIncrement(ticks);
        }

        return new SampleClipSource
        {
            EntryId = entryId,
            RegionStart = 0,
            RegionEnd = 0,
            RegionTicks = Math.Max(1.0, ticks),
        };
    }

    /// <summary>Tick <paramref name="tick"/>'s first sample frame, rounded up.</summary>
    public static long FirstFrame(int tick, double framesPerTick) => (long)Math.Ceiling(tick * framesPerTick);

    /// <summary>How many frames the tick span starting at <paramref name="startTick"/> covers.</summary>
    public static long FramesFor(int startTick, int lengthTicks, double framesPerTick)
        => FirstFrame(startTick + lengthTicks, framesPerTick) - FirstFrame(startTick, framesPerTick);

    /// <summary>Frames per tick for a bar of <paramref name="barFrames"/> frames.</summary>
    public static double FramesPerTick(int barFrames) => barFrames / (double)TicksPerBar;

    /// <summary>Rounds to 9 decimals and flushes values within 1e-12 of zero to 0.</summary>
    private static double Tidy(double beats)
    {
        // Rounding to 9 decimals removes floating-point drift from the beat arithmetic so glued
        // times compare and store cleanly.
        var rounded = Math.Round(beats, 9);
        return Math.Abs(rounded) < 1e-12 ? 0.0 : rounded;
    }
}
