namespace Selbevex.Audio;

using System.Runtime.CompilerServices;
using Selbevex.Core;

/// <summary>
/// Shape model for the LFO and Macro-LFO envelopes. The shape lives in
/// <see cref="ModuleInstance.Params"/> on reserved keys: an LFO with zero points is a plain sine,
/// and a shape is only read back when it has at least two points.
/// </summary>
/// <remarks>
/// <para>
/// A shape is a polyline over one cycle: <c>(x, y)</c> pairs with x in 0..1 across the cycle and y
/// in 0..1, both ends held at the first point's height (an LFO loops whole cycles, so the splice
/// between two cycles has to be flat at both ends). Points are stored sorted by x.
/// </para>
/// </remarks>
public static class LfoShape
{
    /// <summary>Hard cap on points, to keep the per-tick sampling loop bounded.</summary>
    public const int MaxPoints = 16;

    /// <summary>How many points the shape has; zero means "use the sine".</summary>
    private const string CountParam = "shapePoints";

    /// <summary>The parameter keys for point <paramref name="index"/> — <c>shapeX0…</c>.</summary>
    public static string XParam(int index) => $"shapeX{index}";

    /// <summary>The parameter keys for point <paramref name="index"/> — <c>shapeY0…</c>.</summary>
    public static string YParam(int index) => $"shapeY{index}";

    /// <summary>Read the shape the component carries, sorted by x. Empty when it has none.</summary>
    public static List<Point> Read(ModuleInstance? component)
    {
        var points = new List<Point>();
        if (component is null)
        {
            return points;
        }

        // The count is stored as a float and rounded, so 2.4 reads as two points; one point or
        // none falls back to the sine.
        var count = (int)MathF.Round(component.Params.GetValueOrDefault(CountParam, 0f));
        if (count < 2)
        {
            return points;
        }

        // Keys past MaxPoints are ignored even when the stored count is larger.
        count = Math.Min(count, MaxPoints);
        for (var i = 0; i < count; i++)
        {
            points.Add(new Point(
                Math.Clamp(component.Params.GetValueOrDefault(XParam(i), 0f), 0f, 1f),
                Math.Clamp(component.Params.GetValueOrDefault(YParam(i), 0.5f), 0f, 1f)));
        }

        return Legalise(points);
    }

    /// <summary>
    /// Write <paramref name="points"/> onto the component, replacing any previous shape. A shape of
    /// fewer than two points removes the shape entirely, which puts the LFO back on the sine.
    /// </summary>
    public static void Write(ModuleInstance? component, IReadOnlyList<Point>? points)
    {
        if (component is null)
        {
            return;
        }

        // Every slot up to MaxPoints is cleared first, so a shorter shape leaves no stale points
        // behind a smaller count.
        for (var i = 0; i < MaxPoints; i++)
        {
            component.Params.Remove(XParam(i));
            component.Params.Remove(YParam(i));
        }

        if (points is null || points.Count < 2)
        {
            component.Params.Remove(CountParam);
            return;
        }

        var legal = Legalise(points);
        component.Params[CountParam] = legal.Count;
        for (var i = 0; i < legal.Count; i++)
        {
            component.Params[XParam(i)] = legal[i].X;
            component.Params[YParam(i)] = legal[i].Y;
        }
    }

    /// <summary>
    /// Clamp to the unit square, sort by x, and cap the count. The endpoints are a property of a
    /// loop, not of the user: both ends take the first point's height so consecutive cycles splice
    /// without a step.
    /// </summary>
    public static List<Point> Legalise(IReadOnlyList<Point> points)
    {
        var clean = new List<Point>();
        if (points is null || points.Count < 2)
        {
            return clean;
        }

        foreach (var point in points)
        {
            clean.Add(new Point(Math.Clamp(point.X, 0f, 1f), Math.Clamp(point.Y, 0f, 1f)));
        }

        // List.Sort is not stable: points sharing an x may come back in either order, and that
        // order sets the direction of a vertical step.
        clean.Sort((a, b) => a.X.CompareTo(b.X));
        // Capping after the sort drops the points with the largest x; the last survivor then
        // becomes the x = 1 end.
        if (clean.Count > MaxPoints)
        {
            clean.RemoveRange(MaxPoints, clean.Count - MaxPoints);
        }

        // The end points are moved, not added: (0.2, 0.8), (0.5, 0.1), (0.9, 0.4) becomes (0,
        // 0.8), (0.5, 0.1), (1, 0.8).
        var edge = clean[0].Y;
        clean[0] = new Point(0f, edge);
        clean[^1] = new Point(1f, edge);
        return clean;
    }

    /// <summary>
    /// Sample the shape at <paramref name="position"/> (0..1 across the cycle): linear interpolation
    /// between the two points it falls between, the last point's height past the range.
    /// </summary>
    public static float Sample(IReadOnlyList<Point>? points, float position)
    {
        if (points is null || points.Count == 0)
        {
            return 0f;
        }

        if (points.Count == 1)
        {
            return points[0].Y;
        }

        position = Math.Clamp(position, 0f, 1f);
        for (var i = 1; i < points.Count; i++)
        {
            if (position <= points[i].X)
            {
                var a = points[i - 1];
                var b = points[i];
                var span = b.X - a.X;
                // Points sharing an x give a zero span; taking the later point's height there
                // avoids dividing by zero and makes a vertical step.
                return span <= 0f ? b.Y : a.Y + ((b.Y - a.Y) * ((position - a.X) / span));
            }
        }

        // Reached only when the last point sits below x = 1, which a legalised shape never does.
        return points[^1].Y;
    }

    /// <summary>
    /// The position within the cycle for a given <see cref="LfoMode"/> and elapsed-progress count:
    /// Forward wraps, Reverse runs the shape backwards, PingPong out and back, Once stops at the end.
    /// </summary>
    public static float Position(LfoMode mode, double progress)
    {
        // Negative progress is treated as the start of the cycle.
        if (progress < 0)
        {
            progress = 0;
        }

        switch (mode)
        {
            case LfoMode.Once:
                // One shot: the shape plays forward and holds its final height.
                return progress >= 1 ? 1f : (float)progress;
            case LfoMode.Reverse:
                // Progress 2.25 gives 0.75; at whole cycles it gives 1, the end of the shape.
                return 1f - (float)(progress - Math.Floor(progress));
            case LfoMode.PingPong:
                {
                    // Folds over two cycles: 0.4 gives 0.4, 1.4 gives 0.6, 2.4 gives 0.4 again.
                    var folded = progress % 2.0;
                    return folded <= 1.0 ? (float)folded : (float)(2.0 - folded);
                }
            default:
                return (float)(progress - Math.Floor(progress));
        }
    }

    /// <summary>A point on the cycle: <paramref name="X"/> in 0..1 across, <paramref name="Y"/> 0..1.</summary>
    public readonly record struct Point(float X, float Y);
}
