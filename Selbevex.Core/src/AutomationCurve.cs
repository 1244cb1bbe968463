using System.Runtime.CompilerServices;

namespace Selbevex.Core;

/// <summary>
/// The curve of one segment between two automation points.
///
/// A lane is a sequence of points and, per point, a shape describing how the
/// value travels to the next. A curve shape with no bend is a straight line;
/// every other shape, and every drag through the middle, eases the fraction
/// travelled through the segment.
/// </summary>
public static class AutomationCurve
{
    /// <summary>
    /// How hard a fully bent curve bends: the ease is (e^(n*k*u) - 1) / (e^(n*k) - 1) for a
    /// curve k in [-1, 1].
    /// </summary>
    public const float Steepness = 6;

    /// <summary>The preset's share of the ease, toward one end of the range.</summary>
    public const float Exponential = 0.75f;
    /// <summary>
    /// The mirror of the exponential preset: the same bend toward the other end of the range.
    /// </summary>
    public const float Logarithmic = -Exponential;

    /// <summary>
    /// Curves nearer straight than this are stored as straight: a drag through the middle never
    /// lands exactly on the straight line.
    /// </summary>
    public const float StraightSnap = 0.03f;

    /// <summary>Whether the segment from this point is a plain straight line. The fast path.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsStraight(AutomationPoint point)
        => point.Shape == AutomationShape.Curve && point.Curve == 0;

    /// <summary>The segment's value at fraction <paramref name="u"/> of the way from a to b.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Between(AutomationPoint a, AutomationPoint b, float u)
        => IsStraight(a)
            ? a.Value + (b.Value - a.Value) * u
            : a.Value + (b.Value - a.Value) * Shape(u, a.Shape, a.Curve);

    /// <summary>The fraction u in [0, 1], eased by <paramref name="shape"/> and <paramref name="curve"/>.</summary>
    public static float Shape(float u, AutomationShape shape, float curve)
    {
        // A fraction outside the segment is pinned to its ends, so the value never overshoots
        // either point.
        u = Math.Clamp(u, 0f, 1f);
        switch (shape)
        {
            case AutomationShape.Hold:
                // A hold stays at the first point's value for the whole segment and reaches the
                // next only at u = 1.
                return u >= 1f ? 1f : 0f;
            case AutomationShape.SCurve:
                // 3u² - 2u³: flat at both ends and exactly 0.5 at the middle.
                return u * u * (3f - 2f * u);
            default:
                {
                    float k = Math.Clamp(curve, -1f, 1f);
                    // At k = 0 both the top and the bottom of the ease are e^0 - 1 = 0, so the
                    // straight line is returned directly.
                    if (k == 0f)
                        return u;
                    // At the Exponential preset k = 0.75, a = 4.5, and the midpoint is (e^2.25 -
                    // 1) / (e^4.5 - 1) ≈ 0.095.
                    double a = Steepness * k;
                    return (float)((Math.Exp(a * u) - 1) / (Math.Exp(a) - 1));
                }
        }
    }

    /// <summary>
    /// The <see cref="AutomationPoint.Curve"/> whose eased midpoint lands at
    /// <paramref name="midFraction"/>: the inverse of the ease at u = 0.5.
    /// </summary>
    public static float CurveForMidpoint(float midFraction)
    {
        // At 0 or 1 the log below would be infinite, so the fraction is kept just inside the
        // range.
        double m = Math.Clamp(midFraction, 1e-4, 1 - 1e-4);
        // At u = 0.5 the ease reduces to 1 / (e^(n*k/2) + 1), so k = ln(1/m - 1) / (n/2), and 1/3
        // is 2 / Steepness. Changing Steepness means changing this too. m = 0.25 gives ln 3 / 3 ≈
        // 0.366; a midpoint above 0.5 gives a negative curve.
        float c = (float)Math.Clamp((1.0 / 3) * Math.Log(1 / m - 1), -1, 1);
        // The snap makes the segment take the IsStraight fast path.
        return Math.Abs(c) < StraightSnap ? 0 : c;
    }

    /// <summary>A copy moved to another beat. Copies never alias the song.</summary>
    public static AutomationPoint Copy(AutomationPoint point, double beats) => new()
    {
        Beats = beats, Value = point.Value, Curve = point.Curve, Shape = point.Shape,
    };

    /// <summary>A copy taken at the point's own beat.</summary>
    public static AutomationPoint Copy(AutomationPoint point) => Copy(point, point.Beats);

    /// <summary>
    /// Every point is a fresh object, so editing the result never touches the source list.
    /// </summary>
    public static List<AutomationPoint> Copy(List<AutomationPoint> points)
    {
        var result = new List<AutomationPoint>(points.Count);
        foreach (var point in points)
            result.Add(Copy(point));
        return result;
    }

