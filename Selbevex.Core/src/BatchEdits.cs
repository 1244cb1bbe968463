/*
 * Defines undoable song edits that each expose Apply, Revert and a description, and resolve their
 * channel, device, definition or component by id through EditTargets on every call. Several edits
 * capture the prior state during Apply into private fields that Revert then writes back, so Revert
 * must follow an Apply on the same song. ForkedEdit wraps an inner edit with a module fork: it
 * runs the fork first on apply and last on revert. Coalescing, where shown, folds a following edit
 * of the same target into this one.
 */
namespace Selbevex.Core;

/// <summary>
/// Sets one numeric fan-out parameter on a pattern-module component. Coalescing replaces the target while
/// preserving the original value captured by the first edit.
/// </summary>
public sealed class SetDefinitionParamEdit : IEdit
{
    /// <summary>
    /// A null fromValue means the parameter had no entry before the edit, which Revert honours by
    /// removing the key instead of writing a value.
    /// </summary>
    public SetDefinitionParamEdit(Guid definitionId, Guid componentId, string paramId, float? fromValue, float toValue)
    {
        ArgumentNullException.ThrowIfNull(paramId);
        DefinitionId = definitionId;
        ComponentId = componentId;
        ParamId = paramId;
        FromValue = fromValue;
        ToValue = toValue;
    }

    public Guid DefinitionId { get; }
    public Guid ComponentId { get; }
    public string ParamId { get; }
    public float? FromValue { get; }
    /// <summary>
    /// The setter is private but not init-only because TryCoalesceWith overwrites the target when a
    /// later edit is merged in.
    /// </summary>
    public float ToValue { get; private set; }
    public string Description => "set " + ParamId;

    public void Apply(Song song)
    {
        ModuleInstance component = EditTargets.RequireDefinitionComponent(
            EditTargets.RequireDefinition(song, DefinitionId), ComponentId);
        component.Params[ParamId] = ToValue;
    }

    public void Revert(Song song)
    {
        ModuleInstance component = EditTargets.RequireDefinitionComponent(
            EditTargets.RequireDefinition(song, DefinitionId), ComponentId);
        // Only FromValue is used here, so a coalesced edit still reverts to the value captured by
        // the first edit in the run.
        if (FromValue.HasValue)
            component.Params[ParamId] = FromValue.Value;
        else
            component.Params.Remove(ParamId);
    }

    public bool TryCoalesceWith(IEdit next)
    {
        // Merging needs the same definition, component and parameter, with the parameter id
        // compared ordinally. For example, 0.2 to 0.5 followed by 0.5 to 0.8 becomes one edit with
        // FromValue 0.2 and ToValue 0.8, and reverting it restores 0.2.
        if (next is not SetDefinitionParamEdit edit || edit.DefinitionId != DefinitionId
            || edit.ComponentId != ComponentId || !string.Equals(edit.ParamId, ParamId, StringComparison.Ordinal))
            return false;

        ToValue = edit.ToValue;
        return true;
    }
}

/// <summary>
/// Updates the mutable panel projection over linked internal components. Revert restores the exact previous
/// panel-order membership and the target device's panel-face-edited marker.
/// </summary>
public sealed class SetComponentInPanelEdit : IEdit
{
    /// <summary>
    /// applied records whether Apply actually changed the port list, and wasFaceEdited holds the
    /// device marker as it was before Apply set it.
    /// </summary>
    private bool applied;
    private bool wasFaceEdited;

    public SetComponentInPanelEdit(
        Guid channelId,
        Guid moduleId,
        string portId,
        bool inPanel,
        Guid? deviceId = default)
    {
        ArgumentNullException.ThrowIfNull(portId);
        ChannelId = channelId;
        ModuleId = moduleId;
        PortId = portId;
        InPanel = inPanel;
        DeviceId = deviceId;
    }

    public Guid ChannelId { get; }
    public Guid? DeviceId { get; }
    public Guid ModuleId { get; }
    public string PortId { get; }
    public bool InPanel { get; }
    public string Description => InPanel ? "show " + PortId + " in the panel" : "hide " + PortId + " from the panel";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        ModuleInstance component = EditTargets.RequireModule(channel, DeviceId, ModuleId);
        // Both branches return false when there is nothing to do. Showing a port that is already
        // listed, or hiding one that is absent, leaves applied false, so Revert will not undo a
        // change that never happened.
        applied = InPanel ? Add(component.InPanelPorts, PortId) : component.InPanelPorts.Remove(PortId);
        // The panel-face marker is touched only when a device id was supplied. Its prior value is
        // saved before it is forced to true.
        if (DeviceId is { } deviceId)
        {
            ChainDevice device = EditTargets.RequireDevice(channel, deviceId);
            wasFaceEdited = device.PanelFaceEdited;
            device.PanelFaceEdited = true;
        }
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // The marker is restored before the applied check, so it is reset even when the port list
        // itself was left unchanged.
        if (DeviceId is { } deviceId)
            EditTargets.RequireDevice(channel, deviceId).PanelFaceEdited = wasFaceEdited;
        if (!applied)
            return;

