namespace Selbevex.Core;

/// <summary>
/// Group edit arithmetic for the note grid: pure position and size clamping for multi-selection
/// drags and handle resizes, so no UI client duplicates the bounds rules. Indices and commits stay
/// grid-side.
/// </summary>
public static class NoteGroupMath
{
    /// <summary>
    /// One selected note: its start and length in beats, and its row.
    /// </summary>
    public readonly record struct Member(double StartBeats, double LengthBeats, double Row);

    /// <summary>
    /// Clamps a whole-group move so no member crosses either end of the song or a row boundary:
    /// the delta shrinks by the overshoot and every member moves by the clamped amount.
    /// </summary>
    /// <param name="group">Members as start, length, row; an empty group returns the deltas unchanged.</param>
    /// <param name="deltaBeats">Requested whole-group move in beats (negative moves earlier).</param>
    /// <param name="deltaRows">Requested whole-group move in rows, before clamping to the grid's row range.</param>
    /// <param name="totalBeats">The host's song or module length, in beats.</param>
    /// <param name="minRow">The grid's first row, usually zero.</param>
    /// <param name="maxRow">The grid's last row.</param>
    public static (double deltaBeats, double deltaRows) ClampGroupDelta(
        IReadOnlyList<Member> group,
        double deltaBeats,
        double deltaRows,
        double totalBeats,
        double minRow,
        double maxRow)
    {
        ArgumentNullException.ThrowIfNull(group);
        if (group.Count == 0)
        {
            return (deltaBeats, deltaRows);
        }

        var earliestStart = double.MaxValue;
        var latestEnd = double.MinValue;
        var minGroupRow = double.MaxValue;
        var maxGroupRow = double.MinValue;
        foreach (var (start, length, row) in group)
        {
            earliestStart = Math.Min(earliestStart, start);
            // A negative length counts as zero, so the end never falls before the start.
            latestEnd = Math.Max(latestEnd, start + Math.Max(0.0, length));
            minGroupRow = Math.Min(minGroupRow, row);
            maxGroupRow = Math.Max(maxGroupRow, row);
        }

        // Wrapping the bounds in Min(0, …) and Max(0, …) keeps lower ≤ 0 ≤ upper, so Math.Clamp
        // never throws. A group already past an end cannot be pushed further out, and it is not
        // pulled back in. Example: earliest start 2, latest end 14, total 16: a delta of −5
        // becomes −2 and +5 becomes +2.
        deltaBeats = Math.Clamp(deltaBeats, Math.Min(0.0, -earliestStart), Math.Max(0.0, totalBeats - latestEnd));
        // Example: rows 3 to 7 with a grid of 0 to 10 allow a delta from −3 to +3.
        deltaRows = Math.Clamp(deltaRows, Math.Min(0.0, minRow - minGroupRow), Math.Max(0.0, maxRow - maxGroupRow));
        return (deltaBeats, deltaRows);
    }

    /// <summary>Clamps one end resize: at least <paramref name="minLength"/>, at most the time left from <paramref name="startBeats"/> to song end.</summary>
    public static double ResizedLength(double fromLength, double startBeats, double lengthDelta, double minLength, double totalBeats)
    {
        // maxLength never drops below minLength, so Clamp cannot throw. Near the song end
        // minLength wins: start 15.9, total 16, min 0.25 gives 0.25, running past the end.
        var maxLength = Math.Max(minLength, totalBeats - startBeats);
        return Math.Clamp(fromLength + lengthDelta, minLength, maxLength);
    }
}
