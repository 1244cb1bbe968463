namespace Selbevex.Core;

/// <summary>
/// A pitch bend's curved sweep between its vertices, with nothing to read or write: every routine that folds a curve into pitch for playback shares the
/// formula and its sampling, so everything that plays a bend goes through the same two functions and cannot disagree about where the note has got
/// to. Pitch only - a bend is a melodic curve and has no other vertical layer.
/// </summary>
public static class BendCurve
{
    /// <summary>
    /// Closest two vertices may close up to; the drag cannot produce a segment smaller than this.
    /// </summary>
    public const double MinVertexGap = 0.01;

    /// <summary>The curved sweep of a segment is sampled this many times per beat.</summary>
    public const int SamplesPerBeat = 32;

    /// <summary>Never fewer than this, so a very short note's sweep is still a curve rather than two or three straight steps.</summary>
    public const int MinSamples = 129;

    /// <summary>Cap on the table's size, so a long bent note does not store an oversized table.</summary>
    public const int MaxSamples = 4097;

    /// <summary>How a segment eases from one vertex to the next: 0 straight, negative one way, positive the other, -1 and 1 being the extremes.</summary>
    public static float Shape(float u, float curvature)
    {
        float k = Math.Clamp(curvature, -1f, 1f);
        // This is a cubic Bezier from 0 to 1 with inner controls p1 and p2. At k = 0 they are 1/3
        // and 2/3, so the shape is linear and Shape(u, 0) = u. At k = 1 they are 0 and 1/3.
        float p1 = (1f - k) / 3f;
        float p2 = 1f - (1f + k) / 3f;
        float v = 1f - u;
        // For any k in -1..1 both controls lie in 0..1, so the result stays between the two vertex
        // values.
        return 3f * v * v * u * p1 + 3f * v * u * u * p2 + u * u * u;
    }

    /// <summary>
    /// Index of the segment a beat position falls in, or -1 when there are fewer than two vertices.
    /// Searched from the last segment backwards.
    /// </summary>
    public static int SegmentAt(List<BendVertex>? bend, double beats)
    {
        if (bend is null || bend.Count < 2) return -1;
        // The search stops above index 0. Any beat before vertex 1, including one before vertex 0,
        // falls in segment 0.
        for (int i = bend.Count - 2; i > 0; i--)
            if (beats >= bend[i].Beats) return i;
        return 0;
    }

    /// <summary>
    /// Drags one segment - two vertices moved together, which is what makes it a drag rather than a resize of a curve shape.
    /// The drag happens on a copy; the time shift is clamped so no segment closes below <see cref="MinVertexGap"/>, and the note's ends stay where they are.
    /// </summary>
    public static List<BendVertex> MoveSegment(List<BendVertex> bend, int index, double deltaBeats, float deltaSemitones, double noteLengthBeats)
    {
        ArgumentNullException.ThrowIfNull(bend);
        // The index has to name a segment that has a right-hand vertex.
        if (index < 0 || index + 1 >= bend.Count) throw new ArgumentOutOfRangeException(nameof(index));

        var result = new List<BendVertex>(bend.Count);
        // The vertices are copied so the caller's list is not changed.
        foreach (var v in bend) result.Add(new BendVertex { Beats = v.Beats, Semitones = v.Semitones, Curvature = v.Curvature });

        int left = index, right = index + 1;
        bool leftAtStart = left == 0, rightAtEnd = right == result.Count - 1;

        double lo = double.NegativeInfinity, hi = double.PositiveInfinity;
        if (!leftAtStart)
        {
            // The left vertex may not come within MinVertexGap of its left neighbour. With the
            // neighbour at 1.0 and the left vertex at 1.5, the earliest shift is -0.49.
            lo = Math.Max(lo, bend[left - 1].Beats + MinVertexGap - bend[left].Beats);
            // The right end stays pinned at the note length, so the left vertex has to stop a gap
            // short of it.
            if (rightAtEnd) hi = Math.Min(hi, noteLengthBeats - MinVertexGap - bend[left].Beats);
        }
        if (!rightAtEnd)
        {
            hi = Math.Min(hi, bend[right + 1].Beats - MinVertexGap - bend[right].Beats);
            // The left end stays pinned at zero, so the right vertex has to stay a gap after it.
            if (leftAtStart) lo = Math.Max(lo, MinVertexGap - bend[right].Beats);
        }
        // When the vertices are already closer than the gap allows, the bounds cross. The time
        // shift is then zero but the pitch still moves.
        double move = lo > hi ? 0 : Math.Clamp(deltaBeats, lo, hi);

        // The note's first and last vertices keep their times whatever the drag.
        result[left].Beats = leftAtStart ? 0 : bend[left].Beats + move;
        result[right].Beats = rightAtEnd ? noteLengthBeats : bend[right].Beats + move;
        // The pitch shift is not clamped.
        result[left].Semitones = bend[left].Semitones + deltaSemitones;
        result[right].Semitones = bend[right].Semitones + deltaSemitones;
        return result;
    }

    /// <summary>The note's bend at a moment, for playback, read from the curve.</summary>
    public static float Offset(List<BendVertex>? bend, double beats)
    {
        if (bend is null || bend.Count == 0) return 0f;
        var first = bend[0];
        if (beats <= first.Beats || bend.Count == 1) return first.Semitones;
        for (int i = 1; i < bend.Count; i++)
        {
            var v = bend[i];
            // A beat exactly on a vertex resolves in the segment that ends there, at u = 1.
            if (beats > v.Beats) continue;
            var from = bend[i - 1];
            double span = v.Beats - from.Beats;
            // Two vertices at the same beat make a jump to the later value.
            float u = span <= 0 ? 1f : (float)((beats - from.Beats) / span);
            // Each segment eases by its left vertex's curvature.
            return from.Semitones + (v.Semitones - from.Semitones) * Shape(u, from.Curvature);
        }
        // Past the last vertex, the last value holds.
        return bend[bend.Count - 1].Semitones;
    }

    /// <summary>The note's bend sampled evenly over its length, for whatever can only store a table. Null for a note with no bend.</summary>
    public static float[]? Sample(List<BendVertex>? bend, double lengthBeats)
    {
        if (bend is null || bend.Count == 0) return null;
        // The +1 samples both ends. For example, 2 beats would give 65 samples, raised to 129, and
        // 200 beats would give 6401, capped at 4097.
        int count = Math.Clamp((int)Math.Ceiling(lengthBeats * SamplesPerBeat) + 1, MinSamples, MaxSamples);
        var table = new float[count];
        for (int i = 0; i < count; i++)
            table[i] = Offset(bend, lengthBeats * i / (count - 1));
        return table;
    }

    /// <summary>The bottom and the top the note sounds at, bend included.</summary>
    public static (float low, float high) SoundingRange(Note note)
    {
        float low = note.Pitch, high = note.Pitch;
        if (note.Bend is not null)
            foreach (var v in note.Bend)
            {
                // Only the vertices are checked. That is enough because Shape never leaves the
                // span between two neighbouring vertices.
                float p = note.Pitch + v.Semitones;
                low = Math.Min(low, p);
                high = Math.Max(high, p);
            }
        return (low, high);
    }
}