        // The inverse operation runs only when Apply changed the list. For example, hiding a port
        // removed it, so Revert adds it back at the end of the list.
        ModuleInstance component = EditTargets.RequireModule(channel, DeviceId, ModuleId);
        if (InPanel) component.InPanelPorts.Remove(PortId);
        else Add(component.InPanelPorts, PortId);
    }

    /// <summary>
    /// The list never gains a duplicate port. The return value tells the caller whether the port
    /// was appended.
    /// </summary>
    private static bool Add(List<string> ports, string portId)
    {
        if (ports.Contains(portId))
            return false;
        ports.Add(portId);
        return true;
    }
}

/// <summary>
/// Couples a reroutable store-module fork with the graph/control edit that forced it. The fork is always first
/// so no fan-out shape belonging to the shared store version is mutated.
/// </summary>
public sealed class ForkedEdit : IEdit
{
    private readonly ForkModuleForRemixEdit fork;
    private readonly IEdit inner;

    public ForkedEdit(ForkModuleForRemixEdit fork, IEdit inner)
    {
        ArgumentNullException.ThrowIfNull(fork);
        ArgumentNullException.ThrowIfNull(inner);
        this.fork = fork;
        this.inner = inner;
    }

    public string Description => fork.Description;
    public ForkModuleForRemixEdit Fork => fork;

    public void Apply(Song song)
    {
        // The fork runs before the inner edit, so the inner edit resolves and mutates the forked
        // target. Revert reverses the order, undoing the inner edit while the fork is still in
        // place.
        fork.Apply(song);
        inner.Apply(song);
    }

    public void Revert(Song song)
    {
        inner.Revert(song);
        fork.Revert(song);
    }

    /// <summary>
    /// Only the inner edit takes part in merging. The fork and the Description taken from it stay
    /// those of the first edit.
    /// </summary>
    public bool TryCoalesceWith(IEdit next) => inner.TryCoalesceWith(next);
}

/// <summary>
/// Replaces a device's internal graph with its adopted store reference and remaps baked lane targets between
/// device-local ids and fresh store ids. Revert restores the exact authored graph, settings, and lane targets.
/// </summary>
public sealed class LinkDeviceToPublishedEdit : IEdit
{
    private readonly ModuleRef reference;
    private readonly List<ModuleInstance> components;
    private readonly List<Wire> wires;
    private readonly List<ChainDevice> subDevices;
    private readonly List<CustomPort> customPorts;
    private readonly ChainDeviceKind kind;
    private readonly PatternEditorKind patternEditor;
    private readonly Dictionary<string, Dictionary<string, float>> refState;
    private readonly Dictionary<Guid, Guid> laneRemap;
    /// <summary>
    /// These fields hold nothing useful until Apply has run, because Revert writes them straight
    /// back onto the device.
    /// </summary>
    private List<ModuleInstance> previousComponents = null!;
    private List<Wire> previousWires = null!;
    private List<ChainDevice> previousSubDevices = null!;
    private List<CustomPort> previousCustomPorts = null!;
    private ChainDeviceKind previousKind;
    private PatternEditorKind previousPatternEditor;
    private ModuleRef? previousRef;
    private Dictionary<string, Dictionary<string, float>> previousRefState = null!;
    private Guid? previousSourceDefinitionId;

