namespace Selbevex.Core;

/// <summary>
/// Velocity as an on-screen height: a note is drawn as a band around its row's centre line,
/// taller the louder it is. Velocity itself stays a 0..1 float.
///
/// Pure geometry, so it can be unit-tested without a UI surface.
/// </summary>
public static class NoteVelocityMath
{
    /// <summary>A note at velocity 0 has this much height, and never less.</summary>
    public const float MinHeight = 2f;

    /// <summary>How far beyond each drawn end a press still counts as hitting that end.</summary>
    public const float EdgeLeeway = 4f;

    /// <summary>How far in each end counts as the end rather than the interior.</summary>
    public const float InnerGrab = 3f;

    /// <summary>Below this drawn height the end bands don't reach into the note, so a short note
    /// keeps its body for the ordinary grab.</summary>
    public const float InnerGrabMinBody = 14f;

    /// <summary>Below this row height no edge grab is reported.</summary>
    public const float MinRowHeightForEdges = 12f;

    /// <summary>What a note is given when none has been set.</summary>
    public const float DefaultVelocity = 0.8f;

    /// <summary>The note's height in pixels: the whole lane row at unity, a band around the same
    /// centre line below that. Floors at <see cref="MinHeight"/> rather than collapsing, so the
    /// note stays something a pointer can reach at velocity 0.</summary>
    public static float DrawnHeight(float fullHeight, float velocity)
    {
        // A row at or below the floor is drawn whole, and a negative height is drawn as nothing.
        if (fullHeight <= MinHeight)
            return Math.Max(0f, fullHeight);
        // Row 22 at velocity 0.5 draws 2 + 20 × 0.5 = 12.
        return MinHeight + (fullHeight - MinHeight) * Clamp01(velocity);
    }

    /// <summary>The drawn band's extent, centred on the row's middle line.</summary>
    public static (float Top, float Bottom) DrawnSpan(float centreY, float fullHeight, float velocity)
    {
        float half = DrawnHeight(fullHeight, velocity) * 0.5f;
        return (centreY - half, centreY + half);
    }

    /// <summary>The velocity a pointer's height across a row sets it to — 0 on the centre line,
    /// 1 at either edge of the row. Rounded to the nearest whole percent.</summary>
    public static float VelocityAt(float centreY, float pointerY, float fullHeight)
    {
        // A row too short to map a height onto reads as full velocity.
        if (fullHeight <= MinHeight)
            return 1f;
        // Distance from the centre line, scaled so the row's edge reads 1.
        float raw = Clamp01((2f * Math.Abs(pointerY - centreY) - MinHeight) / (fullHeight - MinHeight));
        // Whole percents keep the stored value equal to what Label shows.
        return Round(raw);
    }

    /// <summary>Which end of the drawn band a pointer lands on, or <see cref="Edge.None"/>.
    /// Rows shorter than <see cref="MinRowHeightForEdges"/> report none.</summary>
    public static Edge HitEdge(float centreY, float fullHeight, float velocity, float pointerY,
                               float rowHeight)
    {
        if (rowHeight < MinRowHeightForEdges)
            return Edge.None;
        var (top, bottom) = DrawnSpan(centreY, fullHeight, velocity);
        // The end bands reach into the note only when it is tall enough to keep a body between them.
        float inner = bottom - top >= InnerGrabMinBody ? InnerGrab : 0f;
        // Top is checked first, so it wins where the two ranges meet.
        if (pointerY >= top - EdgeLeeway && pointerY <= top + inner)
            return Edge.Top;
        if (pointerY >= bottom - inner && pointerY <= bottom + EdgeLeeway)
            return Edge.Bottom;
        return Edge.None;
    }

    /// <summary>The pointer's distance from an edge, so a press that lands between two edges goes
    /// to the nearer one rather than to whichever <see cref="HitEdge"/> asked first.</summary>
    public static float EdgeDistance(float centreY, float fullHeight, float velocity, float pointerY, Edge edge)
    {
        var (top, bottom) = DrawnSpan(centreY, fullHeight, velocity);
        // None reports the largest distance, so it never wins a nearest-edge comparison.
        return edge switch
        {
            Edge.Top    => Math.Abs(pointerY - top),
            Edge.Bottom => Math.Abs(pointerY - bottom),
            _           => float.MaxValue,
        };
    }

    /// <summary>The velocity after adding <paramref name="delta"/>, clamped to 0..1 and rounded
    /// to the displayed percent.</summary>
    public static float Offset(float from, float delta) => Round(Clamp01(from + delta));

    /// <summary>The value a note shows: its velocity as the whole percent it is.</summary>
    public static int Percent(float velocity) => (int)Math.Round(Clamp01(velocity) * 100f);

    /// <summary>The velocity as a percent label, such as "80%".</summary>
    public static string Label(float velocity) => Percent(velocity) + "%";

    static float Round(float velocity) => (float)Math.Round(velocity * 100f) / 100f;

    static float Clamp01(float value)
    {
        // Math.Clamp passes NaN through, so it is mapped to full here.
        if (float.IsNaN(value))
            return 1f;
        return Math.Clamp(value, 0f, 1f);
    }

    public enum Edge { None, Top, Bottom }
}
