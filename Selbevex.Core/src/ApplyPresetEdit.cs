namespace Selbevex.Core;

/// <summary>
/// Fills a Ref device's value slots from a preset. Reversible: `Apply` snapshots
/// every touched param, restoring a slot's body first (which restores the device's
/// own widget values).
/// </summary>
public sealed class ApplyPresetEdit(Guid channelId, Guid deviceId, Preset preset, ModuleDefinition? source = null) : IEdit
{
    /// <summary>The definition to resolve source-tree paths against. Passed
    /// explicitly when the device leads a chain on its channel but its library
    /// ref lives on a component behind it (`let`'s dry path).</summary>
    public ModuleDefinition? Source { get; } = source;

    public Guid ChannelId { get; } = channelId;
    public Guid DeviceId { get; } = deviceId;
    public Preset Preset { get; } = preset ?? throw new ArgumentNullException(nameof(preset));

    public string Description => $"apply preset \"{Preset.Name}\"";

    private Preset? previousRefPreset;
    private readonly List<(Guid Owner, Guid Component, string ParamId, float? Previous, float Next)> changes = [];
    private readonly List<(ModuleInstance Component, PresetComponentState State)> states = [];

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        ChainDevice device = EditTargets.RequireDevice(channel, DeviceId);
        // Cleared so a redo re-captures against the current state.
        changes.Clear();
        states.Clear();
        // Restored on Revert even when the device has no Ref, in which case it is left unchanged
        // here.
        previousRefPreset = device.RefPreset;
        // The preset itself travels with the device, so the body the
        // instrument view reads — `load`, the file — replays it (the
        // `let` slots ride along; opening a file re-applies nothing).
        if (device.Ref != null)
            device.RefPreset = Preset.ComponentState.Count > 0 ? SongSerializer.DeepClone(Preset) : null;

        // The body the slot paths resolve against: the driving Ref's source,
        // override applied (the caller's hint when the chain there stands on
        // an ancestor's behalf).
        ModuleDefinition? source = Source
            ?? (device.SourceDefinitionId is Guid sourceId
                ? song.ModuleDefinitions.Find(d => d.Id == sourceId) : null);
        Dictionary<string, PresetComponentState> definitionStates = PresetMath.DefinitionComponentStates(source);

        foreach (PresetMath.SlottedComponent slot in PresetMath.WalkSlots(device))
        {
            // Captured before the preset or definition state is applied, so Revert can restore the
            // slot's body.
            states.Add((slot.Component, PresetComponentState.Capture(slot.Component)));
            if (Preset.ComponentState.TryGetValue(slot.SlotPath, out PresetComponentState presetState))
                presetState.Apply(slot.Component);
            else
                // This preset never stored the slot — restore it to its
                // source definition's value so that pasting over a stamped
                // plugin actually replaces it instead of stranding it.
                PresetMath.RestoreDefinitionState(slot, definitionStates);
            if (!Preset.Values.TryGetValue(slot.SlotPath, out Dictionary<string, float>? values)) continue;
            foreach (KeyValuePair<string, float> value in values)
            {
                // Count params are never written here, so applying a preset cannot change a
                // module's port count.
                if (PortUnits.IsCountParam(value.Key)) continue;
                // null marks a param that did not exist; Revert removes it instead of writing a
                // value.
                float? previous = slot.Component.Params.TryGetValue(value.Key, out float current) ? current : null;
                changes.Add((slot.Owner.Id, slot.Component.Id, value.Key, previous, value.Value));
            }
        }

        // Writes happen only after the walk, re-resolved by owner and component id.
        foreach (var change in changes)
            EditTargets.RequireModule(channel, change.Owner, change.Component).Params[change.ParamId] = change.Next;
    }

    public void Revert(Song song)
    {
        // Bodies are restored first, then the param writes below, so recorded previous values win
        // where both touch a param.
        foreach ((ModuleInstance component, PresetComponentState state) in states)
            state.Apply(component);
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        EditTargets.RequireDevice(channel, DeviceId).RefPreset = previousRefPreset;
        foreach (var change in changes)
        {
            ModuleInstance component = EditTargets.RequireModule(channel, change.Owner, change.Component);
            if (change.Previous.HasValue) component.Params[change.ParamId] = change.Previous.Value;
            else component.Params.Remove(change.ParamId);
        }
    }
}
