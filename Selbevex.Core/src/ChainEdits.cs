namespace Selbevex.Core;

/// <summary>Replaces a channel's standard flow wires with the default flow of its current chain.
/// Optionally, it also removes every wire touching one device. It remembers the removed wires and
/// their indexes so <see cref="Revert"/> can put them back. The default wires are built once, so a
/// re-apply adds the same wire instances.</summary>
internal sealed class FlowRegeneration
{
    /// <summary>
    /// Built on the first Apply and kept, so a redo after Revert adds the same instances and Revert
    /// can remove them by reference.
    /// </summary>
    private List<Wire>? added;

    /// <summary>
    /// Clears removed first, so each Apply records only its own removals. The Apply, Revert order
    /// must hold, since Revert relies on the wire list being as Apply left it.
    /// </summary>
    public void Apply(Channel channel, Guid? touching = null)
    {
        removed.Clear();
        List<Wire> wires = channel.Wires;
        // Index i is taken before the removal at i, so each stored index is valid once every
        // lower-indexed wire is back in place.
        for (int i = wires.Count - 1; i >= 0; i--) //descending, so Revert reinserts ascending
        {
            Wire wire = wires[i];
            // A null touching matches nothing, so only standard flow wires are removed.
            bool touches = touching is { } id && (wire.FromModuleId == id || wire.ToModuleId == id);
            if (touches || ChainMath.IsStandardFlowWire(channel.Chain, wire))
            {
                removed.Add((i, wire));
                wires.RemoveAt(i);
            }
        }
        // Computed from the chain as it stands on the first Apply. Later Applies reuse that set
        // even if the chain has changed.
        added ??= ChainMath.DefaultFlowWires(channel.Chain);
        wires.AddRange(added);
    }

    public void Revert(Channel channel)
    {
        List<Wire> wires = channel.Wires;
        // Null only before any Apply, in which case there are no added wires to take out.
        if (added is not null)
        {
            foreach (Wire wire in added)
            {
                // Added wires come out first so the saved indexes refer to the list without them.
                wires.Remove(wire);
            }
        }
        // removed is in descending index order, so walking it backwards reinserts in ascending
        // order and each wire lands at its old slot.
        for (int i = removed.Count - 1; i >= 0; i--)
        {
            wires.Insert(removed[i].Index, removed[i].Wire);
        }
    }

    private readonly List<(int Index, Wire Wire)> removed = [];
}

/// <summary>
/// Adds a device to a channel's chain at an index and regenerates the channel's standard flow
/// wires around it. Undo restores the previous wires and removes the device again.
/// </summary>
public sealed class AddChainDeviceEdit(Guid channelId, ChainDevice device, int index = -1) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public ChainDevice Device { get; } = device ?? throw new ArgumentNullException(nameof(device));
    /// <summary>Insertion position; a negative value appends at the end of the chain.</summary>
    public int Index { get; } = index;

    public string Description => "add device";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // A negative Index appends. A larger Index is clamped, so for example 7 on a 3-device
        // chain inserts at 3.
        int at = Index < 0 ? channel.Chain.Count : Math.Clamp(Index, 0, channel.Chain.Count);
        channel.Chain.Insert(at, Device);
        flow.Apply(channel);
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // Wires are restored before the device leaves the chain, the reverse of the Apply order.
        flow.Revert(channel);
        // Removes the device found by Id on the chain, not the Device instance held by the edit.
        channel.Chain.Remove(EditTargets.RequireDevice(channel, Device.Id));
    }

    private readonly FlowRegeneration flow = new();
}

/// <summary>
/// Removes a device from a channel's chain. The device's wires and the channel's standard flow
/// wires are replaced with the default flow of the remaining chain. Module credits that no longer
/// apply are pruned. Undo restores the device at its old position, its wires, and the pruned
/// credits.
/// </summary>
public sealed class RemoveChainDeviceEdit : IEdit
{
    public RemoveChainDeviceEdit(Guid channelId, Guid deviceId)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }

    public string Description => "remove device";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        device = EditTargets.RequireDevice(channel, DeviceId);
        // The index is kept so Revert puts the device back at the same position.
        index = channel.Chain.IndexOf(device);
        channel.Chain.RemoveAt(index);
        // Passing the device id also drops its non-standard wires, which would otherwise point at
        // a device no longer in the chain.
        flow.Apply(channel, touching: DeviceId);
        List<ModuleCredit> creditsBefore = new(song.ModuleCredits);
        SongCredits.PruneModules(song);
        // Compares against a copy taken before pruning, so only the credits this call removed are
        // stored for undo.
        prunedCredits = creditsBefore.FindAll(credit => !song.ModuleCredits.Contains(credit));
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        flow.Revert(channel);
        // Must run after flow.Revert, which still expects the chain without the device. Throws if
        // Apply never ran, since device is null.
        channel.Chain.Insert(index, device!);
        foreach (ModuleCredit credit in prunedCredits ?? [])
        {
            SongCredits.RecordModule(song, credit);
        }
    }

    private ChainDevice? device;
    private int index;
    private readonly FlowRegeneration flow = new();
    private List<ModuleCredit>? prunedCredits;
}

/// <summary>Moves a device to a new position in its chain and regenerates the channel's standard
/// flow wires. Undo restores the old order and wire set through <see cref="FlowRegeneration"/>.</summary>
public sealed class ReorderChainDeviceEdit : IEdit
{
    public ReorderChainDeviceEdit(Guid channelId, Guid deviceId, int toIndex)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
        ToIndex = toIndex;
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }
    /// <summary>Target position, in the chain's post-removal reading.</summary>
    public int ToIndex { get; }

    public string Description => "reorder device";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        ChainDevice device = EditTargets.RequireDevice(channel, DeviceId);
        fromIndex = channel.Chain.IndexOf(device);
        channel.Chain.RemoveAt(fromIndex);
        // The device is already out, so ToIndex counts positions among the other devices. For
        // example, moving from 0 to 2 in [A,B,C] gives [B,C,A].
        channel.Chain.Insert(Math.Clamp(ToIndex, 0, channel.Chain.Count), device);
        flow.Apply(channel);
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        flow.Revert(channel);
        ChainDevice device = EditTargets.RequireDevice(channel, DeviceId);
        channel.Chain.Remove(device);
        // fromIndex was read before the removal, so reinserting after Remove restores the original
        // order.
        channel.Chain.Insert(fromIndex, device);
    }

    private readonly FlowRegeneration flow = new();
    private int fromIndex;
}
