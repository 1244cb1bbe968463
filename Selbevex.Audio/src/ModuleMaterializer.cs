/*
 * Rebuilds a ChainDevice's ports, components, chain members, sub-devices and wires from a
 * ModuleDefinition, giving each copy an id that ModuleIds derives from the device's id plus the
 * source id, slot or index. Nested chain members and sub-devices are built by recursive calls on
 * ModuleRegistry.WrapDevice of the source device. Maps from old to new component ids and port ids
 * let each copied wire point at the copies, while endpoints missing from the maps keep their old
 * values. Stored preset or state values are applied last. CaptureState goes the other way, saving
 * the device's current values into RefState and any preset.
 */
using System;
using System.Collections.Generic;
using Selbevex.Core;

namespace Selbevex.Audio;

public static class ModuleMaterializer
{
    public static void Materialize(ChainDevice device, ModuleDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(definition);
        // A definition that shares the device's own Components list would be emptied by the
        // clearing below before anything was copied from it.
        if (ReferenceEquals(device.Components, definition.Components))
        {
            throw new ArgumentException("A device cannot be materialized from a wrapper of itself.", nameof(definition));
        }

        // Existing contents are replaced rather than merged, while Id, Name and the Ref fields
        // stay as they were.
        device.Components.Clear();
        device.Wires.Clear();
        device.SubDevices.Clear();
        device.CustomPorts.Clear();
        // The kind is Audio when the definition uses the audio input bank, otherwise Midi.
        device.Kind = ModuleRegistry.UsesAudioInputBank(definition) ? ChainDeviceKind.Audio : ChainDeviceKind.Midi;
        device.PatternEditor = definition.PatternEditor;
        device.Description = definition.Description ?? "";
        device.ChannelArtAssetId = definition.ChannelArtAssetId;

        Dictionary<Guid, Guid> remap = [];
        Dictionary<string, string> portRemap = new(StringComparer.Ordinal);

        foreach (CustomPort port in definition.CustomPorts)
        {
            CustomPort clone = new()
            {
                Id = ModuleIds.ForCustomPort(device.Id, port.Id),
                Name = port.Name,
                IsInput = port.IsInput,
                IsAudio = port.IsAudio,
            };

            // Keys are the string form from ChainMath.CustomPortId because wires name ports by
            // string.
            portRemap[ChainMath.CustomPortId(port.Id)] = ChainMath.CustomPortId(clone.Id);
            device.CustomPorts.Add(clone);
        }

        Dictionary<Guid, string> slotByComponentId = PresetMath.ComponentSlots(definition.Components);

        foreach (ModuleInstance component in definition.Components)
        {
            ModuleInstance clone = component.CopyShell(false);
            // The indexer throws if ComponentSlots returned no slot for this component.
            string slot = slotByComponentId[component.Id];
            clone.Id = ModuleIds.ForSlot(device.Id, slot);

            // Ids combine slot and index, so members at index 0 and 1 get different ids. RefPreset
            // and RefState are copied so that the recursive call applies them to the clone.
            for (int index = 0; index < component.Chain.Count; index++)
            {
                ChainDevice chainDevice = component.Chain[index];
                ChainDevice chainClone = new()
                {
                    Id = ModuleIds.ForChainMember(device.Id, slot, index),
                    Name = chainDevice.Name,
                    Kind = chainDevice.Kind,
                    Mix = chainDevice.Mix,
                    MaxVoices = chainDevice.MaxVoices,
                    SourceDefinitionId = chainDevice.SourceDefinitionId,
                    PatternEditor = chainDevice.PatternEditor,
                    RefPreset = chainDevice.RefPreset,
                    RefState = chainDevice.RefState,
                };
                Materialize(chainClone, ModuleRegistry.WrapDevice(chainDevice));
                clone.Chain.Add(chainClone);
            }

            if (ModuleRegistry.IsDevicePlaceholder(component))
            {
                // Placeholder components get a type id tied to their new id.
                clone.ModuleTypeId = "user." + clone.Id;
            }

            remap[component.Id] = clone.Id;
            device.Components.Add(clone);
        }

        foreach (ChainDevice subDevice in definition.SubDevices)
        {
            ChainDevice clone = new()
            {
                Id = remap.TryGetValue(subDevice.Id, out Guid subId) ? subId : ModuleIds.ForSlot(device.Id, "sub:" + subDevice.Id.ToString("N")),
                Name = subDevice.Name,
                Kind = subDevice.Kind,
                Mix = subDevice.Mix,
                MaxVoices = subDevice.MaxVoices,
                SourceDefinitionId = subDevice.SourceDefinitionId,
                PatternEditor = subDevice.PatternEditor,
            };
            Materialize(clone, ModuleRegistry.WrapDevice(subDevice));
            device.SubDevices.Add(clone);
        }

        foreach (Wire wire in definition.Wires)
        {
            // A wire keeps an endpoint unchanged when that module or port was not copied.
            device.Wires.Add(new Wire
            {
                Id = ModuleIds.ForWire(device.Id, wire.Id),
                FromModuleId = wire.FromModuleId is Guid from && remap.TryGetValue(from, out Guid fromId) ? fromId : wire.FromModuleId,
                FromPortId = portRemap.TryGetValue(wire.FromPortId, out string? fromPort) ? fromPort : wire.FromPortId,
                ToModuleId = wire.ToModuleId is Guid to && remap.TryGetValue(to, out Guid toId) ? toId : wire.ToModuleId,
                ToPortId = portRemap.TryGetValue(wire.ToPortId, out string? toPort) ? toPort : wire.ToPortId,
                ScaleMin = wire.ScaleMin,
                ScaleMax = wire.ScaleMax,
            });
        }

        Preset? preset = device.RefPreset;
        // A preset takes priority and the early return skips RefState.
        if (preset is not null)
        {
            PresetRestructure.Apply(device, preset, null, null);
            PresetMath.ApplyValues(device, preset, true, definition);
            return;
        }

        // Only non-empty stored state is applied.
        if (device.RefState is { Count: > 0 } state)
        {
            PresetMath.ApplyValues(device, new Preset { Values = state }, false);
        }
    }

    /// <summary>Records the instance's current values as its stored state.</summary>
    public static void CaptureState(ChainDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // RefState is refreshed first, and the modulation matrix is captured into the preset
        // before its Values are set to the new state.
        device.RefState = PresetMath.CaptureValues(device);
        if (device.RefPreset is not null)
        {
            ModMatrixMath.Capture(device, device.RefPreset);
            device.RefPreset.Values = device.RefState;
        }
    }

}
