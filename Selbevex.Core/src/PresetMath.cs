using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// PresetMath - addressing a device primitive's parameter values by a stable slot path,
/// capture, saved matching, and applying. Slot keys are deterministic (<c>TypeId#N</c>, per
/// type in stored order), never the runtime device's per-copy GUIDs, so a preset captured on
/// one copy of a device matches another copy with the same structure.
///
/// - Every key scheme's wire format lives here (the user-source prefix, the legacy target id
///   and the structural fallback prefix), so callers that pack, import, or match a preset
///   never reimplement their own string shape.
/// - A preset's values live inside the preset itself (Values), outside the device graph, so
///   a preset can be edited, duplicated, shared, or deleted without touching anything else.
/// - The walk recurses into component chains and sub-devices; a sub-device with no known
///   source falls back to the structural key, so every device is addressed by one uniform
///   scheme.
/// </summary>
public static class PresetMath
{
    /// <summary>
    /// Each key scheme has its own prefix, so a user-source key can never equal a structural key.
    /// </summary>
    public const string UserTargetPrefix = "user.";
    public const string ShapeTargetPrefix = "shape.";

    public const char SlotPathSeparator = '/';

    /// <summary>The key a preset targeting <paramref name="device"/> uses: the device's source
    /// definition id when it has one, the legacy four-tap echo target id for a legacy device,
    /// and otherwise the structural fallback over its direct components.</summary>
    public static string ResolveTargetTypeId(ChainDevice device)
        => device.SourceDefinitionId is { } sourceId ? UserTargetPrefix + sourceId.ToString("N")
            : FourTapEchoIdentity.IsLegacyDevice(device)
                ? FourTapEchoIdentity.TargetTypeId
                : StructuralFallbackTypeId(device.Components);

    /// <summary>The structural key for one device's DIRECT component set: the SORTED multiset
    /// of every non-control type id, "+"-joined, or "empty" when there is none. Sorted, not
    /// authored-order, so two devices differing only in the ORDER of the same components
    /// match as the same shape; control components and instance GUIDs never count.
    /// </summary>
    public static string StructuralFallbackTypeId(IReadOnlyList<ModuleInstance> components)
    {
        var types = new List<string>();
        foreach (var component in components)
            if (!StackMath.IsControlType(component.ModuleTypeId)) types.Add(component.ModuleTypeId);
        // An ordinal sort keeps the key independent of culture. Duplicates are kept, so [Reverb,
        // Delay, Delay] gives "shape.Delay+Delay+Reverb".
        types.Sort(StringComparer.Ordinal);
        // "empty" covers both no components and components that are all control types.
        return ShapeTargetPrefix + (types.Count > 0 ? string.Join("+", types) : "empty");
    }

