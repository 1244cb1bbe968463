namespace Selbevex.Core;

/// <summary>Copying and clearing regions of an envelope. Pure functions: no DAW here.</summary>
public static class AutomationRegion
{
    /// <summary>Copies the envelope between two beat positions into a snippet, shifted to start at zero. Values are stored in parameter units, each with its normalised height.</summary>
    public static AutomationSnippet Copy(AutomationLane lane, double startBeats, double endBeats, float min, float max, string paramLabel)
    {
        ArgumentNullException.ThrowIfNull(lane);
        // A reversed selection is swapped, so the range can be dragged in either direction.
        if (endBeats < startBeats) (startBeats, endBeats) = (endBeats, startBeats);

        double length = endBeats - startBeats;
        var snippet = new AutomationSnippet
        {
            ParamLabel = paramLabel ?? "",
            LengthBeats = length,
            SourceMin = min,
            SourceMax = max,
        };

        foreach (var p in lane.Points)
        {
            // Both edges are inclusive, so points sitting exactly on the start or end are copied.
            // Paste removes the same inclusive span, so an edge point is replaced rather than
            // doubled.
            if (p.Beats < startBeats || p.Beats > endBeats) continue;
            // Values are stored in parameter units, which keeps the snippet free of this lane's
            // transform. Paste converts them back with ToRaw for its own lane.
            float natural = LaneTransformMath.ToParam(lane.Transform ?? LaneTransform.None, p.Value);
            var shifted = AutomationCurve.Copy(p, p.Beats - startBeats);
            shifted.Value = natural;
            snippet.Points.Add(shifted);
            // This list runs parallel to Points by index. For example, 2.5 in a 0..10 range is
            // stored as 0.25.
            snippet.NormalisedValues.Add(Normalise(natural, min, max));
        }
        // Clip the trick layer to the same span and shift it to zero as well.
        foreach (var t in lane.TrickRegions)
        {
            var cropped = TrickLaneMath.Crop(t, startBeats, endBeats);
            // Crop gives null for a region with nothing inside the span, and such a region is
            // dropped.
            if (cropped is null) continue;
            cropped.StartBeats -= startBeats;
            cropped.EndBeats -= startBeats;
            snippet.TrickRegions.Add(cropped);
        }

        EndStraight(snippet);
        snippet.Name = AutoName(snippet);
        return snippet;
    }

    /// <summary>Copies the points on exactly these rows (empty cells are not points).</summary>
    public static AutomationSnippet? CopySelected(AutomationLane lane, IEnumerable<int> indices, float min, float max, string paramLabel)
    {
        ArgumentNullException.ThrowIfNull(lane);
        ArgumentNullException.ThrowIfNull(indices);
        // Out-of-range rows are ignored and duplicates collapse. If nothing valid remains, the
        // result is null rather than an empty snippet.
        var chosen = indices.Where(i => i >= 0 && i < lane.Points.Count).Distinct().ToList();
        if (chosen.Count == 0) return null;
        // The span runs from the earliest chosen point to the latest, so a single point gives
        // length zero. No trick regions are copied on this path.
        double startBeats = chosen.Min(i => lane.Points[i].Beats);
        double endBeats = chosen.Max(i => lane.Points[i].Beats);

        var snippet = new AutomationSnippet
        {
            ParamLabel = paramLabel ?? "",
            LengthBeats = endBeats - startBeats,
            SourceMin = min,
            SourceMax = max,
        };
        // The points are taken in beat order whatever order the rows arrived in, so the snippet's
        // points ascend.
        foreach (int i in chosen.OrderBy(i => lane.Points[i].Beats))
        {
            var p = lane.Points[i];
            float natural = LaneTransformMath.ToParam(lane.Transform ?? LaneTransform.None, p.Value);
            var shifted = AutomationCurve.Copy(p, p.Beats - startBeats);
            shifted.Value = natural;
            snippet.Points.Add(shifted);
            snippet.NormalisedValues.Add(Normalise(natural, min, max));
        }
        EndStraight(snippet);
        snippet.Name = AutoName(snippet);
        return snippet;
    }
    /// <summary>The envelope with a snippet pasted over the span at a beat position. The same range keeps the exact values; when the range has changed, every point is recomputed from its normalised height.</summary>
    public static List<AutomationPoint> Paste(AutomationLane lane, AutomationSnippet snippet, double atBeats, float min, float max)
    {
        ArgumentNullException.ThrowIfNull(lane);
        ArgumentNullException.ThrowIfNull(snippet);
        // A negative paste position is pulled to zero.
        if (atBeats < 0) atBeats = 0;
        double end = atBeats + snippet.LengthBeats;
        bool sameRange = IsSameRange(snippet, min, max);

        // Lane points inside the pasted span, edges included, are dropped. Copies are returned and
        // the lane itself is left unchanged.
        var points = lane.Points.Where(p => p.Beats < atBeats || p.Beats > end).Select(p => AutomationCurve.Copy(p)).ToList();
        for (int i = 0; i < snippet.Points.Count; i++)
        {
            var src = snippet.Points[i];
            // With the same range the stored value is used as is, which avoids rounding through
            // the normalised form. Otherwise the height carries over: 0.25 pasted into a 100..200
            // range gives 125.
            float natural = sameRange ? src.Value : Denormalise(snippet, i, min, max);
            var d = AutomationCurve.Copy(src, atBeats + src.Beats);
            d.Value = LaneTransformMath.ToRaw(lane.Transform ?? LaneTransform.None, natural);
            points.Add(d);
        }
        // The pasted points were appended after the kept ones, so the list is sorted again by
        // beat.
        points.Sort((a, b) => a.Beats.CompareTo(b.Beats));
        return points;
    }

