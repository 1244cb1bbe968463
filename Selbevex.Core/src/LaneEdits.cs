/*
 * Reversible edits on a channel's automation lanes: adding one, removing one, and replacing a
 * lane's trick regions. Each edit finds its channel through EditTargets.RequireChannel at apply
 * and revert time, and its lane through the shared RequireLane lookup by id. The remove edit
 * stores the lane and its index during Apply, so its Revert has to come after Apply.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// Add an automation lane to a channel; revert removes it again.
/// </summary>
public sealed class AddAutomationLaneEdit : IEdit
{
    public AddAutomationLaneEdit(Guid channelId, AutomationLane lane)
    {
        ArgumentNullException.ThrowIfNull(lane);
        ChannelId = channelId;
        Lane = lane;
    }

    public Guid ChannelId { get; }
    public AutomationLane Lane { get; }

    public string Description => "add automation lane";

    /// <summary>
    /// The lane instance given to the constructor is itself put into the song, so later changes to
    /// the song's lane show through Lane.
    /// </summary>
    public void Apply(Song song) =>
        EditTargets.RequireChannel(song, ChannelId).AutomationLanes.Add(Lane);

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // Revert removes the first lane on the channel whose id matches Lane.Id. RequireLane
        // throws if no such lane is found.
        channel.AutomationLanes.Remove(RequireLane(channel, Lane.Id));
    }

    /// <summary>
    /// This is a linear search by id. It throws instead of returning null, so an edit aimed at a
    /// lane that is gone stops with an error.
    /// </summary>
    internal static AutomationLane RequireLane(Channel channel, Guid laneId)
    {
        foreach (AutomationLane lane in channel.AutomationLanes)
        {
            if (lane.Id == laneId)
            {
                return lane;
            }
        }
        throw new InvalidOperationException($"Edit target automation lane {laneId} not found on channel {channel.Id}.");
    }
}

/// Remove an automation lane from a channel; revert restores it at its position.
public sealed class RemoveAutomationLaneEdit : IEdit
{
    private int laneIndex;
    private AutomationLane? lane;

    public RemoveAutomationLaneEdit(Guid channelId, Guid laneId)
    {
        ChannelId = channelId;
        LaneId = laneId;
    }

    public Guid ChannelId { get; }
    public Guid LaneId { get; }

    public string Description => "remove automation lane";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        lane = AddAutomationLaneEdit.RequireLane(channel, LaneId);
        // The index is taken before removal so Revert can put the lane back in the same slot.
        laneIndex = channel.AutomationLanes.IndexOf(lane);
        channel.AutomationLanes.RemoveAt(laneIndex);
    }

    public void Revert(Song song)
    {
        if (lane is null)
        {
            throw new InvalidOperationException("RemoveAutomationLaneEdit reverted before it was applied.");
        }
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // Math.Min clamps the position when the list has shrunk since Apply. For example, a stored
        // index of 3 with two lanes left inserts at 2, the end.
        channel.AutomationLanes.Insert(Math.Min(laneIndex, channel.AutomationLanes.Count), lane);
    }
}

/// <summary>
/// Replace a lane's trick region list wholesale. Deep-copied on construction, on apply and on
/// coalesce, so neither the edit nor the song aliases a caller's working list.
/// </summary>
public sealed class SetAutomationLaneTrickRegionsEdit : IEdit
{
    public SetAutomationLaneTrickRegionsEdit(Guid channelId, Guid laneId, List<TrickRegion> fromRegions, List<TrickRegion> toRegions)
    {
        ArgumentNullException.ThrowIfNull(fromRegions);
        ArgumentNullException.ThrowIfNull(toRegions);
        ChannelId = channelId;
        LaneId = laneId;
        FromRegions = Clone(fromRegions);
        ToRegions = Clone(toRegions);
    }

    public Guid ChannelId { get; }
    public Guid LaneId { get; }
    public List<TrickRegion> FromRegions { get; }
    public List<TrickRegion> ToRegions { get; private set; }

    public string Description => "edit trick";

    /// <summary>
    /// Apply also clones, so later changes to the song's regions leave ToRegions intact for the
    /// next reapply.
    /// </summary>
    public void Apply(Song song) => Target(song).TrickRegions = Clone(ToRegions);

    public void Revert(Song song) => Target(song).TrickRegions = Clone(FromRegions);

    /// <summary>
    /// A merge keeps this edit's FromRegions and takes next's ToRegions. A run of changes to one
    /// lane therefore undoes in a single step back to the state before the first change. Edits on
    /// another channel or lane, or of another type, are not merged.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is not SetAutomationLaneTrickRegionsEdit other
            || other.ChannelId != ChannelId
            || other.LaneId != LaneId)
        {
            return false;
        }
        ToRegions = Clone(other.ToRegions);
        return true;
    }

    private AutomationLane Target(Song song) =>
        AddAutomationLaneEdit.RequireLane(EditTargets.RequireChannel(song, ChannelId), LaneId);

    /// <summary>
    /// Each region is copied field by field, so the song and the edit never share TrickRegion
    /// objects.
    /// </summary>
    private static List<TrickRegion> Clone(List<TrickRegion> regions) =>
        [.. regions.Select(Clone)];

    private static TrickRegion Clone(TrickRegion region) => new()
    {
        StartBeats = region.StartBeats,
        EndBeats = region.EndBeats,
        Type = region.Type,
        Speed = region.Speed,
        Pos = region.Pos,
        DepthStart = region.DepthStart,
        DepthEnd = region.DepthEnd,
    };
}
