/*
 * Works out which channel's lane a clip is drawn in and whether time ranges collide inside that
 * lane. HoistTargetOf and LaneOwnerOf walk the ancestors given by ChannelTreeMath.AncestorsOf and
 * stop at a master channel. LaneMembersOf widens an owner to the owner plus its descendants.
 * LaneOccupied and OverlapsIn then scan every clip of those members, using ClipPlacementMath's
 * effective start and length. Every call recomputes from the list passed in.
 */
using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// Pure queries over a set of channels: hoisting, lane ownership and lane occupancy.
/// Methods only, no state - the caller passes the channel list in.
/// </summary>
/// <remarks>
/// When a channel is hoisted, the clips of its whole subtree are drawn and edited
/// in that channel's lane as though it were one track. A clip is therefore always
/// on <b>one of two tracks at once</b>: its owning channel, and its owner's lane.
/// </remarks>
public static class HoistMath
{
    /// <summary>
    /// Returns the channel itself unless some ancestor both hoists and is collapsed. If several
    /// qualify, the last one the walk yields before a master channel wins. Ancestors past the
    /// master are never considered.
    /// </summary>
    public static Channel HoistTargetOf(IReadOnlyList<Channel> channels, Channel channel)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(channel);
        Channel target = channel;
        foreach (Channel ancestor in ChannelTreeMath.AncestorsOf(channels, channel))
        {
            if (ancestor.IsMaster)
            {
                break;
            }
            if (ancestor.HoistsDescendantClips && ancestor.IsCollapsed)
            {
                target = ancestor;
            }
        }
        return target;
    }

    public static bool IsHoisted(IReadOnlyList<Channel> channels, Channel channel)
    {
        // Compares by reference, so this is true exactly when a qualifying ancestor was found.
        return !ReferenceEquals(HoistTargetOf(channels, channel), channel);
    }

    /// <summary>
    /// Same walk as HoistTargetOf, but collapse state is ignored, so a channel keeps its lane owner
    /// whether the hoisting ancestor is expanded or collapsed.
    /// </summary>
    public static Channel LaneOwnerOf(IReadOnlyList<Channel> channels, Channel channel)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(channel);
        Channel owner = channel;
        foreach (Channel ancestor in ChannelTreeMath.AncestorsOf(channels, channel))
        {
            if (ancestor.IsMaster)
            {
                break;
            }
            if (ancestor.HoistsDescendantClips)
            {
                owner = ancestor;
            }
        }
        return owner;
    }

    public static List<Channel> LaneMembersOf(IReadOnlyList<Channel> channels, Channel channel)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(channel);
        Channel owner = LaneOwnerOf(channels, channel);
        // The lane holds just this channel when nothing above it hoists and it does not hoist
        // either. A channel that hoists itself falls through and gets its descendants added.
        if (ReferenceEquals(owner, channel) && !channel.HoistsDescendantClips)
        {
            return new List<Channel> { channel };
        }
        var members = new List<Channel> { owner };
        members.AddRange(ChannelTreeMath.DescendantsOf(channels, owner));
        return members;
    }

    public static bool LaneOccupied(IReadOnlyList<Channel> channels, Channel channel, int startTick, int endTick, LoopClip except = null)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(channel);
        // Empty or reversed ranges never count as occupied; startTick 10, endTick 10 returns
        // false.
        if (endTick <= startTick)
        {
            return false;
        }
        foreach (Channel member in LaneMembersOf(channels, channel))
        {
            foreach (LoopClip clip in member.Clips)
            {
                if (ReferenceEquals(clip, except))
                {
                    continue;
                }
                // The excluded clip is also skipped when another object carries the same Id, not
                // only the same reference.
                if (except != null && clip.Id == except.Id)
                {
                    continue;
                }
                int clipStart = ClipPlacementMath.EffectiveStartTick(clip);
                int clipEnd = clipStart + ClipPlacementMath.EffectiveLengthTicks(clip);
                // Half-open test, so clips that merely touch do not collide: [0,192) and [192,384)
                // fail because 192 < 192 is false.
                if (clipStart < endTick && startTick < clipEnd)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public static bool LaneBarOccupied(IReadOnlyList<Channel> channels, Channel channel, int bar, LoopClip except = null)
    {
        // Each bar is taken as 192 ticks, so bar 2 checks [384, 576).
        return LaneOccupied(channels, channel, bar * 192, (bar + 1) * 192, except);
    }

    public static List<LaneOverlap> OverlapsIn(IReadOnlyList<Channel> channels, Channel laneOwner)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(laneOwner);
        var spans = new List<(int Start, int End, Channel Channel, LoopClip Clip)>();
        foreach (Channel member in LaneMembersOf(channels, laneOwner))
        {
            foreach (LoopClip clip in member.Clips)
            {
                int start = ClipPlacementMath.EffectiveStartTick(clip);
                int length = ClipPlacementMath.EffectiveLengthTicks(clip);
                // Clips with zero or negative effective length produce no span and so never
                // overlap anything.
                if (length > 0)
                {
                    spans.Add((start, start + length, member, clip));
                }
            }
        }
        // Sorting by start, then end, lets the inner loop stop at the first span that starts at or
        // after span i's end.
        spans.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : a.End.CompareTo(b.End));

        var overlaps = new List<LaneOverlap>();
        for (int i = 0; i < spans.Count; i++)
        {
            for (int j = i + 1; j < spans.Count; j++)
            {
                // Later spans start no earlier than this one, so none of them can overlap span i
                // either. Each pair is reported once, earlier-sorted span first. Spans [0,300) and
                // [192,400) yield an overlap from 192 to 300.
                if (spans[j].Start >= spans[i].End)
                {
                    break;
                }
                overlaps.Add(new LaneOverlap(
                    Math.Max(spans[i].Start, spans[j].Start),
                    Math.Min(spans[i].End, spans[j].End),
                    spans[i].Channel, spans[i].Clip,
                    spans[j].Channel, spans[j].Clip));
            }
        }
        return overlaps;
    }
}
