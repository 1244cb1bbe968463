namespace Selbevex.Core;

/// <summary>How a trick lane moves: regions of an LFO laid over beat time, each value recomputed from its
/// region's start, speed and Pos. Positions are in wire points (512 per cycle): one beat at speed 1 is
/// 128 points, so two tricks at the same speed sweep in lock-step.</summary>
public static class TrickLaneMath
{
    /// <summary>
    /// 512 points per cycle at 128 per beat makes one cycle 4 beats at speed 1.
    /// </summary>
    public const double PointsPerCycle = 512;

    /// <summary>Wire points per beat at speed 1.</summary>
    public const double PointsPerBeat = 128;

    /// <summary>The speed range: 1/8x at the bottom, 64x at the top.</summary>
    public const float MinSpeed = 0.125f;
    public const float MaxSpeed = 64f;

    /// <summary>What a fresh region starts with.</summary>
    public const float DefaultSpeed = 4f;
    /// <summary>
    /// Speed 4 makes a cycle of one beat.
    /// </summary>
    public const float DefaultDepth = 0.25f;

    /// <summary>Coarse slips snap to steps of this many points; a fine slip moves the raw point.</summary>
    public const double SlipSnapPoints = 32;

    /// <summary>Tolerance for comparing beat times.</summary>
    private const double Epsilon = 1e-6;

    /// <summary>A speed of 0 reads as a rate of one. A negative rate runs the sweep in reverse.</summary>
    public static float EffectiveSpeed(float speed) => speed == 0 ? 1 : speed;

    /// <summary>Beats to one full 512-point lap.</summary>
    public static double CycleBeats(float speed) => PointsPerCycle / (PointsPerBeat * Math.Abs(EffectiveSpeed(speed)));

    /// <summary>Where the trick rides on its sweep, 0…1, at <paramref name="beat"/>.</summary>
    public static double Phase(TrickRegion region, double beat)
    {
        System.ArgumentNullException.ThrowIfNull(region);
        // A non-finite start counts as zero elapsed, so the phase is Pos/512 rather than NaN.
        double elapsed = double.IsFinite(region.StartBeats) ? beat - region.StartBeats : 0;
        // Pos 0, speed 4, half a beat in: 256 points, phase 0.5. Wrap folds negative speeds back
        // into 0…512.
        return Wrap(region.Pos + elapsed * PointsPerBeat * EffectiveSpeed(region.Speed)) / PointsPerCycle;
    }

    /// <summary>Depth at <paramref name="beat"/>, ramping linearly across the region; an empty or endless
    /// region holds its start depth.</summary>
    public static float DepthAt(TrickRegion region, double beat)
    {
        System.ArgumentNullException.ThrowIfNull(region);
        double length = region.EndBeats - region.StartBeats;
        // The negated test also catches a NaN length.
        if (!(length > 0) || double.IsInfinity(length)) return region.DepthStart;
        // Beats outside the region take the depth at the nearer end.
        float t = (float)Math.Clamp((beat - region.StartBeats) / length, 0, 1);
        return region.DepthStart + (region.DepthEnd - region.DepthStart) * t;
    }

    /// <summary>A deep copy — everything editing, commit and undo send around is source data, never the
    /// region being dragged in place.</summary>
    public static TrickRegion Clone(TrickRegion region) => new TrickRegion
    {
        StartBeats = region.StartBeats, EndBeats = region.EndBeats, Type = region.Type, Speed = region.Speed,
        Pos = region.Pos, DepthStart = region.DepthStart, DepthEnd = region.DepthEnd,
    };

    public static List<TrickRegion> Clone(IEnumerable<TrickRegion> regions) => regions.Select(Clone).ToList();

    /// <summary>The part of <paramref name="region"/> inside <paramref name="start"/>…<paramref name="end"/>,
    /// or null when they don't overlap (touching at one beat counts as nothing): the same sweep and depth
    /// line, cut to the new range.</summary>
    public static TrickRegion? Crop(TrickRegion region, double start, double end)
    {
        System.ArgumentNullException.ThrowIfNull(region);
        double from = Math.Max(region.StartBeats, start), to = Math.Min(region.EndBeats, end);
        // A region that only touches or misses the range gives to ≤ from.
        if (!(to > from)) return null;
        var piece = Clone(region);
        piece.StartBeats = from;
        piece.EndBeats = to;
        // Pos and depths are resampled from the source, so the piece keeps its sweep and ramp.
        piece.Pos = PosAt(region, from);
        piece.DepthStart = DepthAt(region, from);
        piece.DepthEnd = DepthAt(region, to);
        return piece;
    }

