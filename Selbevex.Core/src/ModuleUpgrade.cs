namespace Selbevex.Core;

/// <summary>
/// <para>
/// How one installed module becomes its own successor, locally: the plan keeps the device's
/// <see cref="ChainDevice.Id"/>, pairs the old and new definitions slot by slot, and lays out what
/// the change costs the song it sits in.
/// </para>
/// <para>
/// Settings carry over where their slot is still there; removed ports, removed params, the
/// automation lanes aimed at them and the wires into them are named so the author sees them first.
/// </para>
/// </summary>
public static class ModuleUpgrade
{
    /// <summary>
    /// Plans the upgrade of <paramref name="device"/> — <paramref name="oldDefinition"/> on
    /// <paramref name="song"/> — to <paramref name="newDefinition"/>: same slot paths, same values,
    /// with every line of the consequence laid out before a button gets a chance to seem small.
    /// Wires the new definition no longer has and automation lanes aimed somewhere that no longer
    /// exists are named here.
    /// <para>
    /// <paramref name="closure"/> is every module the new definition embeds.
    /// </para>
    /// </summary>
    public static ModuleUpgradePlan Plan(ModuleDefinition oldDefinition, ModuleDefinition newDefinition,
        ChainDevice device, Song song, int toVersion = 0, string? changelog = null,
        IReadOnlyList<ModuleDefinition>? closure = null)
    {
        ArgumentNullException.ThrowIfNull(oldDefinition);
        ArgumentNullException.ThrowIfNull(newDefinition);
        ArgumentNullException.ThrowIfNull(device);

        // A device reporting zero or a negative voice count is treated as one voice. Without this,
        // the surface would be built for a voiceless device.
        var maxVoices = Math.Max(1, device.MaxVoices);
        var oldSurface = InterfaceHash.Surface(oldDefinition, closure, maxVoices);
        var newSurface = InterfaceHash.Surface(newDefinition, closure, maxVoices);
        // Hashes are compared without regard to case. Both surfaces are built with the same
        // closure and voice count, so a hash difference can only come from the definitions
        // themselves.
        var compatible = string.Equals(InterfaceHash.Hash(oldSurface), InterfaceHash.Hash(newSurface),
            StringComparison.OrdinalIgnoreCase);

        var channel = OwningChannel(song, device.Id);
        var newSlots = new HashSet<string>(SlotPaths(newDefinition), StringComparer.Ordinal);
        var newControls = new HashSet<string>(StringComparer.Ordinal);
        var newDefaults = new Dictionary<string, ModuleInstance>(StringComparer.Ordinal);
        foreach (var slotted in PresetMath.WalkSlots(View(newDefinition)))
        {
            newDefaults[slotted.SlotPath] = slotted.Component;
            if (StackMath.IsControlType(slotted.Component.ModuleTypeId))
                newControls.Add(slotted.SlotPath);
        }

        var currentSlots = new List<PresetMath.SlottedComponent>(PresetMath.WalkSlots(device));
        var currentBySlot = new Dictionary<string, PresetMath.SlottedComponent>(StringComparer.Ordinal);
        var rememberedIds = new HashSet<Guid>();
        foreach (var slotted in currentSlots)
        {
            currentBySlot[slotted.SlotPath] = slotted;
            // Only component ids whose slot path survives are remembered. DanglingEndpoint treats
            // a param-port wire as dangling when its slot id is not in this set.
            if (newSlots.Contains(slotted.SlotPath))
                rememberedIds.Add(slotted.Component.Id);
        }

        // The device's live settings win when it has components; otherwise the stored state is used.
        var currentValues = device.Components.Count > 0
            ? PresetMath.CaptureValues(device)
            : device.RefState ?? new Dictionary<string, Dictionary<string, float>>();

        var lanes = new List<ModuleUpgradeLane>();
        var lanesBySlot = new Dictionary<string, List<ModuleUpgradeLane>>(StringComparer.Ordinal);
        // With no song, or no channel holding the device, no lanes and no wires are listed. The
        // plan's ChannelId is then Guid.Empty.
        if (channel != null)
        {
            var slotById = new Dictionary<Guid, string>();
            foreach (var slotted in currentSlots)
                slotById[slotted.Component.Id] = slotted.SlotPath;

            foreach (var lane in channel.AutomationLanes)
            {
                // Lanes not aimed at a module, or at a component outside this device, are not the
                // upgrade's concern and are skipped.
                if (lane.ModuleInstanceId is not { } moduleId) continue;
                if (!slotById.TryGetValue(moduleId, out var slotPath)) continue;
                // Lanes on slots that survive keep working, so only lanes on removed slots are
                // listed.
                if (newSlots.Contains(slotPath)) continue;

                var entry = new ModuleUpgradeLane(channel.Id, lane.Id, ChannelName(channel), slotPath, lane.ParamId);
                lanes.Add(entry);
                if (!lanesBySlot.TryGetValue(slotPath, out var forSlot))
                    lanesBySlot[slotPath] = forSlot = new List<ModuleUpgradeLane>();
                forSlot.Add(entry);
            }
        }

        // Wires into a port or slot the new definition no longer has are listed on the plan,
        // where the author can see what the change cost.
        var wires = new List<ModuleUpgradeWire>();
        var wiresByPort = new Dictionary<Guid, List<ModuleUpgradeWire>>();
        var newCustomPorts = new HashSet<Guid>();
        foreach (var customPort in newDefinition.CustomPorts)
            newCustomPorts.Add(ModuleIds.ForCustomPort(device.Id, customPort.Id));
        if (channel != null)
        {
            var nameById = new Dictionary<Guid, string>();
            foreach (var customPort in device.CustomPorts)
                nameById[customPort.Id] = string.IsNullOrWhiteSpace(customPort.Name) ? "(unnamed)" : customPort.Name;

            foreach (var wire in channel.Wires)
            {
                // A wire is reported once, by its first dangling end. The from end is checked
                // before the to end, so the port and label come from whichever end fails first.
                if (!DanglingEndpoint(wire, device.Id, newCustomPorts, rememberedIds, out var portId, out var fallback)) continue;
                var entry = new ModuleUpgradeWire(channel.Id, wire.Id, ChannelName(channel),
                    nameById.TryGetValue(portId, out var name) ? name : fallback);
                wires.Add(entry);
                if (!wiresByPort.TryGetValue(portId, out var forPort))
                    wiresByPort[portId] = forPort = new List<ModuleUpgradeWire>();
                forPort.Add(entry);
            }
        }

        // Settings: carried where the slot is still there, and lost where the slot is gone.
        var settings = new List<ModuleUpgradeSetting>();
        var settingsBySlot = new Dictionary<string, List<ModuleUpgradeSetting>>(StringComparer.Ordinal);
        var carried = 0;
        // The values are keyed by slot path, then param id. Every value in a surviving slot is
        // counted as carried; values in a removed slot are listed individually.
        foreach (var (slot, values) in currentValues)
        {
            var carry = newSlots.Contains(slot);
            foreach (var (paramId, value) in values)
            {
                if (carry)
                {
                    carried++;
                    continue;
                }

                var label = currentBySlot.TryGetValue(slot, out var old) && !string.IsNullOrWhiteSpace(old.Component.Name)
                    ? old.Component.Name
                    : slot;
                var setting = new ModuleUpgradeSetting(slot, paramId, value, label);
                settings.Add(setting);
                if (!settingsBySlot.TryGetValue(slot, out var forSlot))
                    settingsBySlot[slot] = forSlot = new List<ModuleUpgradeSetting>();
                forSlot.Add(setting);
            }
        }

        // The lost settings are ordered by "slot|param" ordinal comparison, so the list reads the
        // same on every run whatever order the dictionaries yield.
        settings.Sort((a, b) => string.CompareOrdinal(a.Slot + "|" + a.ParamId, b.Slot + "|" + b.ParamId));

        var lines = new List<ModuleUpgradeLine>();
        AppendPortLines(lines, oldSurface, newSurface, device, wiresByPort);
        AppendSlotLines(lines, oldSurface, newSurface, newSlots, newControls, newDefaults,
            currentBySlot, lanesBySlot, settingsBySlot);
        AppendShapeLines(lines, oldSurface, newSurface);
        if (carried > 0)
            lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Kept,
                $"{ModuleUpgradePlan.Plural(carried, "other setting")} carr{(carried == 1 ? "ies" : "y")} over by slot"));

        var installed = device.Ref;
        var from = installed?.Version ?? 0;
        return new ModuleUpgradePlan
        {
            ChannelId = channel?.Id ?? Guid.Empty,
            DeviceId = device.Id,
            ProductCode = installed?.ProductCode ?? "",
            Name = installed == null || string.IsNullOrWhiteSpace(installed.Name)
                ? (string.IsNullOrWhiteSpace(device.Name) ? newDefinition.Name ?? "" : device.Name)
                : installed.Name,
            AuthorName = installed?.AuthorName ?? "",
            FromVersion = from,
            ToVersion = toVersion > 0 ? toVersion : from + 1,
            Compatible = compatible,
            Changelog = string.IsNullOrWhiteSpace(changelog) ? null : changelog.Trim(),
            Lines = lines,
            Lanes = lanes,
            Wires = wires,
            Settings = settings,
            Carried = carried,
        };
    }

    /// <summary>
    /// The removals an upgrade would make: removing a custom port, or removing an exposed param
    /// (its value and its automation), plus how many songs on this machine use the module.
    /// </summary>
    public static List<string> RemovalWarnings(ModuleDefinition oldDefinition, ModuleDefinition newDefinition,
        IReadOnlyList<ModuleDefinition>? closure = null, int? songsAffected = null)
    {
        ArgumentNullException.ThrowIfNull(oldDefinition);
        ArgumentNullException.ThrowIfNull(newDefinition);

        // A single voice is enough here because only port ids and slot/param pairs are compared,
        // not the whole surface.
        var before = InterfaceHash.Surface(oldDefinition, closure, 1);
        var after = InterfaceHash.Surface(newDefinition, closure, 1);
        var ports = new HashSet<Guid>(after.Ports.Select(p => p.Id));
        var slotParams = new HashSet<string>(after.Params.Select(p => p.Slot + "|" + p.ParamId), StringComparer.Ordinal);

        var warnings = new List<string>();
        foreach (var port in before.Ports)
        {
            if (!ports.Contains(port.Id))
                warnings.Add($"Removes the custom port `{Named(port.Name)}` — every wire into it, in every song that already uses this module, stops landing.");
        }

        foreach (var param in before.Params)
        {
            if (!slotParams.Contains(param.Slot + "|" + param.ParamId))
                warnings.Add($"Removes the exposed param `{Named(param.Label)}` on `{param.Slot}` — its knob positions and any automation lane on it are lost when a song upgrades.");
        }

        // The songs line is added only when something is removed and the count is known and
        // positive. A null or zero count adds nothing.
        if (warnings.Count > 0 && songsAffected is > 0)
            warnings.Add($"{ModuleUpgradePlan.Plural(songsAffected.Value, "song")} on this machine {(songsAffected == 1 ? "uses" : "use")} it. Their owners keep the version they have until they choose to upgrade.");
        return warnings;
    }

    /// <summary>
    /// Every <see cref="PresetMath.WalkSlots"/> path a definition names, in walk order.
    /// </summary>
    public static List<string> SlotPaths(ModuleDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var paths = new List<string>();
        foreach (var slotted in PresetMath.WalkSlots(View(definition)))
            paths.Add(slotted.SlotPath);
        return paths;
    }

    /// <summary>The channel holding <paramref name="deviceId"/>, or null when none does.</summary>
    public static Channel? OwningChannel(Song? song, Guid deviceId)
    {
        if (song == null) return null;
        foreach (var channel in song.Channels)
        {
            foreach (var device in channel.Chain)
                if (Contains(device, deviceId)) return channel;
        }
        return null;
    }

    /// <summary>A definition seen as a device, so its slots can be walked.</summary>
    static ChainDevice View(ModuleDefinition definition)
        => new()
        {
            Id = definition.Id,
            Components = definition.Components,
            Wires = definition.Wires,
            SubDevices = definition.SubDevices,
            CustomPorts = definition.CustomPorts,
        };

    /// <summary>
    /// Whether <paramref name="deviceId"/> is this device or sits anywhere under it, in a
    /// component's chain or among its sub-devices.
    /// </summary>
    static bool Contains(ChainDevice device, Guid deviceId)
    {
        // A device matches itself, so a top-level chain device is found as well as a nested one.
        if (device.Id == deviceId) return true;
        foreach (var component in device.Components)
        {
            foreach (var nested in component.Chain)
                if (Contains(nested, deviceId)) return true;
        }
        foreach (var sub in device.SubDevices)
            if (Contains(sub, deviceId)) return true;
        return false;
    }

    /// <summary>
    /// Whether a wire into or out of the edited device names a port the new definition no longer
    /// has — a custom port it dropped, or a slot it dropped (their param ports) — and names it.
    /// </summary>
    static bool DanglingEndpoint(Wire wire, Guid deviceId, HashSet<Guid> survivingPorts,
        HashSet<Guid> survivingComponents, out Guid portId, out string label)
    {
        return Dangling(wire.FromModuleId, wire.FromPortId, deviceId, survivingPorts, survivingComponents, out portId, out label)
            || Dangling(wire.ToModuleId, wire.ToPortId, deviceId, survivingPorts, survivingComponents, out portId, out label);
    }

    static bool Dangling(Guid? moduleId, string? id, Guid deviceId, HashSet<Guid> survivingPorts,
        HashSet<Guid> survivingComponents, out Guid port, out string label)
    {
        port = Guid.Empty;
        label = "";
        // Only endpoints on this device count. An end with no module id, or with an empty port id,
        // never dangles.
        if (moduleId != deviceId || string.IsNullOrEmpty(id)) return false;
        if (ChainMath.TryParseCustomPortId(id, out var customPortId))
        {
            port = customPortId;
            label = "(removed port)";
            return !survivingPorts.Contains(customPortId);
        }

        if (ChainMath.TryParseParamPortId(id, out var slotId, out var paramId))
        {
            port = slotId;
            label = paramId;
            return !survivingComponents.Contains(slotId);
        }

        // A port id that is neither a custom port nor a param port is never reported.
        return false;
    }

    static string ChannelName(Channel channel)
    {
        if (!string.IsNullOrWhiteSpace(channel.CustomName)) return channel.CustomName;
        if (!string.IsNullOrWhiteSpace(channel.Name)) return channel.Name;
        return "this channel";
    }

    static string Named(string name) => string.IsNullOrWhiteSpace(name) ? "(unnamed)" : name;

    static string Number(float value)
        => value.ToString(Math.Abs(value - MathF.Round(value)) < 0.0001f ? "0.0" : "0.00",
            System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// "a", "a and b", "a, b and c" — the lines above are sentences, not log entries.
    /// </summary>
    internal static string JoinWithAnd(IReadOnlyList<string> parts)
    {
        if (parts.Count == 0) return "";
        if (parts.Count == 1) return parts[0];
        // For example, ["a","b","c"] gives "a, b and c". There is no comma before "and", and an
        // empty list gives an empty string.
        return string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1];
    }

    static void AppendPortLines(List<ModuleUpgradeLine> lines, ModuleInterface before, ModuleInterface after,
        ChainDevice device, Dictionary<Guid, List<ModuleUpgradeWire>> wiresByPort)
    {
        var afterIds = new HashSet<Guid>(after.Ports.Select(p => p.Id));
        var beforeIds = new HashSet<Guid>(before.Ports.Select(p => p.Id));
        foreach (var port in before.Ports)
        {
            if (afterIds.Contains(port.Id)) continue;
            var id = ModuleIds.ForCustomPort(device.Id, port.Id);
            // This key is built the same way as the ids in newCustomPorts. The wire list is keyed
            // by the port id parsed from the wire, so the two must agree for the count to be
            // found.
            var dropped = wiresByPort.TryGetValue(id, out var wires) ? wires.Count : 0;
            lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Loss,
                $"removed port `{Named(port.Name)}`" + (dropped > 0
                    ? $" — {ModuleUpgradePlan.Plural(dropped, "wire")} on {wires![0].ChannelName} will be dropped"
                    : " — nothing in this song was wired to it")));
        }

        foreach (var port in after.Ports)
        {
            if (!beforeIds.Contains(port.Id))
                lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Gain, $"added port `{Named(port.Name)}` ({port.Kind})"));
        }
    }

    static void AppendSlotLines(List<ModuleUpgradeLine> lines, ModuleInterface before, ModuleInterface after,
        HashSet<string> newSlots, HashSet<string> newControls,
        Dictionary<string, ModuleInstance> newDefaults, Dictionary<string, PresetMath.SlottedComponent> currentBySlot,
        Dictionary<string, List<ModuleUpgradeLane>> lanesBySlot, Dictionary<string, List<ModuleUpgradeSetting>> settingsBySlot)
    {
        var beforeParams = new Dictionary<string, InterfaceParam>(StringComparer.Ordinal);
        // Keyed by slot alone, so when a slot exposes several params, the last one listed supplies
        // the heading.
        foreach (var param in before.Params) beforeParams[param.Slot] = param;
        var beforeSlots = new HashSet<string>(before.Slots, StringComparer.Ordinal);

        foreach (var slot in before.Slots)
        {
            if (newSlots.Contains(slot)) continue;
            var isParam = beforeParams.TryGetValue(slot, out var was);
            // A removed param is headed by its label. A plain slot is headed by its current
            // component name, falling back to the slot path.
            var heading = isParam
                ? Named(was!.Label)
                : currentBySlot.TryGetValue(slot, out var formerly) && !string.IsNullOrWhiteSpace(formerly.Component.Name)
                    ? formerly.Component.Name
                    : slot;
            var consequences = new List<string>();
            if (settingsBySlot.TryGetValue(slot, out var values))
                consequences.Add(values.Count == 1
                    ? $"your setting {Number(values[0].Value)} will be lost"
                    : $"your {ModuleUpgradePlan.Plural(values.Count, "setting")} will be lost");
            if (lanesBySlot.TryGetValue(slot, out var automated))
                consequences.Add($"{ModuleUpgradePlan.Plural(automated.Count, "automation lane")} on {automated[0].ChannelName} will be dropped");
            lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Loss,
                (isParam ? $"removed param `{heading}` on `{slot}`" : $"removed `{heading}`")
                + (consequences.Count > 0 ? " — " + JoinWithAnd(consequences) : "")));
        }

        foreach (var slot in after.Slots)
        {
            if (beforeSlots.Contains(slot)) continue;
            // Only slots of a control type are described as params. Any other new slot is reported
            // by its path alone.
            if (newControls.Contains(slot))
            {
                var name = slot;
                var detail = "";
                if (newDefaults.TryGetValue(slot, out var control))
                {
                    name = string.IsNullOrWhiteSpace(control.Name) ? slot : control.Name;
                    // A default is shown only when the control defines a "value" param.
                    if (control.Params.TryGetValue("value", out var value))
                        detail = $" (default {Number(value)})";
                }
                lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Gain, $"added param `{name}` on `{slot}`{detail}"));
            }
            else
                lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Gain, $"added `{slot}`"));
        }

        // A changed range keeps the value a song may already be set to — carried, but worth a line.
        var afterParams = new Dictionary<string, InterfaceParam>(StringComparer.Ordinal);
        // Unlike the map above, this one is keyed by slot and param together. A range change is
        // matched per param, never per slot.
        foreach (var param in after.Params) afterParams[param.Slot + "|" + param.ParamId] = param;
        foreach (var param in before.Params)
        {
            // Params that were removed are already reported as losses. Only params present on both
            // sides with a different range get a line here.
            if (!afterParams.TryGetValue(param.Slot + "|" + param.ParamId, out var now) || param.Range == now.Range) continue;
            lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Gain,
                $"`{Named(now.Label)}` on `{param.Slot}` now runs {now.Range} (was {param.Range}) — your value carries over unchanged"));
        }
    }

    static void AppendShapeLines(List<ModuleUpgradeLine> lines, ModuleInterface before, ModuleInterface after)
    {
        // Any kind other than Effect is described as an instrument.
        if (before.Kind != after.Kind)
            lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Loss, $"it is now {(after.Kind == ChainDeviceKind.Effect ? "an effect" : "an instrument")} — the channel's default wiring around it changes"));
        if (before.PatternEditor != after.PatternEditor)
            lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Gain, $"pattern clips now open in the {after.PatternEditor} editor"));
        if (before.MaxVoices != after.MaxVoices)
            lines.Add(new ModuleUpgradeLine(ModuleUpgradeMark.Gain, $"voices {before.MaxVoices} → {after.MaxVoices}"));
    }
}
