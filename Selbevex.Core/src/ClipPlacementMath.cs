using System;

namespace Selbevex.Core;

/// <summary>
/// Pure tick/beat arithmetic for clip placement, resize and audio content offset.
/// Hosts (canvas, pianoroll, rendering engine, splitter) all compute placement the same way through
/// these helpers; resize/split are therefore unit-tested here rather than recomputed in each window.
/// </summary>
public static class ClipPlacementMath
{
    /// <summary>A clip's effective start tick: the stored tick, or the whole-bar derivation
    /// (<c>Bar * 192</c>) when the clip was placed before sub-bar placement existed.</summary>
    public static int EffectiveStartTick(LoopClip clip)
        => clip.StartTick >= 0 ? clip.StartTick : clip.Bar * 192;

    /// <summary>A clip's effective length in ticks: the stored ticks, or the whole-bar derivation
    /// (<c>LengthBars * 192</c>, at least one bar) for clips that predate sub-bar placement.</summary>
    public static int EffectiveLengthTicks(LoopClip clip)
        => clip.LengthTicks >= 0 ? clip.LengthTicks : Math.Max(1, clip.LengthBars) * 192;

    /// <summary>A clip's effective end tick: the effective start plus the effective length.</summary>
    public static int EffectiveEndTick(LoopClip clip)
        => EffectiveStartTick(clip) + EffectiveLengthTicks(clip);

    /// <summary>A clip's footprint start rendered from its <b>anchor bar</b> — the exact counterpart
    /// of a repeated clip's <c>(EffectiveStartTick − Bar*192) / 192 * beatsPerBar</c> — rather than
    /// as an absolute song beat. This is what keeps a repeat's reference copies exact instances of
    /// its header at every tempo: an absolute-beat mapping makes the header's relative position
    /// shift with the start BPM. 0 for a clip without ticked placement.</summary>
    public static double StartBeatsFromAnchor(LoopClip? clip, int beatsPerBar)
        => clip is { StartTick: >= 0 } ? (clip.StartTick - (long)clip.Bar * 192) * beatsPerBar / 192d : 0d;

    /// <summary>A clip's footprint END rendered from its anchor bar (see <see
    /// cref="StartBeatsFromAnchor"/> — the same anchoring argument for the footprint's tail);
    /// <see cref="double.MaxValue"/> when no clip is given, preserving "no tail" callers' exclusion.</summary>
    public static double EndBeatsFromAnchor(LoopClip? clip, int beatsPerBar)
    {
        if (clip is null) return double.MaxValue;
        // The anchor is widened to long so Bar * 192 cannot overflow int for very large bar
        // numbers.
        long anchor = (long)clip.Bar * 192;
        // A clip without ticked placement starts at its anchor, which is 0 beats from it, matching
        // StartBeatsFromAnchor.
        long st = clip.StartTick >= 0 ? clip.StartTick : anchor;
        long len = clip.LengthTicks >= 0 ? clip.LengthTicks : (long)Math.Max(1, clip.LengthBars) * 192;
        // Example: Bar 2, StartTick 432, LengthTicks 96 and 4 beats per bar give anchor 384, so
        // (432 + 96 − 384) × 4 / 192 = 3 beats.
        return (st + len - anchor) * beatsPerBar / 192d;
    }

    /// <summary>True when the clip's effective span has a sub-bar edge the whole-bar stored
    /// fields cannot express (a snapped split, a snapped move/resize) — such clips must be
    /// persisted with their ticks ≥ 0 so the edge survives reload and re-render.</summary>
    public static bool HasSubBarEdge(LoopClip? clip)
        => clip is not null
           && (EffectiveStartTick(clip) % 192 != 0
               || EffectiveEndTick(clip) % 192 != 0
               || (clip.StartTick >= 0 && clip.StartTick != clip.Bar * 192));

    /// <summary>True when the clip's effective span covers the whole bar
    /// <c>[bar*192, (bar+1)*192)</c> — the criterion for advancing the sample playhead a full beat
    /// on that bar (a sub-bar tail segment contributes nothing for its rounded-up bar).</summary>
    public static bool CoversWholeBar(LoopClip? clip, int bar)
    {
        if (clip is null) return false;
        // These are the same fallbacks as EffectiveStartTick and EffectiveLengthTicks, computed in
        // long so the bar arithmetic cannot overflow.
        long start = (long)clip.Bar * 192;
        long st = clip.StartTick >= 0 ? clip.StartTick : start;
        long len = clip.LengthTicks >= 0 ? clip.LengthTicks : (long)Math.Max(1, clip.LengthBars) * 192;
        long barStart = (long)bar * 192;
        // Example: bar 3 spans [576, 768); a clip at 500 of length 300 ends at 800 and covers it,
        // while one ending at 700 does not.
        return st <= barStart && st + len >= barStart + 192;
    }

    /// <summary>Whether the clip's end is aligned to the bar grid (a multiple of 192 ticks).</summary>
    public static bool EndsOnBarLine(LoopClip? clip) => clip is not null && EffectiveEndTick(clip) % 192 == 0;

