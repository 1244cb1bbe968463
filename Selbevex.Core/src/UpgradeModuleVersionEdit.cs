/*
 * Replaces a device's module contents with those of a materialized version and can put the earlier
 * contents back. The constructor copies the list fields of both the materialized device and the
 * current device into new lists and keeps their kind, editor, reference and state values. Apply
 * and Revert both go through Swap, which installs one full set on the device. The list elements
 * and the RefState dictionaries are not copied.
 */
namespace Selbevex.Core;

/// <summary>
/// Upgrades a module device to another version of its store module. Swaps the
/// reference, its components, wiring, sub-devices, custom ports, kind, pattern
/// editor and reference state in one step, and restores the previous ones on
/// revert. The device must already reference a store module.
/// </summary>
public sealed class UpgradeModuleVersionEdit : IEdit
{
    /// <summary>
    /// The upgraded set, written to the device by Apply.
    /// </summary>
    private readonly List<ModuleInstance> components;
    private readonly List<Wire> wires;
    private readonly List<ChainDevice> subDevices;
    private readonly List<CustomPort> customPorts;
    private readonly ChainDeviceKind kind;
    private readonly PatternEditorKind patternEditor;
    private readonly ModuleRef reference;
    private readonly Dictionary<string, Dictionary<string, float>> state;

    /// <summary>
    /// The device's set as it stood at construction, written back by Revert.
    /// </summary>
    private readonly List<ModuleInstance> previousComponents;
    private readonly List<Wire> previousWires;
    private readonly List<ChainDevice> previousSubDevices;
    private readonly List<CustomPort> previousCustomPorts;
    private readonly ChainDeviceKind previousKind;
    private readonly PatternEditorKind previousPatternEditor;
    private readonly ModuleRef previousReference;
    private readonly Dictionary<string, Dictionary<string, float>> previousState;

    public UpgradeModuleVersionEdit(
        Guid channelId, Guid deviceId, ChainDevice materialized, ModuleRef reference, ChainDevice current)
    {
        ArgumentNullException.ThrowIfNull(materialized);
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(current);
        ChannelId = channelId;
        DeviceId = deviceId;
        // Spreading into a new list means adding or removing items on the materialized device
        // later does not change what Apply installs.
        components = [.. materialized.Components];
        wires = [.. materialized.Wires];
        subDevices = [.. materialized.SubDevices];
        customPorts = [.. materialized.CustomPorts];
        kind = materialized.Kind;
        patternEditor = materialized.PatternEditor;
        // Stored by reference, so Apply installs the very dictionary the materialized device
        // holds.
        state = materialized.RefState;
        this.reference = reference;
        previousComponents = [.. current.Components];
        previousWires = [.. current.Wires];
        previousSubDevices = [.. current.SubDevices];
        previousCustomPorts = [.. current.CustomPorts];
        previousKind = current.Kind;
        previousPatternEditor = current.PatternEditor;
        previousState = current.RefState;
        // A device without a Ref makes the constructor throw, so no edit is created.
        previousReference = current.Ref ?? throw new InvalidOperationException(
            $"Device {deviceId} does not reference a store module.");
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }
    public string Description => "upgrade to v" + reference.Version;

    public void Apply(Song song) =>
        Swap(song, components, wires, subDevices, customPorts, kind,
            patternEditor, reference, state);

    /// <summary>
    /// The device gets the copies taken at construction, not its original list objects.
    /// </summary>
    public void Revert(Song song) => Swap(song, previousComponents, previousWires,
        previousSubDevices, previousCustomPorts, previousKind, previousPatternEditor,
        previousReference, previousState);

    private void Swap(Song song, List<ModuleInstance> newComponents, List<Wire> newWires,
        List<ChainDevice> newSubDevices, List<CustomPort> newPorts,
        ChainDeviceKind newKind, PatternEditorKind newEditor,
        ModuleRef newReference, Dictionary<string, Dictionary<string, float>> newState)
    {
        // The channel and device are looked up by id on each call, so the edit keeps no device
        // reference.
        var device = EditTargets.RequireDevice(
            EditTargets.RequireChannel(song, ChannelId), DeviceId);
        // The stored lists are assigned themselves, so in-place changes made to them while
        // installed carry over to a later Apply or Revert.
        device.Components = newComponents;
        device.Wires = newWires;
        device.SubDevices = newSubDevices;
        device.CustomPorts = newPorts;
        device.Kind = newKind;
        device.PatternEditor = newEditor;
        device.Ref = newReference;
        device.RefState = newState;
    }
}
