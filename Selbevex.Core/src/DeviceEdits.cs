namespace Selbevex.Core;

/// <summary>Adds a custom port to a device.</summary>
public sealed class AddCustomPortEdit(Guid channelId, Guid deviceId, CustomPort port) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public CustomPort Port { get; } = port ?? throw new ArgumentNullException(nameof(port));

    public string Description => "add port";

    public void Apply(Song song) =>
        EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId).CustomPorts.Add(Port);

    public void Revert(Song song)
    {
        // Reverts by port Id rather than by the Port instance.
        ChainDevice device = EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId);
        CustomPort port = device.CustomPorts.Find(p => p.Id == Port.Id)
            ?? throw new InvalidOperationException($"Edit target port {Port.Id} not found on device {DeviceId}.");
        device.CustomPorts.Remove(port);
    }
}

/// <summary>Removes a custom port from a device. It also removes the device's inner wires and the
/// channel's wires that connect to that port. Undo restores the port at its old position and every
/// removed wire at its old index.</summary>
public sealed class RemoveCustomPortEdit : IEdit
{
    public RemoveCustomPortEdit(Guid channelId, Guid deviceId, Guid portId)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
        PortId = portId;
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }
    public Guid PortId { get; }

    public string Description => "remove port";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        ChainDevice device = EditTargets.RequireDevice(channel, DeviceId);
        port = device.CustomPorts.Find(p => p.Id == PortId)
            ?? throw new InvalidOperationException($"Edit target port {PortId} not found on device {DeviceId}.");
        // Saved before removal so Revert can put the port back at the same position.
        portIndex = device.CustomPorts.IndexOf(port);
        // Wires name custom ports by this derived string, not by the raw Guid.
        string id = ChainMath.CustomPortId(PortId);
        Capture(device.Wires, removedInner, w =>
            w.FromModuleId is null && w.FromPortId == id || w.ToModuleId is null && w.ToPortId == id);
        // On channel wires the port is addressed through the owning device's id, so wires to other
        // devices' ports with the same port id stay.
        Capture(channel.Wires, removedOuter, w =>
            w.FromModuleId == DeviceId && w.FromPortId == id || w.ToModuleId == DeviceId && w.ToPortId == id);
        // The port is removed only after both wire sets are captured, and Revert restores it
        // before the wires.
        device.CustomPorts.RemoveAt(portIndex);
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        ChainDevice device = EditTargets.RequireDevice(channel, DeviceId);
        // Throws if Apply never ran, since port is null.
        device.CustomPorts.Insert(portIndex, port!);
        Reinsert(device.Wires, removedInner);
        Reinsert(channel.Wires, removedOuter);
    }

    private static void Capture(List<Wire> wires, List<(int Index, Wire Wire)> into, Predicate<Wire> match)
    {
        into.Clear();
        // Each stored index is taken before its removal, so the indexes hold once the lower ones
        // are restored first.
        for (int i = wires.Count - 1; i >= 0; i--) //descending, so Revert reinserts ascending
        {
            if (match(wires[i]))
            {
                into.Add((i, wires[i]));
                wires.RemoveAt(i);
            }
        }
    }

    private static void Reinsert(List<Wire> wires, List<(int Index, Wire Wire)> from)
    {
        // into was filled from the highest index down, so walking it backwards inserts from the
        // lowest index up.
        for (int i = from.Count - 1; i >= 0; i--) //ascending, back at their old slots
        {
            wires.Insert(from[i].Index, from[i].Wire);
        }
    }

    /// <summary>Wires that Apply removed, with their old indexes, in descending index order.</summary>
    private readonly List<(int Index, Wire Wire)> removedInner = [];
    private readonly List<(int Index, Wire Wire)> removedOuter = [];
    private CustomPort? port;
    private int portIndex;
}

/// <summary>Renames a device in its channel's chain. Carries the old name for undo.</summary>
public sealed class RenameChainDeviceEdit(Guid channelId, Guid deviceId, string fromName, string toName) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public string FromName { get; } = fromName ?? throw new ArgumentNullException(nameof(fromName));
    public string ToName { get; } = toName ?? throw new ArgumentNullException(nameof(toName));

    public string Description => "rename device";

    /// <summary>
    /// FromName is not compared with the current name. Revert always sets FromName whatever the
    /// name was before Apply.
    /// </summary>
    public void Apply(Song song) =>
        EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId).Name = ToName;

    public void Revert(Song song) =>
        EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId).Name = FromName;
}

/// <summary>Renames a custom port. Carries the old name for undo.</summary>
public sealed class RenameCustomPortEdit(Guid channelId, Guid deviceId, Guid portId, string fromName, string toName) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public Guid PortId { get; } = portId;
    public string FromName { get; } = fromName ?? throw new ArgumentNullException(nameof(fromName));
    public string ToName { get; } = toName ?? throw new ArgumentNullException(nameof(toName));

    public string Description => "rename port";

    /// <summary>
    /// Apply and Revert look up the port by Id, so they fail with InvalidOperationException if the
    /// port has been removed since.
    /// </summary>
    public void Apply(Song song) => Find(song).Name = ToName;

    public void Revert(Song song) => Find(song).Name = FromName;

    private CustomPort Find(Song song) =>
        EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId).CustomPorts.Find(p => p.Id == PortId)
            ?? throw new InvalidOperationException($"Edit target port {PortId} not found on device {DeviceId}.");
}

/// <summary>
/// Links a chain device to its saved module or unlinks it. Undo restores the previous link.
/// </summary>
public sealed class SetChainDeviceSourceDefinitionEdit(
    Guid channelId, Guid deviceId, Guid? fromDefinitionId, Guid? toDefinitionId) : IEdit
{
    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    /// <summary>The device's link before this edit, or null when it had none.</summary>
    public Guid? FromDefinitionId { get; } = fromDefinitionId;
    /// <summary>The link this edit sets, or null to unlink the device.</summary>
    public Guid? ToDefinitionId { get; } = toDefinitionId;

    public string Description => "link saved module";

    /// <summary>
    /// Null unlinks the device. Revert writes FromDefinitionId back without checking that it
    /// matched the old link.
    /// </summary>
    public void Apply(Song song) =>
        EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId).SourceDefinitionId = ToDefinitionId;

    public void Revert(Song song) =>
        EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId).SourceDefinitionId = FromDefinitionId;
}