    /// <summary>
    /// The lane's trick layer with the snippet's regions pasted over the span at a beat position.
    /// </summary>
    public static List<TrickRegion> PasteTricks(AutomationLane lane, AutomationSnippet snippet, double atBeats)
    {
        ArgumentNullException.ThrowIfNull(lane);
        ArgumentNullException.ThrowIfNull(snippet);
        if (atBeats < 0) atBeats = 0;
        double end = atBeats + snippet.LengthBeats;

        // The span is cleared first so the pasted regions overwrite rather than overlap.
        var timeline = ClearTricks(lane, atBeats, end);
        foreach (var src in snippet.TrickRegions)
        {
            // The snippet is stored zero-based; anything reaching past it is clamped.
            var cropped = TrickLaneMath.Crop(src, 0, snippet.LengthBeats);
            if (cropped is null) continue;
            // Regions are moved from zero-based positions to the paste position.
            cropped.StartBeats += atBeats;
            cropped.EndBeats += atBeats;
            timeline.Add(cropped);
        }
        timeline.Sort((a, b) => a.StartBeats.CompareTo(b.StartBeats));
        return timeline;
    }

    /// <summary>The envelope with a region removed, for starting the paste from scratch. A point sitting on an edge is taken.</summary>
    public static List<AutomationPoint> Clear(AutomationLane lane, double startBeats, double endBeats)
    {
        ArgumentNullException.ThrowIfNull(lane);
        if (endBeats < startBeats) (startBeats, endBeats) = (endBeats, startBeats);
        return lane.Points.Where(p => p.Beats < startBeats || p.Beats > endBeats).Select(p => AutomationCurve.Copy(p)).ToList();
    }

    /// <summary>The trick layer with a region removed, for an overwriting paste.</summary>
    public static List<TrickRegion> ClearTricks(AutomationLane lane, double startBeats, double endBeats)
    {
        ArgumentNullException.ThrowIfNull(lane);
        if (endBeats < startBeats) (startBeats, endBeats) = (endBeats, startBeats);
        var result = new List<TrickRegion>();
        foreach (var r in lane.TrickRegions)
        {
            // A region that only touches an edge counts as outside. This differs from points,
            // whose edges are inclusive.
            if (r.EndBeats <= startBeats || r.StartBeats >= endBeats)
            {
                result.Add(TrickLaneMath.Clone(r));   // untouched
                continue;
            }
            // A region straddling an edge survives as the piece outside the removed
            // span; one lying wholly inside simply disappears with it.
            if (r.StartBeats < startBeats)
            {
                var head = TrickLaneMath.Crop(r, r.StartBeats, startBeats);
                if (head is not null) result.Add(head);
            }
            if (r.EndBeats > endBeats)
            {
                var tail = TrickLaneMath.Crop(r, endBeats, r.EndBeats);
                if (tail is not null) result.Add(tail);
            }
        }
        result.Sort((a, b) => a.StartBeats.CompareTo(b.StartBeats));
        return result;
    }

    /// <summary>What to call a saved snippet: the label when there is one, then the length in bars, or in beats when it is not a whole number of bars.</summary>
    public static string AutoName(AutomationSnippet snippet)
    {
        ArgumentNullException.ThrowIfNull(snippet);
        // Four beats are taken as a bar. For example, 8 beats gives "2 bars", while 6 beats and 2
        // beats stay in beats.
        double bars = snippet.LengthBeats / 4.0;
        // Whole means within 0.001 of a bar. The numbers are formatted with the current culture.
        string length = bars >= 1.0 && Math.Abs(bars - Math.Round(bars)) < 0.001
            ? Math.Round(bars) + (Math.Round(bars) == 1.0 ? " bar" : " bars")
            : Math.Round(snippet.LengthBeats, 2) + " beats";
        return string.IsNullOrEmpty(snippet.ParamLabel) ? length : $"{snippet.ParamLabel} · {length}";
    }

    /// <summary>A snippet's last point goes nowhere: the phrase stays where it is, and what follows is the song again.</summary>
    private static void EndStraight(AutomationSnippet snippet)
    {
        if (snippet.Points.Count > 0)
        {
            // Only the last point is flattened; the earlier points keep their curves.
            snippet.Points[^1].Curve = 0;
            snippet.Points[^1].Shape = AutomationShape.Curve;
        }
    }

    /// <summary>
    /// Ranges that agree within 1e-6 count as the same, so float noise does not force
    /// renormalising.
    /// </summary>
    private static bool IsSameRange(AutomationSnippet snippet, float min, float max)
        => Math.Abs(snippet.SourceMin - min) < 1e-6f && Math.Abs(snippet.SourceMax - max) < 1e-6f;

    /// <summary>
    /// A zero-width range gives 0 rather than dividing by zero.
    /// </summary>
    private static float Normalise(float value, float min, float max)
        => Math.Abs(max - min) < 1e-9f ? 0f : (value - min) / (max - min);

    private static float Denormalise(AutomationSnippet snippet, int index, float min, float max)
    {
        // If NormalisedValues is shorter than Points, the height is recomputed from the stored
        // source range.
        float n = index < snippet.NormalisedValues.Count
            ? snippet.NormalisedValues[index]
            : Normalise(snippet.Points[index].Value, snippet.SourceMin, snippet.SourceMax);
        // Heights are clamped to 0..1, so a value outside the source range lands on a target
        // bound.
        return min + Math.Clamp(n, 0f, 1f) * (max - min);
    }
}
