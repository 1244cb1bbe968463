namespace Selbevex.Core;

/// <summary>
/// The grouped view's descendant-ghost slicing: pure tick math over a channel's group
/// children, finding which parts of their windows the parent does not own itself and
/// merging them into painted runs.
/// </summary>
public static class GroupGhostMath
{
    /// <summary>
    /// A group child clip: its song row index and its [StartTick, EndTick) window.
    /// </summary>
    public readonly record struct ChildSpan(int SourceRow, int StartTick, int EndTick);

    /// <summary>One ghost band [StartTick, EndTick) belonging to song row SourceRow (-1 where rows mix).</summary>
    public readonly record struct Run(int StartTick, int EndTick, int SourceRow);

    /// <summary>
    /// The ghost plan for one channel's group children. Returns (a) the painted runs: every
    /// child's window minus the parent's own windows, sorted by start and merged wherever
    /// pieces overlap (touching pieces stay apart); a merged run whose pieces come from
    /// different rows gets row -1 — and (b) the indices, in input order, of the children
    /// that overlap none of the parent's windows.
    /// </summary>
    public static (List<Run> Runs, List<int> PointerSurvivorIndices) Plan(
        IReadOnlyList<ChildSpan> children, IReadOnlyList<(int Start, int End)> parentOwned)
    {
        ArgumentNullException.ThrowIfNull(children);
        ArgumentNullException.ThrowIfNull(parentOwned);
        var survivors = new List<int>();   // stable child INDICES, input order
        var pieces = new List<(int S, int E, int Row)>();   // still-painted sub-segments
        for (int ci = 0; ci < children.Count; ci++)
        {
            var c = children[ci];
            // Empty or reversed windows are neither painted nor reported as survivors.
            if (c.EndTick <= c.StartTick) continue;
            bool overParent = false;
            foreach (var (ps, pe) in parentOwned)
                if (ps < c.EndTick && pe > c.StartTick) { overParent = true; break; }
            if (!overParent)
            {
                survivors.Add(ci);   // clear of every parent window — painted whole
                pieces.Add((c.StartTick, c.EndTick, c.SourceRow));
                continue;
            }
            // A child fully covered by the parent yields no pieces and paints nothing.
            foreach (var (s, e) in Subtract(c.StartTick, c.EndTick, parentOwned))
                pieces.Add((s, e, c.SourceRow));   // within: whatever of it the parent does NOT paint
        }
        // Ordering by [start, end] lets one sweep merge overlapping pieces into runs.
        pieces.Sort((a, b) => a.S != b.S ? a.S.CompareTo(b.S) : a.E.CompareTo(b.E));
        var runs = new List<Run>();
        int rs = 0, re = 0, rr = 0;
        bool open = false;
        foreach (var (s, e, row) in pieces)
        {
            // Strict < keeps touching pieces apart: [0,10) and [10,20) become two runs.
            if (open && s < re)
            {
                re = Math.Max(re, e);
                if (rr != row) rr = -1;   // pieces of different rows within this run
            }
            else
            {
                // The new piece starts past the open run, so that run is final.
                if (open) runs.Add(new Run(rs, re, rr));
                (rs, re, rr, open) = (s, e, row, true);
            }
        }
        // Flushes the last run. With no pieces, the result has no runs.
        if (open) runs.Add(new Run(rs, re, rr));
        return (runs, survivors);
    }

    /// <summary>[start, end) minus the union of the cut intervals — whatever the parent does NOT paint.</summary>
    private static List<(int S, int E)> Subtract(int start, int end, IReadOnlyList<(int S, int E)> cuts)
    {
        // Works on a copy so the caller's list is never re-sorted.
        var cs = new List<(int S, int E)>(cuts);
        cs.Sort((a, b) => a.S.CompareTo(b.S));
        var rest = new List<(int S, int E)>();
        int rs = start;
        foreach (var (s, e) in cs)
        {
            // Cuts ending at or before the cursor, or starting at or after the end, leave nothing
            // to remove.
            if (e <= rs || s >= end) continue;
            if (s > rs) rest.Add((rs, s));
            // Max keeps the cursor from moving back when a cut lies inside an earlier one. For
            // example, [0,20) minus [5,12) and [6,8) gives [0,5) and [12,20).
            rs = Math.Max(rs, e);
            if (rs >= end) break;
        }
        if (rs < end) rest.Add((rs, end));
        return rest;
    }
}