    /// <summary>The point a sample taken at <paramref name="beat"/> should sit at so the cycle through it lines
    /// up with any earlier sample of the same sweep.</summary>
    public static float PosAt(TrickRegion region, double beat) => (float)Wrap(Phase(region, beat) * PointsPerCycle);

    /// <summary>The region covering <paramref name="beat"/>, or -1 between two of them.</summary>
    public static int IndexAt(IReadOnlyList<TrickRegion> regions, double beat)
    {
        System.ArgumentNullException.ThrowIfNull(regions);
        for (int i = 0; i < regions.Count; i++)
            if (beat >= regions[i].StartBeats && beat < regions[i].EndBeats) return i;
        return -1;
    }

    /// <summary>The stretch of lane holding <paramref name="beat"/>, or null when a region already covers it.
    /// <paramref name="ignoreIndex"/> leaves one region out of the calculation.</summary>
    public static (double After, double Next)? GapAt(IReadOnlyList<TrickRegion> regions, double beat, int ignoreIndex = -1)
    {
        System.ArgumentNullException.ThrowIfNull(regions);
        // With nothing before, the gap starts at 0. With nothing after, it runs to infinity.
        double after = 0, next = double.PositiveInfinity;
        for (int i = 0; i < regions.Count; i++)
        {
            if (i == ignoreIndex) continue;
            var r = regions[i];
            if (beat >= r.StartBeats && beat < r.EndBeats) return null;
            if (r.EndBeats <= beat) after = Math.Max(after, r.EndBeats);
            else if (r.StartBeats > beat) next = Math.Min(next, r.StartBeats);
        }
        return (after, next);
    }

    /// <summary>The lane with a newcomer added, or null when there is no room: its start must fall in a
    /// gap, and the newcomer is clipped to that gap. A tap over a filled part of the lane is a miss.</summary>
    public static List<TrickRegion>? Place(IReadOnlyList<TrickRegion> regions, TrickRegion newcomer, double minBeats)
    {
        System.ArgumentNullException.ThrowIfNull(regions);
        System.ArgumentNullException.ThrowIfNull(newcomer);
        // A negative start is moved to 0 before the gap lookup.
        double start = Math.Max(0, newcomer.StartBeats);
        var gap = GapAt(regions, start);
        if (gap is null) return null;
        double end = Math.Min(newcomer.EndBeats, gap.Value.Next);
        // The Epsilon slack lets a piece a hair under minBeats fit. With minBeats at or under
        // Epsilon, only an end before the start is refused.
        if (end - start < Math.Max(Epsilon, minBeats) - Epsilon) return null;
        var piece = Clone(newcomer);
        piece.StartBeats = start;
        piece.EndBeats = end;
        // The input list and its regions are left untouched.
        var next = Clone(regions);
        next.Add(piece);
        return Sorted(next);
    }


    /// <summary>Where dragging a region's body should put <paramref name="index"/>'s start: the wanted
    /// position when the lane allows it, otherwise the nearest start in a gap it fits; its own start when
    /// no gap fits.</summary>
    public static double MoveTarget(IReadOnlyList<TrickRegion> regions, int index, double wantedStart)
    {
        System.ArgumentNullException.ThrowIfNull(regions);
        TrickRegion region = regions[index];
        double length = region.EndBeats - region.StartBeats;
        wantedStart = Math.Max(0, wantedStart);

        double best = double.NaN, bestGap = double.PositiveInfinity;
        double consider(double lo, double hi)
        {
            if (hi - lo < length - Epsilon) return lo;
            // The region is clamped into the gap. Gap 4…10, length 3, wanted 9 gives start 7.
            double start = Math.Clamp(wantedStart, lo, Math.Max(lo, hi - length));
            double gap = Math.Abs(start - wantedStart);
            // The strict < means a tie keeps the earlier gap.
            if (gap < bestGap) { bestGap = gap; best = start; }
            return lo;
        }

        double left = 0;
        var others = new List<TrickRegion>();
        for (int i = 0; i < regions.Count; i++)
            if (i != index) others.Add(regions[i]);
        // The dragged region is left out, so it never blocks itself. Sorting walks the gaps left
        // to right.
        others.Sort((a, b) => a.StartBeats.CompareTo(b.StartBeats));
        for (int i = 0; i <= others.Count; i++)
        {
            // The last gap is open-ended, so there is always room after the last region.
            double right = i < others.Count ? others[i].StartBeats : double.PositiveInfinity;
            if (right - left >= length - Epsilon) consider(left, right);
            // Max keeps a longer earlier region's end from being undone by a shorter later one.
            if (i < others.Count) left = Math.Max(left, others[i].EndBeats);
        }

        return double.IsNaN(best) ? region.StartBeats : best;
    }

