using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// Move a channel to flat position <c>ToIndex</c>, clamped to the list:
/// index <c>channels.Count</c> moves it to the very end (bottom).
/// </summary>
public sealed class ReorderChannelEdit : IEdit
{
    /// <summary>
    /// Set by Apply and read by Revert, so Revert is only meaningful after Apply has run on the
    /// same song.
    /// </summary>
    private int fromIndex = -1;

    public ReorderChannelEdit(Guid channelId, int toIndex)
    {
        ChannelId = channelId;
        ToIndex = toIndex;
    }

    public Guid ChannelId { get; }
    public int ToIndex { get; }

    public string Description => "reorder channel";

    public void Apply(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var channel = EditTargets.RequireChannel(song, ChannelId);
        // Captured before removal so Revert can put the channel back at its original flat
        // position.
        fromIndex = song.Channels.IndexOf(channel);

        song.Channels.RemoveAt(fromIndex);
        // Clamped against the count after removal, so a ToIndex equal to the original count lands
        // at the end.
        song.Channels.Insert(Math.Clamp(ToIndex, 0, song.Channels.Count), channel);
    }

    public void Revert(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var channel = EditTargets.RequireChannel(song, ChannelId);

        // Revert finds the channel by identity rather than by index, so it works wherever Apply
        // put it.
        song.Channels.Remove(channel);
        song.Channels.Insert(Math.Clamp(fromIndex, 0, song.Channels.Count), channel);
    }
}

/// <summary>
/// Change a channel's parent (to another channel's ID, or <c>null</c> to make it
/// top-level) and where it lands among that parent's own children (<see cref="SiblingIndex"/>:
/// 0 or negative = first child, past-the-end = last child).
///
/// The channel's whole subtree moves as one contiguous block.
/// </summary>
public sealed class ReparentChannelEdit : IEdit
{
    private Guid? oldParentId;
    private int oldIndex = -1;
    private int blockLength;

    public ReparentChannelEdit(Guid channelId, Guid? newParentId, int siblingIndex)
    {
        ChannelId = channelId;
        NewParentId = newParentId;
        SiblingIndex = siblingIndex;
    }

    public Guid ChannelId { get; }
    public Guid? NewParentId { get; }
    public int SiblingIndex { get; }

    public string Description => "reparent channel";

    public void Apply(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var channel = EditTargets.RequireChannel(song, ChannelId);

        if (NewParentId is Guid newParentId)
        {
            if (newParentId == ChannelId)
                throw new InvalidOperationException($"Channel {ChannelId} cannot be its own parent.");
            // Without this check the subtree block would be cut out together with its new parent,
            // leaving the parent ID pointing into the moved block.
            if (ChannelTreeMath.IsDescendantOf(song.Channels, newParentId, ChannelId))
                throw new InvalidOperationException($"Channel {ChannelId} cannot be reparented under its own descendant {newParentId}.");
        }

        oldParentId = channel.ParentId;
        oldIndex = song.Channels.IndexOf(channel);
        // The block length assumes descendants sit directly after the channel in the flat list;
        // GetRange takes exactly that contiguous run.
        blockLength = 1 + ChannelTreeMath.DescendantsOf(song.Channels, channel).Count;
        var block = song.Channels.GetRange(oldIndex, blockLength);

        // The block is removed before the insert index is computed, so that index is measured in
        // the shortened list.
        song.Channels.RemoveRange(oldIndex, blockLength);
        channel.ParentId = NewParentId;
        song.Channels.InsertRange(InsertIndexFor(song.Channels, NewParentId, SiblingIndex), block);
    }

    public void Revert(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var channel = EditTargets.RequireChannel(song, ChannelId);

        int currentIndex = song.Channels.IndexOf(channel);
        // Reuses the length captured by Apply; the subtree must not have grown or shrunk in
        // between.
        var block = song.Channels.GetRange(currentIndex, blockLength);

        song.Channels.RemoveRange(currentIndex, blockLength);
        channel.ParentId = oldParentId;
        // The old index was recorded in the full list; with the block removed, inserting there
        // restores the original order.
        song.Channels.InsertRange(Math.Clamp(oldIndex, 0, song.Channels.Count), block);
    }

