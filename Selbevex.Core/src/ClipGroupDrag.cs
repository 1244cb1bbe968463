using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>A multi-select gesture over clips on several rows: the group moves (or copies) as a unit
/// — every member keeps its own row and its offset from the anchor — and it must land fully free or
/// not at all, so two members never swap places and the set is never reordered under the pointer.
/// Pure planning; the host renders/auditions the returned placements and applies only what it lets
/// through (DAW-REDESIGN-PLAN.md §19.6).</summary>
public static class ClipGroupDrag
{
    /// <summary>One clip's row and left edge before a group gesture.</summary>
    /// <param name="Clip">The clip (the ORIGINAL on a move; the source on a copy).</param>
    /// <param name="ViewRow">The row it is at on screen.</param>
    /// <param name="OwnerRow">Its channel's index.</param>
    /// <param name="Hoisted">It is a hoisted (§20.5) instance: displayed on a member row, owned
    /// elsewhere. A purely horizontal group gesture keeps it on its owner's row; a vertical step
    /// moves it relative to the row it is displayed on.</param>
    public readonly record struct Member(LoopClip Clip, int ViewRow, int OwnerRow, bool Hoisted);

    /// <summary>One clip's resolved move.</summary>
    /// <param name="Clip">The clip (copies included — they carry the same span).</param>
    /// <param name="FromRow">Its current channel index.</param>
    /// <param name="ToRow">Its destination channel index.</param>
    /// <param name="ToViewRow">Its destination row on screen.</param>
    /// <param name="ToStartTick">Its destination start tick.</param>
    public readonly record struct Placement(LoopClip Clip, int FromRow, int ToRow, int ToViewRow, int ToStartTick);

    /// <summary>How far left a group may move: its earliest member reaches tick 0. Copies answer to
    /// the same bound, so a copy pulls no further than its source could go.</summary>
    /// <param name="clips">The selected clips.</param>
    /// <param name="maxStartTick">The latest start any of them may take (song end).</param>
    /// <returns>The smallest legal tick delta (negative) and the largest (zero or positive).</returns>
    public static (int Min, int Max) TickDeltaRange(IEnumerable<LoopClip> clips, int maxStartTick)
    {
        ArgumentNullException.ThrowIfNull(clips);
        // These sentinels are still at int.MaxValue after the loop only when no clips were given.
        int earliest = int.MaxValue, latest = int.MinValue;
        foreach (var clip in clips)
        {
            int start = ClipPlacementMath.EffectiveStartTick(clip);
            earliest = Math.Min(earliest, start);
            latest = Math.Max(latest, start);
        }
        // An empty selection may not move at all.
        if (earliest == int.MaxValue) return (0, 0);
        // Max never falls below Min; a latest member already past maxStartTick leaves a negative
        // Max that allows only leftward moves. Example: starts 384..960 with maxStartTick 1536
        // give (−384, 576).
        return (-earliest, Math.Max(-earliest, maxStartTick - latest));
    }

    /// <summary>How far up/down the whole selection may move: its highest member reaches the top
    /// row, its lowest the bottom.</summary>
    /// <param name="members">The selected clips with their rows.</param>
    /// <param name="rowCount">How many rows exist.</param>
    public static (int Min, int Max) RowDeltaRange(IEnumerable<Member> members, int rowCount)
    {
        ArgumentNullException.ThrowIfNull(members);
        int top = int.MaxValue, bottom = int.MinValue;
        foreach (var m in members)
        {
            top = Math.Min(top, m.ViewRow);
            bottom = Math.Max(bottom, m.ViewRow);
        }
        if (top == int.MaxValue) return (0, 0);
        // Example: view rows 2..5 of 8 rows give (−2, 2); the range comes from displayed rows, not
        // owner rows.
        return (-top, Math.Max(-top, rowCount - 1 - bottom));
    }