    public static List<TrickRegion> Move(IReadOnlyList<TrickRegion> regions, int index, double wantedStart)
    {
        double target = MoveTarget(regions, index, wantedStart);
        var next = Clone(regions);
        var moved = next[index];
        // Moving never changes a region's length.
        double length = moved.EndBeats - moved.StartBeats;
        moved.StartBeats = target;
        moved.EndBeats = target + length;
        // Re-sorting can reorder the list, so index may no longer point to the moved region.
        return Sorted(next);
    }

    /// <summary>One region with new beat times, clamped into its own lane room (no overlaps, no negatives)
    /// and at least <paramref name="minBeats"/> long. <c>Pos</c> refits to the new start so the waveform
    /// holds in beat time.</summary>
    public static List<TrickRegion> Resize(IReadOnlyList<TrickRegion> regions, int index, double wantedStart, double wantedEnd, double minBeats)
    {
        System.ArgumentNullException.ThrowIfNull(regions);
        var r = regions[index];
        double floor = 0, ceiling = double.PositiveInfinity;
        for (int i = 0; i < regions.Count; i++)
        {
            if (i == index) continue;
            // The Epsilon makes abutting neighbours count as walls.
            if (regions[i].EndBeats <= r.StartBeats + Epsilon) floor = Math.Max(floor, regions[i].EndBeats);
            else if (regions[i].StartBeats >= r.EndBeats - Epsilon) ceiling = Math.Min(ceiling, regions[i].StartBeats);
        }
        // A dragged edge stops at the other edge, and inside the room.
        double newStart = Math.Clamp(wantedStart, floor, r.EndBeats);
        double newEnd = Math.Clamp(wantedEnd, r.StartBeats, ceiling);
        minBeats = Math.Max(Epsilon, minBeats);
        // Snap the point being dragged to the room, then give way to the other edge if they collide.
        if (newEnd - newStart < minBeats)
        {
            // A start that moved is taken as the dragged edge and pulled back. Otherwise the end
            // is pushed out. Both stay within floor…ceiling, so a tight room can leave the region
            // under minBeats.
            if (Math.Abs(newStart - r.StartBeats) > Epsilon) newStart = Math.Max(floor, newEnd - minBeats);
            else newEnd = Math.Min(ceiling, newStart + minBeats);
        }
        var next = Clone(regions);
        var kept = next[index];
        // Pos is sampled from the unmoved r, so the waveform stays fixed in beat time.
        kept.Pos = PosAt(r, newStart);
        kept.StartBeats = newStart;
        kept.EndBeats = newEnd;
        return Sorted(next);
    }

    /// <summary>Pos after slipping the waveform by <paramref name="beatsDragged"/>, wrapped into the
    /// 512-point wire range. A coarse slip snaps to <see cref="SlipSnapPoints"/>; a fine one moves raw.</summary>
    public static float SlipPos(float pos, double beatsDragged, float speed, bool fine)
    {
        // The shift is subtracted so the sweep follows the drag. At speed 1, 0.3 beat is 38.4
        // points, which snaps to 32 when coarse.
        double beats = beatsDragged * PointsPerBeat * EffectiveSpeed(speed);     // the shift Pos absorbs
        if (!fine) beats = Math.Round(beats / SlipSnapPoints) * SlipSnapPoints;
        return (float)Wrap(pos - beats);
    }

    /// <summary>Pos as whole degrees of its cycle, one full turn per 360.</summary>
    public static int PhaseDegrees(float pos) => (int)Math.Round(Wrap(pos) / PointsPerCycle * 360) % 360;

