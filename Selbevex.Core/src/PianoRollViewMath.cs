namespace Selbevex.Core;

/// <summary>
/// Pure view arithmetic for the piano roll screen: the horizontal time window and its
/// beatsVisible zoom, the vertical pitch window, and the coordinate/snap/hit conversions
/// those views share.
/// </summary>
/// <remarks>
/// The converters take the grid width as a PARAMETER — the reserved strips beside the grid
/// are LAYOUT, not part of the map.
/// </remarks>
public static class PianoRollViewMath
{
    /// <summary>Pixel slop around a note's right edge that counts as "grab to resize"
    /// rather than "drag to move".</summary>
    public const float ResizeHandlePixels = 6.0f;

    /// <summary>Notes narrower than this draw without a resize grip, so a click near their
    /// right edge cannot resize instead of move.</summary>
    public const float MinResizableNotePixels = 18.0f;

    /// <summary>Horizontal x→beat: the visible beats span the grid width exactly.</summary>
    public static double BeatAtX(double x, double width, double beatsVisible) =>
        width <= 0 ? 0.0 : x / width * beatsVisible;

    /// <summary>Horizontal beat→x, the inverse of <see cref="BeatAtX"/>.</summary>
    public static double XForBeat(double beats, double width, double beatsVisible) =>
        beatsVisible <= 0 ? 0.0 : beats / beatsVisible * width;

    /// <summary>
    /// Beat at a GRID-LOCAL x: the window maps [firstBeat, firstBeat + width / pixelsPerBeat)
    /// across the grid width.
    /// </summary>
    public static double BeatAtGridX(double gridX, double firstBeat, double pixelsPerBeat) =>
        pixelsPerBeat <= 0 ? firstBeat : firstBeat + gridX / pixelsPerBeat;

    /// <summary>Grid-local x of a beat: the inverse of <see cref="BeatAtGridX"/> with
    /// the same window around it.</summary>
    public static double GridXForBeat(double beats, double firstBeat, double pixelsPerBeat) =>
        (beats - firstBeat) * pixelsPerBeat;

    /// <summary>
    /// One zoom step anchored to a grid-local x: the beat under that x stays put and
    /// the beat density clamps to [min, max]. The result's first beat re-clamps via
    /// <see cref="ClampFirstBeat"/>.
    /// </summary>
    public static (double FirstBeat, float PixelsPerBeat) ZoomAtX(
        double firstBeat, float pixelsPerBeat, double factor, double anchorGridX,
        double totalBeats, double gridWidth,
        float minPixelsPerBeat, float maxPixelsPerBeat)
    {
        // Capture the beat under the anchor before the density changes. For example, firstBeat 4,
        // 20 px/beat and anchor 100 give beat 9. With factor 2 the density is 40, so the new first
        // beat is 9 - 100/40 = 6.5 before clamping.
        double beat = BeatAtGridX(anchorGridX, firstBeat, pixelsPerBeat);
        // The product is computed in double and only then clamped and narrowed to float.
        float ppb = (float)Math.Clamp(pixelsPerBeat * factor, minPixelsPerBeat, maxPixelsPerBeat);
        return (ClampFirstBeat(beat - anchorGridX / ppb, totalBeats, gridWidth, ppb), ppb);
    }

    /// <summary>Clamp a time window's first beat onto its part at the given density.</summary>
    public static double ClampFirstBeat(double firstBeat, double totalBeats, double gridWidth, float pixelsPerBeat)
    {
        // At zero density the whole part counts as visible, so the first beat clamps to 0.
        double visible = pixelsPerBeat <= 0 ? totalBeats : gridWidth / pixelsPerBeat;
        // The Max keeps the upper bound at or above 0 when the part is shorter than the window.
        // For example, 16 beats at 800 px and 40 px/beat show 20 beats, so the first beat is
        // pinned to 0.
        return Math.Clamp(firstBeat, 0, Math.Max(0, totalBeats - visible));
    }

    /// <summary>Snap floor: floor + 1e-9 before quantizing, and no work below snap 0.</summary>
    public static double SnapFloor(double beats, double snap) =>
        snap <= 0 ? beats : Math.Floor(beats / snap + 1e-9) * snap;

    /// <summary>Snap nearest (paste lands where the cursor is).</summary>
    public static double SnapRound(double beats, double snap) =>
        snap <= 0 ? beats : Math.Round(beats / snap) * snap;

    /// <summary>Vertical y→pitch: row 0 is the window's top pitch, drawing downward.</summary>
    public static int PitchAtY(double y, int topPitch, double rowHeight) =>
        rowHeight <= 0 ? topPitch : topPitch - (int)Math.Floor(y / rowHeight);