    /// <summary>
    /// The vertices between two points, exclusive of both, that draw the segment's shape as
    /// straight pieces: none for a straight segment, a single step for a hold.
    /// </summary>
    public static IEnumerable<(double Beats, float Value)> InnerVertices(
        AutomationPoint a,
        AutomationPoint b,
        int steps)
    {
        // A zero or backward span has nothing to draw between its ends.
        if (IsStraight(a) || b.Beats <= a.Beats)
            yield break;
        if (a.Shape == AutomationShape.Hold)
        {
            // A single vertex at the next point's beat and this point's value draws the flat line,
            // followed by a vertical jump.
            yield return (b.Beats, a.Value);
            yield break;
        }

        // At least one inner vertex. With steps = 4 the vertices fall at 0.25, 0.5 and 0.75 of the
        // span.
        steps = Math.Max(2, steps);
        for (int step = 1; step < steps; step++)
        {
            float s = (float)step / steps;
            yield return (a.Beats + (b.Beats - a.Beats) * s, Between(a, b, s));
        }
    }

    /// <summary>
    /// The index of the point starting the segment that holds <paramref name="beat"/>, or -1
    /// outside the points. Segments are half-open: from their point up to the next one.
    /// </summary>
    public static int SegmentAt(List<AutomationPoint> points, double beat)
    {
        // The scan assumes points sorted by beat. The last point starts no segment, so a beat at
        // or past it gives -1, as does a lane of fewer than two points.
        for (int i = 0; i + 1 < points.Count; i++)
        {
            if (beat >= points[i].Beats && beat < points[i + 1].Beats)
                return i;
        }

        return -1;
    }

    /// <summary>How far the value travels by halfway, in [0, 1].</summary>
    public static float MidFraction(AutomationPoint point) => Shape(0.5f, point.Shape, point.Curve);

    /// <summary>
    /// The curve after dragging the segment's middle by <paramref name="valueDelta"/> value units
    /// from <paramref name="startMidFraction"/>. Null when the segment is flat.
    /// </summary>
    public static float? CurveForDrag(float fromValue, float toValue, float startMidFraction, float valueDelta)
    {
        float rise = toValue - fromValue;
        // A flat segment has no rise to divide by, and no curve changes how it looks.
        if (Math.Abs(rise) < 1e-6f)
            return null;
        // The drag is taken as a share of the rise: rise 0.5, start 0.5 and drag +0.1 give 0.7,
        // which gives ln(3/7) / 3 ≈ -0.28. A falling segment's negative rise turns the sign for
        // it.
        return CurveForMidpoint(startMidFraction + valueDelta / rise);
    }

    /// <summary>The shape and curve a preset enters.</summary>
    public static (AutomationShape Shape, float Curve) Of(AutomationShapePreset preset)
        => preset switch
        {
            AutomationShapePreset.Exponential => (AutomationShape.Curve, Exponential),
            AutomationShapePreset.Logarithmic => (AutomationShape.Curve, Logarithmic),
            AutomationShapePreset.SCurve => (AutomationShape.SCurve, 0),
            AutomationShapePreset.Hold => (AutomationShape.Hold, 0),
            _ => (AutomationShape.Curve, 0),
        };

    /// <summary>
    /// The preset whose shape the point has exactly, or null when none matches.
    /// </summary>
    public static AutomationShapePreset? PresetOf(AutomationPoint point)
    {
        // Presets are tried in enum order, and the first one that matches wins.
        foreach (var preset in Enum.GetValues<AutomationShapePreset>())
        {
            var (shape, curve) = Of(preset);
            if (point.Shape != shape)
                continue;
            // Only curve presets compare the curve. The other shapes match on shape alone, since
            // WithShape stores their curve as 0.
            if (shape == AutomationShape.Curve && point.Curve != curve)
                continue;
            return preset;
        }

        return null;
    }

    /// <summary>
    /// The lane's points with the segments starting at <paramref name="starts"/> set to
    /// <paramref name="shape"/> and <paramref name="curve"/>. A new list: the arguments are
    /// another edit's history and undo's to compare against, not this edit's to write into.
    /// </summary>
    public static List<AutomationPoint> WithShape(
        List<AutomationPoint> points,
        IEnumerable<int> starts,
        AutomationShape shape,
        float curve)
    {
        var result = Copy(points);
        foreach (int start in starts)
        {
            // Negative indices and the last point are skipped, because neither starts a segment.
            if (start < 0 || start + 1 >= result.Count)
                continue;
            result[start].Shape = shape;
            // A curve of 0 on a non-curve shape keeps PresetOf matching it exactly.
            result[start].Curve = shape == AutomationShape.Curve ? Math.Clamp(curve, -1f, 1f) : 0;
        }

        return result;
    }
}