    /// <summary>The next speed along: each step doubles or halves, clamped to the range (hold at either end
    /// rather than wrapping). A zero speed steps as a rate of one.</summary>
    public static float StepRate(float speed, bool faster)
    {
        float s = EffectiveSpeed(speed);
        float next = faster ? s * 2 : s / 2;
        // Max/Min make a speed short of the limit land on it: 48 faster gives 64. A speed already
        // past the limit stays put.
        if (faster && Math.Abs(next) > MaxSpeed) return MathF.CopySign(Math.Max(Math.Abs(s), MaxSpeed), s);
        if (!faster && Math.Abs(next) < MinSpeed) return MathF.CopySign(Math.Min(Math.Abs(s), MinSpeed), s);
        return next;
    }

    /// <summary>Legacy fixed rates.</summary>
    public static readonly IReadOnlyList<float> LegacyRates =
    [
        1 / 8f, 1 / 4f, 1 / 2f, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 16, 32, 64
    ];

    /// <summary>The rate as a readout: a cycle of whole bars reads as bars, a power-of-two part of a
    /// whole note as that note ("1/32"), anything else as the speed ("3x").</summary>
    public static string RateLabel(float speed, int beatsPerBar = 4)
    {
        // A non-positive bar length falls back to 4.
        if (beatsPerBar <= 0) beatsPerBar = 4;
        // At 4/4, speed 0.5 makes an 8-beat cycle and reads "2 bars"; speed 1 reads "1 bar".
        double bars = CycleBeats(speed) / beatsPerBar;
        if (bars >= 1 && Math.Abs(bars - Math.Round(bars)) < Epsilon)
        {
            long n = (long)Math.Round(bars);
            return n == 1 ? "1 bar" : $"{n} bars";
        }
        // Cycles per 4 beats. Speed 2 reads "1/2", speed 4 reads "1/4", speed 3 falls through to
        // "3x".
        double fraction = 4 / CycleBeats(speed);
        if (fraction >= 1 && Math.Abs(fraction - Math.Round(fraction)) < Epsilon)
        {
            long n = (long)Math.Round(fraction);
            // n & (n − 1) is 0 only for powers of two.
            if ((n & (n - 1)) == 0) return $"1/{n}";   // 1, 2, 4, 8, 16, 32, 64
        }
        float rate = EffectiveSpeed(speed);
        // CycleBeats drops the sign, so only this readout shows a negative speed. The decimal mark
        // follows the current culture.
        return (Math.Abs(rate - Math.Round(rate)) < Epsilon ? ((int)Math.Round(rate)).ToString(System.Globalization.CultureInfo.CurrentCulture) : rate.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)) + "x";
    }

    /// <summary>A freshly placed region's length: the speed's cycle rounded up to whole bars of
    /// <paramref name="beatsPerBar"/>, at least one bar.</summary>
    public static double DefaultLengthBeats(float speed, int beatsPerBar)
    {
        if (beatsPerBar <= 0) beatsPerBar = 4;
        // The 1e-9 keeps an exact bar count from rounding up on float error. At 4/4, speed 3 makes
        // a 4/3-beat cycle and gives 4 beats.
        return Math.Max(1, Math.Ceiling(CycleBeats(speed) / beatsPerBar - 1e-9)) * beatsPerBar;
    }

    /// <summary>The lane cut at every whole beat, each piece's Pos taken from the region's Pos plus its offset
    /// within its beat. A region without an end runs to <paramref name="songEndBeats"/> (at least one beat)
    /// and holds its start depth. The pieces are coalesced and sorted.</summary>
    public static List<TrickRegion> FromBeatResetPhase(IEnumerable<TrickRegion> regions, double songEndBeats)
    {
        System.ArgumentNullException.ThrowIfNull(regions);
        var expanded = new List<TrickRegion>();
        foreach (var r in regions)
        {
            double regionStart = Math.Max(0, r.StartBeats);
            // An endless region runs to the song end, and at least one beat past its start.
            double regionEnd = double.IsInfinity(r.EndBeats) ? Math.Max(regionStart + 1, songEndBeats) : r.EndBeats;
            if (regionEnd <= regionStart) continue;
            var openEnded = new TrickRegion
            {
                StartBeats = regionStart,
                EndBeats = regionEnd,
                Type = r.Type,
                Speed = r.Speed,
                DepthStart = r.DepthStart,
                DepthEnd = double.IsInfinity(r.EndBeats) ? r.DepthStart : r.DepthEnd,
            };
            // The Epsilon stops a sliver under 1e-6 beats from becoming its own piece.
            for (double cut = regionStart; cut < regionEnd - Epsilon;)
            {
                // Next whole beat after cut.
                double nextHard = Math.Min(regionEnd, Math.Floor(cut + Epsilon) + 1);
                // This guarantees progress when cut sits just under a whole beat.
                if (nextHard <= cut + Epsilon) nextHard = Math.Min(regionEnd, cut + 1);
                // Only a first piece off the beat has an offset. Start 2.5 gives 0.5, so Pos + 64
                // × speed. Every later piece resets to the region's Pos.
                double pieceOffset = cut - Math.Floor(cut + Epsilon);
                if (pieceOffset < 0) pieceOffset = 0;
                expanded.Add(new TrickRegion
                {
                    StartBeats = cut,
                    EndBeats = nextHard,
                    Type = r.Type,
                    Speed = r.Speed,
                    Pos = (float)Wrap(r.Pos + pieceOffset * PointsPerBeat * EffectiveSpeed(r.Speed)),
                    DepthStart = DepthAt(openEnded, cut),
                    DepthEnd = DepthAt(openEnded, nextHard),
                });
                cut = nextHard;
            }
        }
        // At speed 4 one cycle is one beat, so the reset pieces line up again and fold back into
        // one. At speed 1 they stay cut.
        return Coalesce(expanded, 0.0001f);
    }

    /// <summary>The regions sorted by start, each one that <see cref="Continues"/> the one before folded into it.</summary>
    public static List<TrickRegion> Coalesce(IEnumerable<TrickRegion> regions, float tolerance = 1e-4f)
    {
        System.ArgumentNullException.ThrowIfNull(regions);
        var folded = new List<TrickRegion>();
        // OrderBy is stable, so equal starts keep their input order. Clones leave the inputs
        // untouched.
        foreach (var r in Sorted(Clone(regions)))
        {
            if (folded.Count > 0 && Continues(folded[^1], r, tolerance))
            {
                // Folding keeps the earlier piece's Pos and DepthStart.
                folded[^1].EndBeats = r.EndBeats;
                folded[^1].DepthEnd = r.DepthEnd;
            }
            else
            {
                folded.Add(r);
            }
        }
        return folded;
    }

    /// <summary>Whether <paramref name="next"/> carries on <paramref name="open"/>: same type, abutting, same
    /// speed, the same sweep at the joint, and one depth line.</summary>
    public static bool Continues(TrickRegion open, TrickRegion next, float tolerance)
    {
        // Tolerance is in beats for the joint and speed, in depth for depths, and a fraction of a
        // cycle for the sweep. An endless region never continues.
        if (open.Type != next.Type || Math.Abs(open.EndBeats - next.StartBeats) > tolerance
            || Math.Abs(EffectiveSpeed(open.Speed) - EffectiveSpeed(next.Speed)) > tolerance || double.IsInfinity(open.EndBeats)) return false;
        // The sweep open reaches at next's start must be next's own Pos.
        double cycle = Math.Abs(Wrap(PosAt(open, next.StartBeats) - next.Pos));
        // Measured the short way round, so points 511 and 1 are 2 apart. A tolerance of 1e-4
        // allows about 0.05 points.
        if (Math.Min(cycle, PointsPerCycle - cycle) > tolerance * PointsPerCycle) return false;
        if (Math.Abs(open.DepthEnd - next.DepthStart) > tolerance) return false;
        // A pair is one region only while its depth line has one slope.
        double openLength = open.EndBeats - open.StartBeats, nextLength = next.EndBeats - next.StartBeats;
        // Zero-length pieces never fold.
        if (openLength <= 0 || nextLength <= 0) return false;
        double openSlope = (open.DepthEnd - open.DepthStart) / openLength;
        double nextSlope = (next.DepthEnd - next.DepthStart) / nextLength;
        return Math.Abs(openSlope - nextSlope) <= tolerance;

    }

    private static List<TrickRegion> Sorted(List<TrickRegion> regions) => regions.OrderBy(r => r.StartBeats).ToList();

    /// <summary>
    /// C# % keeps the dividend's sign. The second pass maps negatives into range: −10 becomes 502.
    /// </summary>
    private static double Wrap(double points) => (points % PointsPerCycle + PointsPerCycle) % PointsPerCycle;
}
