using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>Snap arithmetic for the timeline editing gestures (plan 52, DAW UX/UI polish
/// pass): every host needs the same verdicts — magnetic move, edge snap, and the
/// clip-edges-onto-the-grid storage rule — so the arithmetic lives HERE, pure and testable,
/// and both canvases (StrudelCanvas, RenderingEngine) call it.</summary>
public static class ClipSnapMath
{
    /// <summary>Pixels within which a moved clip's start or end magnetically catches a
    /// neighbouring clip's edge (DAW convention: magnets beat grid). Converted through the
    /// host's pixels-per-tick so the catch zone is constant on screen at every zoom.</summary>
    public const double EdgeSnapPixels = 8.0;

    /// <summary>The verdict for one candidate position.</summary>
    /// <param name="Tick">The snapped, bound-clamped tick.</param>
    /// <param name="GuideTick">The tick of the neighbouring edge the gesture caught, for the
    /// host's thin guide drawing — null when nothing caught.</param>
    public readonly record struct SnapResult(int Tick, int? GuideTick);

    /// <summary>Magnetic snap for a MOVE: catch the dragged clip's start OR end against the
    /// <paramref name="edges"/> list (sorted start/end ticks of every other clip in the lane),
    /// else snap the start to the grid. The nearest catch within the <see cref="EdgeSnapPixels"/>
    /// radius wins, and any catch beats the grid.
    /// <para>Fine mode (<paramref name="fine"/> — Alt held) bypasses magnets AND grid: the raw
    /// cursor position wins, rounded to the nearest tick.</para>
    /// <para>The bounds <paramref name="minStart"/>/<paramref name="maxStart"/> apply in
    /// BOTH modes: magnets are magnetic, not an override. When the bound overrules a catch, no
    /// guide is reported.</para></summary>
    /// <param name="rawStartTicks">The cursor-derived start, before snapping.</param>
    /// <param name="lengthTicks">The dragged clip's effective length in ticks.</param>
    /// <param name="gridTicks">The grid step in ticks (snap period).</param>
    /// <param name="edges">Sorted candidate ticks (other clips' start and end).</param>
    /// <param name="pixelsPerTick">Host screen scale — converts the pixel radius to ticks.</param>
    /// <param name="fine">Alt held: raw cursor position wins (no magnets, no grid).</param>
    /// <param name="minStart">Lower bound.</param>
    /// <param name="maxStart">Upper bound.</param>
    public static SnapResult SnapMove(
        double rawStartTicks, int lengthTicks, int gridTicks, IReadOnlyList<int> edges,
        double pixelsPerTick, bool fine, int minStart, int maxStart)
    {
        // Fine mode still clamps to the bounds and never reports a guide.
        if (fine) return new(Clamp((int)Math.Round(rawStartTicks), minStart, maxStart), null);
        int? guide = null;
        int best = 0;
        double bestDist = double.MaxValue;
        // Example: 8 px at 0.5 px per tick gives a 16-tick radius; a non-positive scale gives 0,
        // so only an exact hit catches.
        double limit = PixelsToTicks(pixelsPerTick);
        foreach (int edge in edges)
        {
            double dStart = Math.Abs(rawStartTicks - edge);
            // Strict < keeps the first catch on ties; the start test runs before the end test for
            // each edge, so a start catch wins over an equal end catch.
            if (dStart <= limit && dStart < bestDist) { bestDist = dStart; guide = edge; best = edge; }
            double dEnd = Math.Abs((rawStartTicks + lengthTicks) - edge);
            // An end catch places the start one length before the edge. Example: raw 380, length
            // 200 and edge 576 give an end distance of 4, so the start becomes 376.
            if (dEnd <= limit && dEnd < bestDist) { bestDist = dEnd; guide = edge; best = edge - lengthTicks; }
        }
        if (guide is int g)
        {
            int t = Clamp(best, minStart, maxStart);
            // The bound overruled the magnet: no guide.
            int? reported = t == best ? g : (int?)null;
            return new(t, reported);
        }
        // Example: raw 250 on a 96-tick grid gives 250/96 ≈ 2.6, which rounds to 3, so 288, then
        // clamped.
        return new(Clamp(ToGrid(rawStartTicks, gridTicks), minStart, maxStart), null);
    }

    /// <summary>Magnetic snap for an EDGE drag (a clip resize): catch the raw edge position
    /// against <paramref name="edges"/>, else snap to the grid. Same verdict shape and fine-mode
    /// bypass as <see cref="SnapMove"/>.</summary>
    /// <param name="rawTick">The cursor-derived edge tick, before snapping.</param>
    /// <param name="gridTicks">The grid step in ticks.</param>
    /// <param name="edges">Sorted candidate ticks (other clips' starts and ends).</param>
    /// <param name="pixelsPerTick">Host screen scale.</param>
    /// <param name="fine">Alt held: raw position wins.</param>
    /// <param name="min">Lowest allowed natural tick (the caller's own lane floor).</param>
    /// <param name="max">Highest allowed natural tick (the caller's own lane ceiling).</param>
    public static SnapResult SnapEdge(
        double rawTick, int gridTicks, IReadOnlyList<int> edges, double pixelsPerTick, bool fine,
        int min, int max)
    {
        if (fine) return new(Clamp((int)Math.Round(rawTick), min, max), null);
        int? guide = null;
        double bestDist = double.MaxValue;
        double limit = PixelsToTicks(pixelsPerTick);
        foreach (int edge in edges)
        {
            double d = Math.Abs(rawTick - edge);
            // Edges are ascending and ties keep the first, so an equidistant pair resolves to the
            // lower edge.
            if (d <= limit && d < bestDist) { bestDist = d; guide = edge; }
        }
        if (guide is int g)
        {
            // A catch moved by the clamp reports no guide, as in SnapMove.
            int t = Clamp(g, min, max);
            int? reported = t == g ? g : (int?)null;
            return new(t, reported);
        }
        return new(Clamp(ToGrid(rawTick, gridTicks), min, max), null);
    }

    /// <summary>Sorted candidate edge ticks from a host's clips in one lane, excluding the
    /// dragged clip itself (by identity or id).</summary>
    public static List<int> EdgesOf(IEnumerable<LoopClip> clips, LoopClip? except)
    {
        // SortedSet drops duplicates, so abutting clips contribute their shared edge once, and the
        // result comes out ascending.
        var set = new SortedSet<int>();
        foreach (var c in clips)
        {
            if (c is null) continue;
            // Matching by id as well as by reference also skips a different object that represents
            // the same clip.
            if (except is not null && (ReferenceEquals(c, except) || c.Id == except.Id)) continue;
            set.Add(ClipPlacementMath.EffectiveStartTick(c));
            set.Add(ClipPlacementMath.EffectiveEndTick(c));
        }
        return new List<int>(set);
    }

    /// <summary>The storage rule for a moved/resized START TICK: a bar-aligned tick (a multiple
    /// of 192) is stored whole-bars as -1 (the legacy producer rule); an off-grid tick is stored
    /// literally.</summary>
    public static int StoredTick(int tick) => tick % 192 == 0 ? -1 : tick;

    /// <summary>The storage rule for a move's LENGTH, paired with <see cref="StoredTick"/>:
    /// bar-aligned lengths go whole-bars (-1), anything else (or any off-grid start) stores
    /// ticks literally.</summary>
    public static int StoredLengthTicks(int startTick, int lengthTicks)
        => startTick % 192 != 0 || lengthTicks % 192 != 0
            ? lengthTicks
            : -1;

    /// <summary>The footprint the transient per-bar fields set: whole bars the span claims,
    /// rounded up (minimum 1), counted from the bar it starts in.</summary>
    public static int FootprintBars(int startTick, int lengthTicks)
        => TimeSelectionMath.WholeBarFootprint(startTick, startTick + lengthTicks).barCount;

    /// <summary>
    /// This is the catch radius in ticks; without a positive scale it is zero.
    /// </summary>
    private static double PixelsToTicks(double pixelsPerTick) => pixelsPerTick > 0 ? EdgeSnapPixels / pixelsPerTick : 0d;
    private static int ToGrid(double ticks, int gridTicks)
    {
        // A zero or negative grid step becomes 1 tick, which avoids dividing by zero.
        int grid = Math.Max(1, gridTicks);
        // Math.Round rounds midpoints to even, so a position exactly halfway between two steps
        // goes to the even multiple.
        return (int)Math.Round(ticks / grid) * grid;
    }
    /// <summary>
    /// When max is below min, min wins: both branches then return min.
    /// </summary>
    private static int Clamp(int value, int min, int max)
        => value < min ? min : value > max ? Math.Max(min, max) : value;
}