    /// <summary>Deterministic slot keys for one flat component list: every component's own
    /// <c>TypeId#N</c>, 0-based in stored component order per type, returned as an
    /// instance-GUID-keyed lookup table so WalkSlots can reuse it without redoing the
    /// occurrence count per component.</summary>
    public static Dictionary<Guid, string> ComponentSlots(IReadOnlyList<ModuleInstance> components)
    {
        var slots = new Dictionary<Guid, string>();
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var component in components)
        {
            // TryGetValue leaves occurrence at 0 for an unseen type, so the first copy is #0. For
            // example, components [Osc, Filter, Osc] become Osc#0, Filter#0, Osc#1.
            occurrences.TryGetValue(component.ModuleTypeId, out int occurrence);
            occurrences[component.ModuleTypeId] = occurrence + 1;
            slots[component.Id] = SlotKey(component.ModuleTypeId, occurrence);
        }
        return slots;
    }

    /// <summary>The canonical slot key format (<c>TypeId#N</c>), shared by ComponentSlots and
    /// SubDeviceSlots, never reimplemented at a call site.</summary>
    public static string SlotKey(string moduleTypeId, int occurrence = 0)
        => moduleTypeId + "#" + occurrence;

    /// <summary>The current value of every param on every device primitive in this tree,
    /// keyed by slot path. Count params are skipped, and a slot without any remaining
    /// values is left out.</summary>
    public static Dictionary<string, Dictionary<string, float>> CaptureValues(ChainDevice device)
    {
        var values = new Dictionary<string, Dictionary<string, float>>();
        foreach (var (_, component, slotPath) in WalkSlots(device))
        {
            var componentValues = new Dictionary<string, float>();
            foreach (var (name, value) in component.Params)
                // Count params are never stored in a preset.
                if (!PortUnits.IsCountParam(name)) componentValues[name] = value;
            // A component with no params, or only count params, gets no entry, so MatchesPreset
            // skips it.
            if (componentValues.Count > 0) values[slotPath] = componentValues;
        }
        return values;
    }

    /// <summary>The definition's own per-slot baseline component state, captured from the
    /// components and sub-devices it ships, keyed by the same slot paths WalkSlots produces.
    /// Returns an empty table for a null definition.</summary>
    public static Dictionary<string, PresetComponentState> DefinitionComponentStates(ModuleDefinition? definition)
    {
        var states = new Dictionary<string, PresetComponentState>(StringComparer.Ordinal);
        // With no definition, RestoreDefinitionState finds no baseline and clears the wavetable
        // and Lua file of every uncovered slot.
        if (definition == null) return states;
        // Wrapping the definition's own shipped lists in a throwaway ChainDevice gives an
        // "as shipped" view without mutating anything.
        var view = new ChainDevice { Components = definition.Components, SubDevices = definition.SubDevices };
        foreach (var (_, component, slotPath) in WalkSlots(view))
            states[slotPath] = PresetComponentState.Capture(component);
        return states;
    }

    /// <summary>Return one component to its shipped durable metadata when a selected preset
    /// does not cover the slot. If the definition genuinely shipped no content there, the
    /// stale runtime value is removed rather than surviving every preset switch.</summary>
    public static void RestoreDefinitionState(SlottedComponent slotted,
        IReadOnlyDictionary<string, PresetComponentState>? defaults)
    {
        // A null baseline is treated the same as a missing slot: the component's content is
        // cleared.
        if (defaults is not null && defaults.TryGetValue(slotted.SlotPath, out var baseline)
            && baseline is not null)
        {
            slotted.Component.ImportedWavetable = baseline.ImportedWavetable;
            slotted.Component.LuaFile = baseline.LuaFile;
        }
        else
        {
            slotted.Component.ImportedWavetable = null;
            slotted.Component.LuaFile = null;
        }
    }

    /// <summary>Same deterministic occurrence numbering ComponentSlots uses, but across one
    /// device's sub-device list, keyed by each sub-device's resolved target type id, so
    /// sibling slot keys stay unique even when two sub-devices share a target type id.</summary>
    public static Dictionary<Guid, string> SubDeviceSlots(IReadOnlyList<ChainDevice> subDevices)
    {
        var slots = new Dictionary<Guid, string>();
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var subDevice in subDevices)
        {
            // Occurrences are counted per resolved target id. Two sub-devices with the same source
            // definition get the suffixes #0 and #1 instead of colliding.
            var typeId = ResolveTargetTypeId(subDevice);
            occurrences.TryGetValue(typeId, out int occurrence);
            occurrences[typeId] = occurrence + 1;
            slots[subDevice.Id] = SlotKey(typeId, occurrence);
        }
        return slots;
    }

    /// <summary>One component, its full slot path (each ancestor contributes its own
    /// `ancestorSlot/` prefix), and the Owner device that holds it.</summary>
    public readonly record struct SlottedComponent(ChainDevice Owner, ModuleInstance Component, string SlotPath);

    /// <summary>Every component in this device's whole recursive tree: this device's own
    /// Components first (in stored order), then each component's chain, then each
    /// sub-device's subtree (depth-first) - a stable order, so the same device always
    /// yields the same walk.</summary>
    public static IEnumerable<SlottedComponent> WalkSlots(ChainDevice device)
        => WalkSlots(device, "");

    private static IEnumerable<SlottedComponent> WalkSlots(ChainDevice device, string prefix)
    {
        var slots = ComponentSlots(device.Components);
        foreach (var component in device.Components)
            if (slots.TryGetValue(component.Id, out var slot))
                yield return new SlottedComponent(device, component, prefix + slot);

        // Chains are walked only after all of this device's own components have been yielded,
        // which keeps the walk order stable.
        foreach (var component in device.Components)
        {
            // Each chained device is walked under its parent component's slot plus its
            // position in the chain: `prefix + slot/index/`.
            if (component.Chain.Count == 0 || !slots.TryGetValue(component.Id, out var chainSlot)) continue;
            // The chain index keeps two chained devices under the same component apart. With
            // prefix "" and slot Osc#1, a Filter in the second chained device gets the path
            // "Osc#1/1/Filter#0".
            for (int depth = 0; depth < component.Chain.Count; depth++)
                foreach (var subSlotted in WalkSlots(component.Chain[depth], prefix + chainSlot + SlotPathSeparator + depth + SlotPathSeparator))
                    yield return subSlotted;
        }

        // Numbering restarts for each device, and the prefix keeps paths unique across the tree. A
        // sub-device's components sit under its key, for example "shape.Delay#0/Delay#0".
        var subSlots = SubDeviceSlots(device.SubDevices);
        foreach (var subDevice in device.SubDevices)
            foreach (var slotted in WalkSlots(subDevice, prefix + subSlots[subDevice.Id] + SlotPathSeparator))
                yield return slotted;
    }

    /// <summary>Does a saved <paramref name="preset"/>'s stored values match this device's
    /// current settings? Compared through the preset's own slot paths, within
    /// <paramref name="tolerance"/>; slots the preset doesn't cover are ignored, and a
    /// stored param missing on the device is a mismatch.</summary>
    public static bool MatchesPreset(ChainDevice device, Preset preset, float tolerance = 0.0001f)
    {
        // Null input yields a non-match here, whereas ApplyValues throws on null.
        if (device == null || preset == null) return false;
        foreach (var (_, component, slotPath) in WalkSlots(device))
        {
            // The walk runs over the device, not the preset, so preset slots absent from this tree
            // are never checked. A preset with empty Values always matches.
            if (!preset.Values.TryGetValue(slotPath, out var presetComponent)) continue;
            foreach (var (name, expected) in presetComponent)
            {
                // Count params are never persisted in a preset (CaptureValues skips them),
                // so they are not compared.
                if (PortUnits.IsCountParam(name)) continue;
                // NaN marks a stored param the device lacks. A device value that is itself NaN
                // also fails here.
                float actual = component.Params.TryGetValue(name, out var value) ? value : float.NaN;
                // The tolerance bound is inclusive, so a difference exactly equal to it still
                // matches. With the default 0.0001, a stored 0.5 against an actual 0.50005
                // matches.
                if (float.IsNaN(actual) || Math.Abs(actual - expected) > tolerance) return false;
            }
        }
        return true;
    }

    /// <summary>Apply a preset's stored values onto this device's matching components - the
    /// inverse of CaptureValues. Only slot paths present in the current tree are written.
    /// Unless <paramref name="applyComponentState"/> is false, each component also gets the
    /// preset's component state for its slot, or is reset to the definition's state when
    /// the preset has none for it.</summary>
    public static void ApplyValues(ChainDevice device, Preset preset, bool applyComponentState = true)
        => ApplyValues(device, preset, applyComponentState, null);

    /// <summary>As above, with <paramref name="source"/> supplying the definition whose shipped
    /// component state is restored for slots the preset doesn't cover. When the device holds
    /// a reference, a copy of the preset is kept on it if the preset carries component state,
    /// otherwise the kept copy is cleared.</summary>
    public static void ApplyValues(ChainDevice device, Preset preset, bool applyComponentState,
        ModuleDefinition? source)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(preset);

        // RefPreset is only touched when component state is being applied and the device has a
        // reference.
        if (applyComponentState && device.Ref is { } resolvedRef)
        {
            device.RefPreset = preset.ComponentState.Count > 0 ? SongSerializer.DeepClone(preset) : null;
        }

        // Snapshot what the definition itself shipped before any preset state is applied,
        // so a slot the preset doesn't cover can reset to it.
        var definitionStates = applyComponentState ? DefinitionComponentStates(source) : null;

        foreach (var slotted in WalkSlots(device))
        {
            var (_, component, slotPath) = slotted;
            if (applyComponentState)
            {
                // The preset's own state for a slot takes precedence over the definition's
                // baseline.
                if (preset.ComponentState.TryGetValue(slotPath, out var componentState))
                    componentState.Apply(component);
                else
                    RestoreDefinitionState(slotted, definitionStates);
            }

            // Only params named in the preset are written. Every other param on the component
            // keeps its current value.
            if (preset.Values.TryGetValue(slotPath, out var componentValues))
                foreach (var (name, value) in componentValues)
                    // Count params stored by older presets are never restored.
                    if (!PortUnits.IsCountParam(name)) component.Params[name] = value;
        }
    }
}

/// <summary>A packaged preset's device requirement: the target type id and name, whether the
/// device is present in this runtime, its current interface hash and version, and the
/// versions known for each interface hash.</summary>
public sealed record PresetPackTarget(string TypeId, string Name, bool Present, string? CurrentInterfaceHash = null, int CurrentVersion = 0,
    IReadOnlyDictionary<string, int>? VersionsByHash = null);

/// <summary>One preset pack this build knows about, as a preset picker lists it: the file,
/// the pack's own name and author, the device it targets, how many presets it holds,
/// whether the target is present or stale, and the version it was made for against the
/// current one.</summary>
public sealed record PresetPackListing(string Flc, string Name, string AuthorName,
    string TargetTypeId, string TargetName, int PresetCount, bool TargetPresent,
    bool Stale, int? MadeForVersion, int CurrentVersion)
{
    /// <summary>"Owned" when the target device is present, otherwise "Needs " followed by
    /// the target's name.</summary>
    public string State => !TargetPresent ? "Needs " + TargetName : "Owned";

    /// <summary>The user-presentable warning line for this listing, as composed by
    /// PresetPackMath.Warning.</summary>
    public string? Warning => PresetPackMath.Warning(this);
}