    private static int InsertIndexFor(List<Channel> channels, Guid? parentId, int siblingIndex)
    {
        if (parentId is not Guid id)
            return channels.Count; // top-level: nothing to nest under, always append

        int parentIndex = -1;
        for (int i = 0; i < channels.Count; i++)
            if (channels[i].Id == id) { parentIndex = i; break; }
        if (parentIndex < 0)
            return channels.Count; // parent not found: append

        // Children are looked up in the list with the moved block already removed, so the moved
        // channel never counts as its own sibling.
        var children = ChannelTreeMath.ChildrenOf(channels, id);
        if (siblingIndex <= 0 || children.Count == 0)
            return parentIndex + 1; // first child: immediately after the parent row
        // Inserts after the chosen preceding sibling; a past-the-end index selects the last child.
        // For example, siblingIndex 5 with 2 children inserts after the second child.
        var afterChild = children[Math.Min(siblingIndex, children.Count) - 1];
        // Skipping that child's descendants keeps its subtree together and places the block after
        // it.
        return channels.IndexOf(afterChild) + 1 + ChannelTreeMath.DescendantsOf(channels, afterChild).Count;
    }
}

/// <summary>
/// Collapse/expand a channel in the view. Pure UI state, but still an edit so it
/// undoes/redoes like any other change.
/// </summary>
public sealed class SetChannelCollapsedEdit : IEdit
{
    public SetChannelCollapsedEdit(Guid channelId, bool oldCollapsed, bool newCollapsed)
    {
        ChannelId = channelId;
        OldCollapsed = oldCollapsed;
        NewCollapsed = newCollapsed;
    }

    public Guid ChannelId { get; }
    public bool OldCollapsed { get; }
    public bool NewCollapsed { get; }

    public string Description => NewCollapsed ? "collapse channel" : "expand channel";

    /// <summary>
    /// Sets absolute values rather than toggling, so repeated Apply or Revert calls leave the same
    /// result.
    /// </summary>
    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).IsCollapsed = NewCollapsed;
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).IsCollapsed = OldCollapsed;
}

/// <summary>
/// One level of a chain's component graph — a whole <see cref="ChainDevice"/>'s own immediate
/// directed graph, snapshotted together (the component list, wires and custom ports are copied
/// as new lists; the items themselves are shared by reference).
///
/// <see cref="DeviceId"/> names which device's graph this level is.
/// </summary>
public sealed class DeviceGraphLevel
{
    public required Guid DeviceId { get; init; }
    public required List<ModuleInstance> Components { get; init; }
    public required List<Wire> Wires { get; init; }
    public required List<CustomPort> CustomPorts { get; init; }

    public static DeviceGraphLevel Snapshot(ChainDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Copying the lists keeps the snapshot unchanged when the device's own lists are edited
        // later. Items are shared, so changes made to an item itself still show through.
        return new DeviceGraphLevel
        {
            DeviceId = device.Id,
            Components = new List<ModuleInstance>(device.Components),
            Wires = new List<Wire>(device.Wires),
            CustomPorts = new List<CustomPort>(device.CustomPorts),
        };
    }
}

/// <summary>
/// Swap one or more devices' entire component graphs (<see cref="DeviceGraphLevel"/>) in one
/// step, as a single undo unit.
///
/// Carries every level's <i>before</i> AND <i>after</i> snapshots directly; Apply/Revert just
/// swap wholesale. Devices are found through the channel named by <see cref="ChannelId"/>.
/// </summary>
public sealed class ReplaceNestedGraphEdit : IEdit
{
    private readonly List<DeviceGraphLevel> before;
    private readonly List<DeviceGraphLevel> after;

    public ReplaceNestedGraphEdit(Guid channelId, List<DeviceGraphLevel> before, List<DeviceGraphLevel> after, string description)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // Levels are matched only by count, not by DeviceId; Apply and Revert each write their own
        // list independently.
        if (before.Count != after.Count)
            throw new ArgumentException("before and after must name the same levels");
        ChannelId = channelId;
        this.before = before;
        this.after = after;
        Description = description;
    }

    public Guid ChannelId { get; }
    public string Description { get; }
    /// <summary>
    /// Reports only the first level's device, or Guid.Empty when there are no levels.
    /// </summary>
    public Guid DeviceId => after.Count > 0 ? after[0].DeviceId : Guid.Empty;

    public void Apply(Song song) => Write(song, after);
    public void Revert(Song song) => Write(song, before);

    private void Write(Song song, List<DeviceGraphLevel> levels)
    {
        var channel = EditTargets.RequireChannel(song, ChannelId);
        foreach (var level in levels)
        {
            var device = EditTargets.RequireDevice(channel, level.DeviceId);
            // Copies of the snapshot lists, so later edits to the device's lists leave this
            // snapshot as captured for the next undo or redo.
            device.Components = new List<ModuleInstance>(level.Components);
            device.Wires = new List<Wire>(level.Wires);
            device.CustomPorts = new List<CustomPort>(level.CustomPorts);
        }
    }
}
