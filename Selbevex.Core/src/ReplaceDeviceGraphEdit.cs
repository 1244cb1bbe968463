namespace Selbevex.Core;

/// <summary>
/// Replaces a device's component list, routing and sub-device chains as one
/// reversible edit. Re-routing a Ref for an edited body retires its old overlay
/// and mints a new one, so the routing attached to the superseded parts cannot
/// simply be mutated in place. Panel widget edits reuse the same edit: the
/// device keeps its identity and every other wire while its ritual grows or
/// shrinks.
/// </summary>
public sealed class ReplaceDeviceGraphEdit(
    Guid channelId,
    Guid deviceId,
    List<ModuleInstance> components,
    List<Wire> wires,
    List<ChainDevice> subDevices,
    List<ModuleInstance> previousComponents,
    List<Wire> previousWires,
    List<ChainDevice> previousSubDevices,
    string description,
    Dictionary<Guid, List<ChainDevice>>? chains = null,
    Dictionary<Guid, List<ChainDevice>>? previousChains = null) : IEdit
{
    /// <summary>
    /// The chain maps are optional; null means Apply or Revert leaves component chains as they are.
    /// </summary>
    private readonly List<ModuleInstance> components = components ?? throw new ArgumentNullException(nameof(components));
    private readonly List<Wire> wires = wires ?? throw new ArgumentNullException(nameof(wires));
    private readonly List<ChainDevice> subDevices = subDevices ?? throw new ArgumentNullException(nameof(subDevices));
    private readonly List<ModuleInstance> previousComponents = previousComponents ?? throw new ArgumentNullException(nameof(previousComponents));
    private readonly List<Wire> previousWires = previousWires ?? throw new ArgumentNullException(nameof(previousWires));
    private readonly List<ChainDevice> previousSubDevices = previousSubDevices ?? throw new ArgumentNullException(nameof(previousSubDevices));

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public string Description { get; } = description;

    /// <summary>Each component's ritual chain, keyed by component id.</summary>
    public static Dictionary<Guid, List<ChainDevice>> ChainMembership(IEnumerable<ModuleInstance> components)
    {
        Dictionary<Guid, List<ChainDevice>> result = [];
        foreach (ModuleInstance component in components)
            if (component?.Chain is not null)
                result[component.Id] = [.. component.Chain];
        return result;
    }

    public void Apply(Song song)
    {
        ChainDevice device = EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId);
        // The lists are assigned, not copied, so the device and this edit share them afterwards.
        device.Components = components;
        device.Wires = wires;
        device.SubDevices = subDevices;
        // Runs after Components is set, so chains are matched against the new component list.
        RestoreChains(device, chains);
    }

    public void Revert(Song song)
    {
        ChainDevice device = EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId);
        device.Components = previousComponents;
        device.Wires = previousWires;
        device.SubDevices = previousSubDevices;
        RestoreChains(device, previousChains);
    }

    /// <summary>Put each component's ritual chain back. A stolen stamp lands its
    /// source's chain; lock-time refine timelines and baked recordings are theirs
    /// to keep across the edit, and undo/redo must put them back where they were.</summary>
    private static void RestoreChains(ChainDevice device, Dictionary<Guid, List<ChainDevice>>? membership)
    {
        if (membership is null) return;
        // Components absent from the map keep their current chain.
        foreach (ModuleInstance component in device.Components)
            if (membership.TryGetValue(component.Id, out List<ChainDevice>? chain))
                component.Chain = [.. chain];
    }
}