    /// <summary>
    /// Whole bars a clip visually occupies: the effective length in bars, rounded up (pure display
    /// footprint). A snapped sub-bar remainder counts as a full bar (no visual sliver).
    /// </summary>
    public static int EffectiveWholeBars(LoopClip clip)
        => (EffectiveLengthTicks(clip) + 192 - 1) / 192;

    /// <summary>One tick of <see cref="EffectiveLengthTicks"/> spans <see cref="TempoRatio"/>
    /// content ticks: 1.0 = native (content consumed 1:1 with timeline); 2.0 = double speed
    /// (one bar holds two bars of content). Non-positive values read as native.</summary>
    public static double TempoRatio(LoopClip? clip)
        => clip is { TempoRatio: > 0 } c ? c.TempoRatio : 1.0;

    /// <summary>The inverse of <see cref="TempoRatio"/>: timeline ticks per content tick.</summary>
    public static double TimeScale(LoopClip clip) => 1.0 / TempoRatio(clip);

    /// <summary>End of the spanned source window: <c>Offset + EffectiveLength × TempoRatio</c>.
    /// At 1.0 equals <c>Offset + EffectiveLength</c>. 0 for no clip.</summary>
    public static double ContentEndTicks(LoopClip? clip)
        => clip is { } c ? c.ContentOffsetTicks + EffectiveLengthTicks(c) * TempoRatio(c) : 0;

    /// <summary>Stored length a resize's content end implies at the unchanged ratio (floor one
    /// tick), rounded to the nearest whole tick.</summary>
    public static int LengthForContentEnd(LoopClip clip, double contentEndTicks)
        => Math.Max(1, (int)Math.Round((contentEndTicks - clip.ContentOffsetTicks) / TempoRatio(clip)));

    /// <summary>Ratio a resize implies: the span stays FIXED while length changes ⇒ content held
    /// scales by <c>fromLengthTicks / toLengthTicks</c> (shorter span = faster content). Resizing
    /// never moves <see cref="LoopClip.ContentOffsetTicks"/> (slice markers unchanged).</summary>
    public static double StretchedTempoRatio(LoopClip clip, int fromLengthTicks, int toLengthTicks)
        => fromLengthTicks <= 0 || toLengthTicks <= 0
            ? TempoRatio(clip)
            : TempoRatio(clip) * (fromLengthTicks / (double)toLengthTicks);

    /// <summary>The content offset in beats — only meaningful for loop/sample clips.</summary>
    public static double ContentOffsetBeats(LoopClip? clip, int beatsPerBar)
        => clip is not null ? clip.ContentOffsetTicks * (double)beatsPerBar / 192d : 0d;

    /// <summary>
    /// The content offset a LEFT resize sets so the source content the clip held stays where it
    /// was when the clip's start moves: the playhead at timeline tick <c>t</c> samples content time
    /// <c>(t - startTick)*ratio + offset</c>, so this returns
    /// <c>offset + (newStartTick - oldStartTick) × ratio</c>, rounded to the nearest tick.
    /// A non-positive <paramref name="tempoRatio"/> reads as 1.
    /// Clamped at 0 — no content exists before the sample's start.</summary>
    public static int ShiftContentForLeftResize(int contentOffsetTicks, int oldStartTick, int newStartTick, double tempoRatio = 1d)
    {
        double ratio = tempoRatio > 0 ? tempoRatio : 1d;
        // Example: offset 96 with the start moved from 384 to 480 at ratio 2 gives 96 + 96 × 2 =
        // 288; moving the start left lowers the offset.
        double shifted = contentOffsetTicks + (newStartTick - oldStartTick) * ratio;
        // Math.Round rounds midpoints to even, so 2.5 gives 2; the clamp holds a left extension
        // past the content start at 0.
        return Math.Max(0, (int)Math.Round(shifted));
    }

    /// <summary>
    /// A LEFT resize on a <b>bar-pinned slice loop</b> moves the clip's start by whole bars; the
    /// clip keeps holding the SAME 4 slices in their order, just relabelled onto the new bars:
    /// <c>slice' = slice − movedBars (mod 4)</c> with <c>movedBars = (old − new) / 192</c>
    /// rounded to the nearest bar. Returns the slice index at the new start. This is the
    /// counterpart of <see cref="ShiftContentForLeftResize"/> — render and promotion both apply
    /// the same shift.</summary>
    public static int ShiftSliceForLeftResize(int slice, int oldStartTick, int newStartTick)
    {
        // Example: a start moved from 768 back to 384 gives movedBars 2; a 96-tick move is 0.5
        // bars and rounds to even, giving 0.
        int movedBars = (int)Math.Round((oldStartTick - newStartTick) / 192d);
        // C#'s % keeps the dividend's sign, so adding 4 and taking % 4 again folds negatives into
        // 0..3; slice 1 with movedBars 2 gives 3.
        return ((slice - movedBars) % 4 + 4) % 4;
    }
}