    public LinkDeviceToPublishedEdit(
        Guid channelId,
        Guid deviceId,
        ModuleRef reference,
        List<ModuleInstance> components,
        List<Wire> wires,
        List<ChainDevice> subDevices,
        List<CustomPort> customPorts,
        ChainDeviceKind kind,
        PatternEditorKind patternEditor,
        Dictionary<string, Dictionary<string, float>> refState,
        Dictionary<Guid, Guid> laneRemap)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(components);
        ArgumentNullException.ThrowIfNull(wires);
        ArgumentNullException.ThrowIfNull(subDevices);
        ArgumentNullException.ThrowIfNull(customPorts);
        ArgumentNullException.ThrowIfNull(refState);
        ArgumentNullException.ThrowIfNull(laneRemap);
        ChannelId = channelId;
        DeviceId = deviceId;
        this.reference = reference;
        this.components = components;
        this.wires = wires;
        this.subDevices = subDevices;
        this.customPorts = customPorts;
        this.kind = kind;
        this.patternEditor = patternEditor;
        this.refState = refState;
        this.laneRemap = laneRemap;
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }
    public string Description => "link to " + reference.Name;

    public void Apply(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        ChainDevice device = EditTargets.RequireDevice(channel, DeviceId);
        // The existing list and dictionary objects are kept by reference and the device is given
        // the supplied ones wholesale, so Revert reinstates the very same objects it replaced.
        previousComponents = device.Components;
        previousWires = device.Wires;
        previousSubDevices = device.SubDevices;
        previousCustomPorts = device.CustomPorts;
        previousKind = device.Kind;
        previousPatternEditor = device.PatternEditor;
        previousRef = device.Ref;
        previousRefState = device.RefState;
        previousSourceDefinitionId = device.SourceDefinitionId;
        device.Components = components;
        device.Wires = wires;
        device.SubDevices = subDevices;
        device.CustomPorts = customPorts;
        device.Kind = kind;
        device.PatternEditor = patternEditor;
        device.Ref = reference;
        device.RefState = refState;
        // A linked device has its source definition cleared. The previous id is restored on
        // revert.
        device.SourceDefinitionId = null;
        Remap(channel, forward: true);
    }

    public void Revert(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        ChainDevice device = EditTargets.RequireDevice(channel, DeviceId);
        // Lane targets are mapped back before the authored graph returns, which mirrors Apply,
        // where remapping runs after the swap.
        Remap(channel, forward: false);
        device.Components = previousComponents;
        device.Wires = previousWires;
        device.SubDevices = previousSubDevices;
        device.CustomPorts = previousCustomPorts;
        device.Kind = previousKind;
        device.PatternEditor = previousPatternEditor;
        device.Ref = previousRef;
        device.RefState = previousRefState;
        device.SourceDefinitionId = previousSourceDefinitionId;
    }

    private void Remap(Channel channel, bool forward)
    {
        // An empty map leaves every automation lane untouched in both directions.
        if (laneRemap.Count == 0)
            return;
        foreach (AutomationLane lane in channel.AutomationLanes)
        {
            // Lanes that do not target a module instance are skipped.
            if (lane.ModuleInstanceId is not { } original)
                continue;
            if (forward)
            {
                // Forward mapping treats keys as device-local ids and values as store ids. A lane
                // whose id is not a key keeps its target.
                if (laneRemap.TryGetValue(original, out Guid mapped))
                    lane.ModuleInstanceId = mapped;
            }
            else
            {
                // Reverse mapping searches the values linearly and takes the first entry whose
                // store id matches. For example, with {A to X} a lane on X goes back to A, while a
                // lane on an id that appears in no value is left alone.
                foreach ((Guid local, Guid store) in laneRemap)
                {
                    if (store != original)
                        continue;
                    lane.ModuleInstanceId = local;
                    break;
                }
            }
        }
    }
}

/// <summary>
/// Version-policy edit for a referencing device. Pinned and compatible tracking differ only in the update rule
/// persisted on the device reference.
/// </summary>
public sealed class SetModulePinPolicyEdit : IEdit
{
    /// <summary>
    /// Set by Apply and written back by Revert.
    /// </summary>
    private ModulePinPolicy previous;

    public SetModulePinPolicyEdit(Guid channelId, Guid deviceId, ModulePinPolicy policy)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
        Policy = policy;
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }
    public ModulePinPolicy Policy { get; }
    public string Description => Policy == ModulePinPolicy.Pinned
        ? "pin the module version"
        : "follow compatible module updates";

    public void Apply(Song song)
    {
        ModuleRef reference = RequireRef(song, ChannelId, DeviceId, out ChainDevice device);
        previous = reference.PinPolicy;
        // The record is copied with only PinPolicy changed, and the copy replaces the device's
        // reference.
        device.Ref = reference with { PinPolicy = Policy };
    }

    public void Revert(Song song)
    {
        ModuleRef reference = RequireRef(song, ChannelId, DeviceId, out ChainDevice device);
        // The copy is built from the current reference, so only PinPolicy reverts. Any other field
        // changed since Apply keeps its value.
        device.Ref = reference with { PinPolicy = previous };
    }

    /// <summary>
    /// Throws when the device has no store reference, so both Apply and Revert fail rather than
    /// treat the device as unlinked.
    /// </summary>
    internal static ModuleRef RequireRef(
        Song song,
        Guid channelId,
        Guid deviceId,
        out ChainDevice device)
    {
        Channel channel = EditTargets.RequireChannel(song, channelId);
        device = EditTargets.RequireDevice(channel, deviceId);
        return device.Ref ?? throw new InvalidOperationException($"Device {deviceId} does not reference a store module.");
    }
}