    /// <summary>Vertical pitch→y top of a pitch's row, the inverse of <see cref="PitchAtY"/>.</summary>
    public static double YTopForPitch(double pitch, int topPitch, double rowHeight) =>
        (topPitch - pitch) * rowHeight;

    /// <summary>
    /// The span of a pattern's SOUNDING pitches: the union of each note's
    /// <see cref="BendCurve.SoundingRange"/> — a glide's landing pitch counts — or
    /// (60, 84) for an empty pattern.
    /// </summary>
    public static (float Low, float High) SoundingPitchRange(IEnumerable<Note> notes)
    {
        // The sentinels survive only when there are no notes. The check below relies on that.
        float lowest = float.MaxValue, highest = float.MinValue;
        foreach (Note note in notes)
        {
            (float low, float high) = BendCurve.SoundingRange(note);
            lowest = Math.Min(lowest, low);
            highest = Math.Max(highest, high);
        }
        return highest == float.MinValue ? (60f, 84f) : (lowest, highest);
    }

    /// <summary>
    /// Fit a pitch view to a pitch span: rows as tall as the grid allows without truncating
    /// the span plus headroom, then the visible row count centered on the span.
    /// </summary>
    public static (float RowHeight, int TopPitch) FitPitchView(float low, float high,
        float gridHeight, float minRowHeight, float maxRowHeight, int headroomRows = 3)
    {
        if (gridHeight <= 0f) return (minRowHeight, 96); // not drawn yet: safe resting view
        // For example, low 60, high 72 and 3 headroom rows give 18 rows. A 360 px grid gives 20 px
        // rows if within bounds, and topPitch round(66 + 9) = 75.
        float spanRows = Math.Max(1f, high - low) + headroomRows * 2f;
        float rowHeight = Math.Clamp(gridHeight / spanRows, minRowHeight, maxRowHeight);
        // At least one row counts as visible even when the minimum row height exceeds the grid.
        int rowsVisible = Math.Max(1, (int)(gridHeight / rowHeight));
        int topPitch = (int)Math.Round((low + high) * 0.5f + rowsVisible / 2f);
        // Clamping wins at the range ends: the whole view stays on 0..127.
        topPitch = Math.Clamp(topPitch, Math.Min(127, rowsVisible - 1), 127);
        return (rowHeight, topPitch);
    }

    /// <summary>The scroll minimum for topPitch, so the view's bottom row stays at or above
    /// pitch 0.</summary>
    public static int MinTopPitch(float gridHeight, float rowHeight) =>
        rowHeight <= 0f ? 12 : Math.Min(127, Math.Max(0, (int)Math.Ceiling(gridHeight / rowHeight) - 1));


    /// <summary>Does a song note (start + length, float pitch) touch the rubber-band
    /// box — beats through [from, to] and pitch (floored, as drawn) through the
    /// rows [low, high]? Corners may arrive in any order.</summary>
    public static bool NoteTouchesBox(double noteStartBeats, double noteLengthBeats, float notePitch,
        double beatFrom, double beatTo, int pitchLow, int pitchHigh)
    {
        // Swapping the corners lets a drag in any direction describe the same box.
        if (beatTo < beatFrom) (beatFrom, beatTo) = (beatTo, beatFrom);
        if (pitchHigh < pitchLow) (pitchLow, pitchHigh) = (pitchHigh, pitchLow);
        // Floor rather than truncation matches how rows draw: 59.7 lands on row 59, and -0.5 lands
        // on -1, not 0.
        int pitch = (int)Math.Floor(notePitch);
        if (pitch < pitchLow || pitch > pitchHigh) return false;
        // A negative length counts as zero. Both edges are inclusive, so a note ending exactly at
        // beatFrom still touches the box.
        return noteStartBeats + Math.Max(0.0, noteLengthBeats) >= beatFrom
            && noteStartBeats <= beatTo;
    }

    /// <summary>The right-edge resize grip:
    /// <c>x >= noteEndX - 6 px</c>, gripless on notes narrower than 18 px.</summary>
    public static bool InResizeHandle(float noteWidthPixels, float x, float noteEndX) =>
        noteWidthPixels >= MinResizableNotePixels && x >= noteEndX - ResizeHandlePixels;

    /// <summary>Black-key test over the twelve-pitch cycle.</summary>
    public static bool IsBlackKey(int pitch) => ((pitch % 12) + 12) % 12 is 1 or 3 or 6 or 8 or 10;
}
