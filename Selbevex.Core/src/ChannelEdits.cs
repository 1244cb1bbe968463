/*
 * Undoable edits for a channel's TFX lanes, effect slots, slot parameters and regions. Each edit
 * finds its targets by id in the song passed to Apply or Revert, through
 * EditTargets.RequireChannel and the shared RequireLane lookup, and throws
 * InvalidOperationException if a target is gone. Removal edits store what they took out in
 * instance fields during Apply, so Revert only restores something after Apply has run on the same
 * instance. Whenever a lane is inserted, the lane list is re-sorted by Placement.
 */
namespace Selbevex.Core;

/// <summary>
/// Add a TFX lane to a channel.
/// </summary>
public sealed class AddTfxLaneEdit : IEdit
{
    public AddTfxLaneEdit(Guid channelId, TfxLane lane)
    {
        ArgumentNullException.ThrowIfNull(lane);
        ChannelId = channelId;
        Lane = lane;
    }

    public Guid ChannelId { get; }
    public TfxLane Lane { get; }
    /// <summary>
    /// Any placement other than Pre is labelled as post-effects.
    /// </summary>
    public string Description => Lane.Placement is not TfxPlacement.Pre ? "add post-effects TFX lane" : "add pre-effects TFX lane";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        channel.TfxLanes.Add(Lane);
        // Placement is compared by its enum order, so lanes stay grouped by placement. List.Sort
        // is not stable, so lanes with the same placement have no fixed order among themselves.
        channel.TfxLanes.Sort((a, b) => a.Placement.CompareTo(b.Placement));
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        channel.TfxLanes.Remove(RequireLane(channel, Lane.Id));
    }

    /// <summary>
    /// Linear search by id, shared by every TFX edit here; it throws instead of returning null so a
    /// missing lane stops the edit.
    /// </summary>
    internal static TfxLane RequireLane(Channel channel, Guid laneId)
    {
        foreach (TfxLane lane in channel.TfxLanes)
            if (lane.Id == laneId) return lane;
        throw new InvalidOperationException($"Edit target TFX lane {laneId} not found on channel {channel.Id}.");
    }
}

public sealed class RemoveTfxLaneEdit : IEdit
{
    private TfxLane? removed;
    public RemoveTfxLaneEdit(Guid channelId, Guid laneId) { ChannelId = channelId; LaneId = laneId; }
    public Guid ChannelId { get; }
    public Guid LaneId { get; }
    public string Description => "remove TFX lane";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        removed = AddTfxLaneEdit.RequireLane(channel, LaneId);
        channel.TfxLanes.Remove(removed);
    }

    public void Revert(Song song)
    {
        // Revert before any Apply has nothing to restore and does nothing.
        if (removed is null) return;
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        channel.TfxLanes.Add(removed);
        // The lane goes back into its placement group, not necessarily at the index it had before.
        channel.TfxLanes.Sort((a, b) => a.Placement.CompareTo(b.Placement));
    }
}

/// <summary>Add one effect slot to a lane.</summary>
public sealed class AddTfxSlotEdit : IEdit
{
    public AddTfxSlotEdit(Guid channelId, Guid laneId, TfxSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ChannelId = channelId;
        LaneId = laneId;
        Slot = slot;
    }

    public Guid ChannelId { get; }
    public Guid LaneId { get; }
    public TfxSlot Slot { get; }
    public string Description => "add TFX";

    public void Apply(Song song) => Lane(song).Slots.Add(Slot);

    public void Revert(Song song)
    {
        TfxLane lane = Lane(song);
        // Removing every region tied to this slot id keeps any region from pointing at a slot that
        // no longer exists.
        lane.Slots.RemoveAll(s => s.Id == Slot.Id);
        // Its regions go with it.
        lane.Regions.RemoveAll(r => r.SlotId == Slot.Id);
    }

    private TfxLane Lane(Song song) => AddTfxLaneEdit.RequireLane(EditTargets.RequireChannel(song, ChannelId), LaneId);
}

public sealed class RemoveTfxSlotEdit : IEdit
{
    private int slotIndex;
    private readonly List<TfxRegion> removedRegions = [];

    public RemoveTfxSlotEdit(Guid channelId, Guid laneId, TfxSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ChannelId = channelId;
        LaneId = laneId;
        Slot = slot;
    }