    /// <summary>Resolves a group move or copy, or nothing when it cannot land whole.
    /// A member's destination row is its own row plus the group's vertical step; a hoisted member
    /// on a purely horizontal gesture stays on its owner's row. Every destination must be a
    /// visible row and start at or after tick 0; its lane must be free across the member's span
    /// (the dragged members set aside on a move — on a copy the sources stay and count), and
    /// members whose destinations resolve to the same lane owner must not overlap each other.
    /// Hosts render <see cref="Placement.ToViewRow"/> and apply the placements together or not at
    /// all — §19.4.</summary>
    /// <param name="channels">Every channel, bottom to top (hoisted channels included).</param>
    /// <param name="members">The selected clips.</param>
    /// <param name="rowDelta">Vertical steps; zero for a horizontal move.</param>
    /// <param name="tickDelta">Horizontal ticks, already clamped by the caller (§17 #1).</param>
    /// <param name="copy">True on a copy gesture: the sources stay put and keep occupying their
    /// lanes.</param>
    /// <param name="rowHidden">Whether a channel row is hidden from view (§12.2). Optional — omit
    /// it and every row counts. A move or copy may never land on a hidden row: it would read as
    /// vanished.</param>
    /// <returns>The placements in order, or <c>null</c> — meaning nothing moves at all.</returns>
    public static List<Placement>? Plan(
        IReadOnlyList<Channel> channels,
        IReadOnlyList<Member> members,
        int rowDelta,
        int tickDelta,
        bool copy,
        Func<int, bool>? rowHidden = null)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(members);
        // An empty selection plans nothing, the same result as a rejected gesture.
        if (members.Count == 0) return null;

        var vacated = new HashSet<Guid>();
        // On a move the members' own current spans must not block their destinations; on a copy
        // the set stays empty, so the sources keep occupying their lanes.
        if (!copy) foreach (var m in members) vacated.Add(m.Clip.Id);

        var planned = new List<Placement>(members.Count);
        // The lane owner each planned placement resolves to, so co-lane checks compare
        // effective owners instead of displayed rows.
        var destinations = new List<Channel>(members.Count);
        foreach (var m in members)
        {
            int row = m.ViewRow + rowDelta;
            // && binds tighter than ||, so rowHidden is only consulted for in-range rows. A hidden
            // view row rejects even a hoisted member that would land on its owner row.
            if (row < 0 || row >= channels.Count || rowHidden is not null && rowHidden(row)) return null;
            // A purely horizontal gesture keeps a hoisted member on its owner's row; any vertical
            // step lands it relative to the row it is displayed on.
            int target = m.Hoisted && rowDelta == 0 ? m.OwnerRow : row;
            // The owner row comes from the caller and is range-checked separately from the view
            // row.
            if (target < 0 || target >= channels.Count) return null;
            int start = ClipPlacementMath.EffectiveStartTick(m.Clip) + tickDelta;
            int length = ClipPlacementMath.EffectiveLengthTicks(m.Clip);
            // Any member that would start before tick 0 rejects the whole group, even if the
            // caller's clamp let it through.
            if (start < 0) return null;

            var member = channels[target];
            // Occupancy is checked across every channel of the destination's lane, not just the
            // target channel.
            if (LaneTaken(channels, member, start, start + length, vacated)) return null;
            var owner = HoistMath.LaneOwnerOf(channels, member);
            // Members planned so far are not yet in any channel's Clips, so overlaps among the
            // movers themselves are checked here, per lane owner.
            for (int j = 0; j < planned.Count; j++)
            {
                if (!ReferenceEquals(destinations[j], owner)) continue;
                int otherStart = planned[j].ToStartTick;
                int otherEnd = otherStart + ClipPlacementMath.EffectiveLengthTicks(planned[j].Clip);
                // Spans are half-open, so a member ending exactly where another starts is allowed.
                if (otherStart < start + length && start < otherEnd) return null;
            }
            // FromRow is the owner row; ToViewRow keeps the displayed row even when the member
            // stays on its owner's row.
            planned.Add(new Placement(m.Clip, m.OwnerRow, target, row, start));
            destinations.Add(owner);
        }
        // Every member passed all checks; any single failure above returned null, so the group
        // lands whole or not at all.
        return planned;
    }

    /// <summary>Whether any clip sits across the given tick span on the lane of
    /// <paramref name="channel"/> — every channel of that lane is checked — excluding the given ids
    /// (the movers, leaving — or, on a copy, none). Static like its siblings — the drop validation
    /// runs WITHOUT a host.</summary>
    private static bool LaneTaken(IReadOnlyList<Channel> channels, Channel channel, int startTick,
        int endTick, HashSet<Guid> except)
    {
        foreach (var element in HoistMath.LaneMembersOf(channels, channel))
            foreach (var clip in element.Clips)
            {
                // Ids, not references, decide exclusion, so a moved clip's own entry never blocks
                // its destination.
                if (except.Contains(clip.Id)) continue;
                int otherStart = ClipPlacementMath.EffectiveStartTick(clip);
                int otherEnd = otherStart + ClipPlacementMath.EffectiveLengthTicks(clip);
                // This is the same half-open overlap test as in Plan: touching edges do not count
                // as taken.
                if (otherStart < endTick && startTick < otherEnd) return true;
            }
        return false;
    }
}