    public Guid ChannelId { get; }
    public Guid LaneId { get; }
    public TfxSlot Slot { get; }
    public string Description => "remove TFX";

    public void Apply(Song song)
    {
        TfxLane lane = Lane(song);
        slotIndex = lane.Slots.FindIndex(s => s.Id == Slot.Id);
        if (slotIndex >= 0) lane.Slots.RemoveAt(slotIndex);
        removedRegions.Clear();
        // The regions are copied before they are removed, so Revert can put them back.
        removedRegions.AddRange(lane.Regions.FindAll(r => r.SlotId == Slot.Id));
        lane.Regions.RemoveAll(r => r.SlotId == Slot.Id);
    }

    public void Revert(Song song)
    {
        TfxLane lane = Lane(song);
        // Clamp keeps the insert position inside 0..Count. For example, a stored index of 3 on a
        // lane that now has 2 slots inserts at the end, and a stored -1 inserts at the front.
        lane.Slots.Insert(Math.Clamp(slotIndex, 0, lane.Slots.Count), Slot);
        lane.Regions.AddRange(removedRegions);
        // Restored regions are appended and then ordered by start beat.
        lane.Regions.Sort((a, b) => a.StartBeats.CompareTo(b.StartBeats));
    }

    private TfxLane Lane(Song song) => AddTfxLaneEdit.RequireLane(EditTargets.RequireChannel(song, ChannelId), LaneId);
}

/// <summary>Set one parameter on one effect slot.</summary>
public sealed class SetTfxSlotParamEdit : IEdit
{
    private readonly bool hadBefore;
    private readonly float before;

    public SetTfxSlotParamEdit(Guid channelId, Guid laneId, Guid slotId, string key, TfxSlot slot, float value)
    {
        ArgumentNullException.ThrowIfNull(slot);
        ArgumentException.ThrowIfNullOrEmpty(key);
        ChannelId = channelId;
        LaneId = laneId;
        SlotId = slotId;
        Key = key;
        Value = value;
        // The prior value is read once, when the edit is built, from the slot passed in rather
        // than from the song.
        hadBefore = slot.Params.TryGetValue(key, out before);
    }

    public Guid ChannelId { get; }
    public Guid LaneId { get; }
    public Guid SlotId { get; }
    public string Key { get; }
    public float Value { get; }
    public string Description => "set TFX " + Key;

    public void Apply(Song song) => Slot(song).Params[Key] = Value;

    public void Revert(Song song)
    {
        TfxSlot slot = Slot(song);
        // If the key was absent before, Revert removes it instead of writing a default.
        if (hadBefore) slot.Params[Key] = before;
        else slot.Params.Remove(Key);
    }

    private TfxSlot Slot(Song song)
    {
        TfxLane lane = AddTfxLaneEdit.RequireLane(EditTargets.RequireChannel(song, ChannelId), LaneId);
        foreach (TfxSlot s in lane.Slots)
            if (s.Id == SlotId) return s;
        throw new InvalidOperationException($"Edit target TFX slot {SlotId} not found on lane {LaneId}.");
    }
}

/// <summary>Replace a lane's regions with a snapshot.</summary>
public sealed class SetTfxRegionsEdit : IEdit
{
    public SetTfxRegionsEdit(Guid channelId, Guid laneId, List<TfxRegion> fromRegions, List<TfxRegion> toRegions)
    {
        ArgumentNullException.ThrowIfNull(fromRegions);
        ArgumentNullException.ThrowIfNull(toRegions);
        ChannelId = channelId;
        LaneId = laneId;
        FromRegions = fromRegions;
        ToRegions = toRegions;
    }

    public Guid ChannelId { get; }
    public Guid LaneId { get; }
    public List<TfxRegion> FromRegions { get; }
    public List<TfxRegion> ToRegions { get; }
    public string Description => "edit TFX";

    public void Apply(Song song)
    {
        TfxLane lane = Lane(song);
        // Clear followed by AddRange copies the snapshot's elements into the lane's own list.
        lane.Regions.Clear();
        lane.Regions.AddRange(ToRegions);
    }

    public void Revert(Song song)
    {
        TfxLane lane = Lane(song);
        lane.Regions.Clear();
        lane.Regions.AddRange(FromRegions);
    }

    private TfxLane Lane(Song song) => AddTfxLaneEdit.RequireLane(EditTargets.RequireChannel(song, ChannelId), LaneId);
}
