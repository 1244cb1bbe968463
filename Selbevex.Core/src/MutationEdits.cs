namespace Selbevex.Core;

/// <summary>One buffered change to a <see cref="Song"/>.
///
/// Every edit must know how to undo itself. Edits are applied in order on commit;
/// <see cref="Revert"/> runs in reverse, so a group that returns partway through
/// (a live engine's edits run as they are added) rolls back to a clean state.</summary>
public interface IEdit
{
    string Description { get; }

    void Apply(Song song);

    void Revert(Song song);

    /// <summary>Folds <paramref name="next"/> into this edit when both describe the
    /// same ongoing gesture; returns false when they stay separate steps.</summary>
    public bool TryCoalesceWith(IEdit next)
    {
        // By default an edit never merges, so each one is its own undo step.
        return false;
    }
}

internal static class EditTargets
{
    /// <summary>
    /// Each Require helper throws instead of returning null, so an edit that has lost its target
    /// stops at once, before it changes anything more.
    /// </summary>
    internal static Channel RequireChannel(Song song, Guid channelId) =>
        song.Channels.Find(c => c.Id == channelId)
        ?? throw new InvalidOperationException($"Edit target channel {channelId} not found in song.");

    internal static LoopClip RequireClip(Channel channel, Guid clipId) =>
        channel.Clips.Find(c => c.Id == clipId)
        ?? throw new InvalidOperationException($"Edit target clip {clipId} not found on channel {channel.Id}.");

    internal static Pattern RequirePattern(Song song, Guid patternId) =>
        song.Patterns.Find(p => p.Id == patternId)
        ?? throw new InvalidOperationException($"Edit target pattern {patternId} not found in song.");

    internal static Note RequireNote(Pattern pattern, Guid noteId) =>
        pattern.Notes.Find(n => n.Id == noteId)
        ?? throw new InvalidOperationException($"Edit target note {noteId} not found in pattern {pattern.Id}.");

    internal static ChainDevice RequireDevice(Channel channel, Guid deviceId) =>
        ChainMath.DeviceById(channel.Chain, deviceId)
        ?? throw new InvalidOperationException($"Edit target device {deviceId} not found on channel {channel.Id}.");

    /// <summary>
    /// A null device id means the channel's own graph. Any other value must name a device in the
    /// channel chain, or RequireDevice throws.
    /// </summary>
    internal static List<ModuleInstance> GraphModules(Channel channel, Guid? deviceId) =>
        deviceId is { } id ? RequireDevice(channel, id).Components : channel.Modules;

    internal static List<Wire> GraphWires(Channel channel, Guid? deviceId) =>
        deviceId is { } id ? RequireDevice(channel, id).Wires : channel.Wires;

    internal static Wire RequireWire(Channel channel, Guid wireId) =>
        RequireWire(channel, null, wireId);

    internal static Wire RequireWire(Channel channel, Guid? deviceId, Guid wireId) =>
        GraphWires(channel, deviceId).Find(w => w.Id == wireId)
        ?? throw new InvalidOperationException($"Edit target wire {wireId} not found on channel {channel.Id} (device {deviceId?.ToString() ?? "-"}).");

    internal static ModuleInstance RequireModule(Channel channel, Guid moduleId) =>
        RequireModule(channel, null, moduleId);

    internal static ModuleInstance RequireModule(Channel channel, Guid? deviceId, Guid moduleId) =>
        GraphModules(channel, deviceId).Find(m => m.Id == moduleId)
        ?? throw new InvalidOperationException($"Edit target module {moduleId} not found on channel {channel.Id} (device {deviceId?.ToString() ?? "-"}).");

    internal static ModuleDefinition RequireDefinition(Song song, Guid definitionId) =>
        song.ModuleDefinitions.Find(d => d.Id == definitionId)
        ?? throw new InvalidOperationException($"Edit target module definition {definitionId} not found in song.");

    internal static ModuleInstance RequireDefinitionComponent(ModuleDefinition definition, Guid componentId) =>
        definition.Components.Find(c => c.Id == componentId)
        ?? throw new InvalidOperationException($"Edit target component {componentId} not found in definition {definition.Id}.");
}

/// <summary>A normal-route Pack Loop insert: the clip lands on the chosen
/// instrument's BusLikes clip line with its song metadata, plus the definitions
/// its sampler needs to play from the bundled audio. Revert removes the host,
/// the clip and the definitions, in reverse order, so a crash path rolls back
/// to the song the user had before.</summary>
public sealed class ImportPackLoopEdit : IEdit
{
    /// <summary>The Loop Folder channel host above the instrument, or null when
    /// an existing folder line is targeted instead.</summary>
    public Channel? Folder { get; init; }

    public Channel? Instrument { get; init; }

    /// <summary>A Pattern to file inside the Instrument's bank, clip attached,
    /// or null when Clip already points at one.</summary>
    public Pattern? Pattern { get; init; }

    public Guid ClipChannelId { get; init; }

    /// <summary>
    /// These lists start empty, so an insert that needs no extra definitions, fonts or content adds
    /// nothing and removes nothing.
    /// </summary>
    public List<ModuleDefinition> Definitions { get; init; } = new();
    public List<SoundFontEntry> SoundFonts { get; init; } = new();
    public List<ContentRef> Content { get; init; } = new();
    public LoopClip Clip { get; init; } = new();

    public string Description => "place pack loop";

    public void Apply(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        if (Folder is not null) song.Channels.Add(Folder);
        if (Instrument is not null) song.Channels.Add(Instrument);
        // The channel tree order is only repaired when a channel was actually added, so an insert
        // on an existing folder line leaves the ordering untouched.
        if (Folder is not null || Instrument is not null) ChannelTreeMath.RepairOrder(song);
        song.ModuleDefinitions.AddRange(Definitions);
        song.SoundFonts.AddRange(SoundFonts);
        song.Content.AddRange(Content);
        if (Pattern is not null) song.Patterns.Add(Pattern);
        // Channels are added before this lookup, so ClipChannelId may point at the new Folder or
        // Instrument added just above. The throw happens after the earlier lists have been
        // changed, so the group's revert must undo them.
        Channel channel = EditTargets.RequireChannel(song, ClipChannelId);
        channel.Clips.Add(Clip);
        // The clip has to be on the channel before its pattern is filed into that channel's bank.
        if (Clip.PatternId is { } patternId) PatternBank.File(channel, patternId);
    }

    public void Revert(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        Channel channel = EditTargets.RequireChannel(song, ClipChannelId);
        // The clip comes off first so nothing still refers to the definitions, content or channels
        // that are removed below. This is the reverse of Apply.
        channel.Clips.Remove(EditTargets.RequireClip(channel, Clip.Id));
        // Removal is by id instead of by reference, so it still works if an equal-id copy took the
        // original's place.
        if (Pattern is not null) song.Patterns.RemoveAll(p => p.Id == Pattern.Id);
        if (Pattern is not null) PatternBank.Unfile(channel, Pattern.Id);
        foreach (ContentRef reference in Content)
            song.Content.RemoveAll(c => c.ItemId == reference.ItemId);
        foreach (SoundFontEntry font in SoundFonts)
            song.SoundFonts.RemoveAll(f => f.Id == font.Id);
        foreach (ModuleDefinition definition in Definitions)
            song.ModuleDefinitions.RemoveAll(d => d.Id == definition.Id);
        // Channels are removed last, in the opposite order to Apply, and then the tree order is
        // repaired once.
        if (Instrument is not null) song.Channels.RemoveAll(c => c.Id == Instrument.Id);
        if (Folder is not null) song.Channels.RemoveAll(c => c.Id == Folder.Id);
        if (Folder is not null || Instrument is not null) ChannelTreeMath.RepairOrder(song);
    }
}

/// <summary>Add a module instance to a channel's graph, along with any wires
/// that come with it (paste newly creates a module and connects it to the
/// selection in one action).</summary>
public sealed class AddComponentEdit : IEdit
{
    public AddComponentEdit(Guid channelId, ModuleInstance component, List<Wire>? wires = null, Guid? deviceId = null)
    {
        ArgumentNullException.ThrowIfNull(component);
        ChannelId = channelId;
        Component = component;
        // A null list becomes an empty one, so Apply and Revert never need a null check.
        Wires = wires ?? new List<Wire>();
        DeviceId = deviceId;
    }

    public Guid ChannelId { get; }

    /// <summary>When set, the component lives in that chain device's graph.</summary>
    public Guid? DeviceId { get; }
    public ModuleInstance Component { get; }
    public List<Wire> Wires { get; }

    public string Description => "add component";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        EditTargets.GraphModules(channel, DeviceId).Add(Component);
        // The wires are added after the component, because they may connect to it.
        EditTargets.GraphWires(channel, DeviceId).AddRange(Wires);
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // Wires come off before the module so no wire is left pointing at a module that has been
        // removed. RequireWire throws if a wire is already gone.
        foreach (Wire wire in Wires)
            EditTargets.GraphWires(channel, DeviceId).Remove(EditTargets.RequireWire(channel, DeviceId, wire.Id));
        EditTargets.GraphModules(channel, DeviceId).Remove(EditTargets.RequireModule(channel, DeviceId, Component.Id));
    }
}

/// <summary>Delete a module instance and every wire attached to it, together.
/// Revert puts them back in their original list positions, so a crash path
/// leaves the song as it was (module *function* is the module's own
/// IModuleSnapshot state, which this record doesn't own: editing that is a
/// different edit kind, added in mutation.md's module-function increment).</summary>
public sealed class DeleteComponentEdit : IEdit
{
    public DeleteComponentEdit(Guid channelId, Guid moduleId, Guid? deviceId = null)
    {
        ChannelId = channelId;
        ModuleId = moduleId;
        DeviceId = deviceId;
    }

    public Guid ChannelId { get; }

    /// <summary>When set, the component lives in that chain device's graph.</summary>
    public Guid? DeviceId { get; }
    public Guid ModuleId { get; }

    private int moduleIndex;
    private ModuleInstance? module;
    private readonly List<(int Index, Wire Value)> removedWires = new();

    public string Description => "delete component";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        List<ModuleInstance> modules = EditTargets.GraphModules(channel, DeviceId);
        List<Wire> wires = EditTargets.GraphWires(channel, DeviceId);
        module = EditTargets.RequireModule(channel, DeviceId, ModuleId);
        // IndexOf is taken before any removal. Removing wires never changes the module list, so
        // this index is still valid for the RemoveAt below and for the Insert in Revert.
        moduleIndex = modules.IndexOf(module);

        // Clearing the list lets a redo after an undo record the wires fresh instead of keeping
        // entries from the last Apply.
        removedWires.Clear();
        // The loop runs downward so that RemoveAt never shifts an index it still has to visit.
        // This also records removedWires in descending order, and Revert relies on that order.
        for (int i = wires.Count - 1; i >= 0; i--)
        {
            Wire wire = wires[i];
            if (wire.FromModuleId == ModuleId || wire.ToModuleId == ModuleId)
            {
                removedWires.Add((i, wire));
                wires.RemoveAt(i);
            }
        }
        modules.RemoveAt(moduleIndex);
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // The module goes back before its wires. Its stored index is only correct because every
        // later edit has already been reverted, so the list is the same as it was after Apply.
        EditTargets.GraphModules(channel, DeviceId).Insert(moduleIndex, module!);
        List<Wire> wires = EditTargets.GraphWires(channel, DeviceId);
        // Re-insert in ascending index order (they were removed with RemoveAt
        // descending, so each original index still addresses the right gap).
        for (int i = removedWires.Count - 1; i >= 0; i--)
            wires.Insert(removedWires[i].Index, removedWires[i].Value);
    }
}

/// <summary>Move a module instance's editor position on its channel's graph
/// canvas. Drags coalesce: consecutive move edits for the same module fold
/// into one undo step, the first one's FromX/Y kept, the last one's ToX/Y.</summary>
public sealed class MoveComponentEdit : IEdit
{
    public MoveComponentEdit(Guid channelId, Guid moduleId, float fromX, float fromY, float toX, float toY, Guid? deviceId = null)
    {
        ChannelId = channelId;
        ModuleId = moduleId;
        FromX = fromX;
        FromY = fromY;
        ToX = toX;
        ToY = toY;
        DeviceId = deviceId;
    }

    public Guid ChannelId { get; }

    /// <summary>When set, the component lives in that chain device's graph.</summary>
    public Guid? DeviceId { get; }
    public Guid ModuleId { get; }
    public float FromX { get; }
    public float FromY { get; }
    public float ToX { get; private set; }
    public float ToY { get; private set; }

    public string Description => "move component";

    public void Apply(Song song)
    {
        ModuleInstance module = EditTargets.RequireModule(EditTargets.RequireChannel(song, ChannelId), DeviceId, ModuleId);
        module.EditorX = ToX;
        module.EditorY = ToY;
    }

    public void Revert(Song song)
    {
        ModuleInstance module = EditTargets.RequireModule(EditTargets.RequireChannel(song, ChannelId), DeviceId, ModuleId);
        module.EditorX = FromX;
        module.EditorY = FromY;
    }

    public bool TryCoalesceWith(IEdit next)
    {
        // Drags only fold together when channel, device and module all match; moving a different
        // module starts a new undo step. FromX and FromY stay from the first edit and only the
        // target moves forward.
        if (next is MoveComponentEdit moveEdit && moveEdit.ChannelId == ChannelId && moveEdit.DeviceId == DeviceId && moveEdit.ModuleId == ModuleId)
        {
            ToX = moveEdit.ToX;
            ToY = moveEdit.ToY;
            return true;
        }
        return false;
    }
}

/// <summary>Move a device's I/O bank marker on the rack graph.</summary>
public sealed class MoveBankEdit : IEdit
{
    public MoveBankEdit(Guid channelId, Guid? deviceId, bool isInput, float fromX, float fromY, float toX, float toY)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
        IsInput = isInput;
        FromX = fromX;
        FromY = fromY;
        ToX = toX;
        ToY = toY;
    }

    public Guid ChannelId { get; }

    public Guid? DeviceId { get; }

    public bool IsInput { get; }

    public float FromX { get; }

    public float FromY { get; }

    public float ToX { get; private set; }

    public float ToY { get; private set; }

    public string Description { get { return this.IsInput ? "move input bank" : "move output bank"; } }

    public void Apply(Song song)
    {
        this.Write(song, this.ToX, this.ToY);
    }

    public void Revert(Song song)
    {
        this.Write(song, this.FromX, this.FromY);
    }

    public bool TryCoalesceWith(IEdit next)
    {
        // Input and output markers of the same device coalesce separately, because IsInput is part
        // of the match.
        if (next is MoveBankEdit moveEdit && moveEdit.ChannelId == this.ChannelId && moveEdit.DeviceId == this.DeviceId && moveEdit.IsInput == this.IsInput)
        {
            this.ToX = moveEdit.ToX;
            this.ToY = moveEdit.ToY;
            return true;
        }
        return false;
    }

    private void Write(Song song, float x, float y)
    {
        // With no device there is no bank marker to move. Apply and Revert then do nothing, but
        // the edit still counts as a step.
        if (!this.DeviceId.HasValue) return;
        ChainDevice device = EditTargets.RequireDevice(EditTargets.RequireChannel(song, this.ChannelId), this.DeviceId.Value);
        if (this.IsInput)
        {
            device.BankInX = x;
            device.BankInY = y;
            return;
        }
        device.BankOutX = x;
        device.BankOutY = y;
    }
}

/// <summary>Rearrange every component's editor position on a graph tab in
/// one undoable step (paper "Clean up"). Revert restores the positions the
/// components had when the edit was built - nothing else on the channel
/// moves, so affordances hidden under a column stay findable.</summary>
public sealed class CleanUpLayoutEdit : IEdit
{
    private readonly List<(Guid Id, float FromX, float FromY, float ToX, float ToY)> moves;

    public CleanUpLayoutEdit(Guid channelId,
        IReadOnlyList<ModuleInstance> components,
        IReadOnlyDictionary<Guid, System.Numerics.Vector2> positions,
        Guid? deviceId = null)
    {
        System.ArgumentNullException.ThrowIfNull(components);
        System.ArgumentNullException.ThrowIfNull(positions);
        this.ChannelId = channelId;
        this.DeviceId = deviceId;
        // The positions are captured when the edit is built, not when it is applied. Components
        // with no entry in positions are left out and never move.
        this.moves = new List<(Guid, float, float, float, float)>(components.Count);
        foreach (ModuleInstance module in components)
        {
            if (positions.TryGetValue(module.Id, out System.Numerics.Vector2 to))
                this.moves.Add((module.Id, module.EditorX, module.EditorY, to.X, to.Y));
        }
    }

    public Guid ChannelId { get; }

    public Guid? DeviceId { get; }

    /// <summary>True when at least one component would actually move.</summary>
    public bool HasMoves
    {
        get
        {
            foreach ((_, float fx, float fy, float tx, float ty) in this.moves)
            {
                // A change of 0.5 or less on both axes counts as no move. For example, going from
                // 10.0 to 10.4 is not a move, but going to 10.6 is.
                if (System.MathF.Abs(fx - tx) > 0.5f || System.MathF.Abs(fy - ty) > 0.5f) return true;
            }
            return false;
        }
    }

    public string Description => "clean up layout";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, this.ChannelId);
        foreach ((Guid id, _, _, float x, float y) in this.moves)
        {
            ModuleInstance module = EditTargets.RequireModule(channel, this.DeviceId, id);
            module.EditorX = x;
            module.EditorY = y;
        }
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, this.ChannelId);
        foreach ((Guid id, float fx, float fy, _, _) in this.moves)
        {
            ModuleInstance module = EditTargets.RequireModule(channel, this.DeviceId, id);
            module.EditorX = fx;
            module.EditorY = fy;
        }
    }
}

/// <summary>Add a wire to a graph.</summary>
public sealed class AddWireEdit : IEdit
{
    public AddWireEdit(Guid channelId, Wire wire, Guid? deviceId = null)
    {
        ArgumentNullException.ThrowIfNull(wire);
        ChannelId = channelId;
        Wire = wire;
        DeviceId = deviceId;
    }

    public Guid ChannelId { get; }

    /// <summary>When set, the wire lives in that chain device's graph.</summary>
    public Guid? DeviceId { get; }

    public Wire Wire { get; }

    public string Description => "add wire";

    public void Apply(Song song)
    {
        EditTargets.GraphWires(EditTargets.RequireChannel(song, ChannelId), DeviceId).Add(Wire);
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        EditTargets.GraphWires(channel, DeviceId).Remove(EditTargets.RequireWire(channel, DeviceId, Wire.Id));
    }
}

/// <summary>Delete a single wire from a graph. Revert restores it at its
/// original list position, so a crash path leaves the song as it was.</summary>
public sealed class DeleteWireEdit : IEdit
{
    public DeleteWireEdit(Guid channelId, Guid wireId, Guid? deviceId = null)
    {
        ChannelId = channelId;
        WireId = wireId;
        DeviceId = deviceId;
    }

    public Guid ChannelId { get; }

    /// <summary>When set, the wire lives in that chain device's graph.</summary>
    public Guid? DeviceId { get; }
    public Guid WireId { get; }

    private int wireIndex;
    private Wire? wire;

    public string Description => "delete wire";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        List<Wire> wires = EditTargets.GraphWires(channel, DeviceId);
        wire = EditTargets.RequireWire(channel, DeviceId, WireId);
        // The index is saved so Revert can put the wire back at the same position. This only works
        // if edits are undone in reverse order.
        wireIndex = wires.IndexOf(wire);
        wires.RemoveAt(wireIndex);
    }

    public void Revert(Song song)
    {
        // The wire field is set only by Apply, so Revert must never run on an edit that was not
        // applied.
        EditTargets.GraphWires(EditTargets.RequireChannel(song, ChannelId), DeviceId).Insert(wireIndex, wire!);
    }
}

/// <summary>Scale wire min/max, percentages. Dragging either handle of the
/// teardrop scaler emits one of these per update (Fraction computed live by
/// the push-gesture); drags coalesce by updating ToMin/ToMax on the
/// commit-time edit instead of queueing one per frame.</summary>
public sealed class SetWireScaleEdit : IEdit
{
    public SetWireScaleEdit(Guid channelId, Guid wireId, float? fromMin, float? fromMax, float? toMin, float? toMax, Guid? deviceId = null)
    {
        ChannelId = channelId;
        WireId = wireId;
        FromMin = fromMin;
        FromMax = fromMax;
        ToMin = toMin;
        ToMax = toMax;
        DeviceId = deviceId;
    }

    public Guid ChannelId { get; }

    /// <summary>When set, the wire lives in that chain device's graph.</summary>
    public Guid? DeviceId { get; }
    public Guid WireId { get; }
    public float? FromMin { get; }
    public float? FromMax { get; }
    public float? ToMin { get; private set; }
    public float? ToMax { get; private set; }

    public string Description => "set wire scaler";

    public void Apply(Song song)
    {
        Wire wire = EditTargets.RequireWire(EditTargets.RequireChannel(song, ChannelId), DeviceId, WireId);
        // ToMin and ToMax are nullable. Writing null clears that side of the wire's scale.
        wire.ScaleMin = ToMin;
        wire.ScaleMax = ToMax;
    }

    public void Revert(Song song)
    {
        Wire wire = EditTargets.RequireWire(EditTargets.RequireChannel(song, ChannelId), DeviceId, WireId);
        wire.ScaleMin = FromMin;
        wire.ScaleMax = FromMax;
    }

    public bool TryCoalesceWith(IEdit next)
    {
        // Null minimum and maximum values are copied as they are, so a drag can end with a scale
        // cleared as well as set.
        if (next is SetWireScaleEdit scaleEdit && scaleEdit.ChannelId == ChannelId && scaleEdit.DeviceId == DeviceId && scaleEdit.WireId == WireId)
        {
            ToMin = scaleEdit.ToMin;
            ToMax = scaleEdit.ToMax;
            return true;
        }
        return false;
    }
}

/// <summary>Save-as-module crash mark (paper "module menu": Save): the
/// selection's boundary wires became two new BridgeModule components around
/// a subgraph moved into a clone definition. Apply adds the definition;
/// Revert removes it, so a mid-build failure leaves the song as it was.</summary>
public sealed class AddModuleDefinitionEdit : IEdit
{
    public AddModuleDefinitionEdit(ModuleDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        Definition = definition;
    }

    public ModuleDefinition Definition { get; }

    public string Description => "save module";

    public void Apply(Song song)
    {
        // There is no duplicate-id check here. Revert takes off only the first match by id.
        song.ModuleDefinitions.Add(Definition);
    }

    public void Revert(Song song)
    {
        ModuleDefinition definition = song.ModuleDefinitions.Find(d => d.Id == Definition.Id)
            ?? throw new InvalidOperationException($"Edit target definition {Definition.Id} not found in song.");
        song.ModuleDefinitions.Remove(definition);
    }
}

/// <summary>Save-as-module revision: an existing definition and the same id
/// with the built subgraph. Revert puts the original back.</summary>
public sealed class ReplaceModuleDefinitionEdit : IEdit
{
    public ReplaceModuleDefinitionEdit(ModuleDefinition from, ModuleDefinition to)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        // Both sides must share one id, because Swap finds the current entry by id and replaces it
        // in place. That keeps the definition's position in the list.
        if (from.Id != to.Id)
            throw new ArgumentException("Replace targets one definition id; got " + from.Id + " -> " + to.Id);
        From = from;
        To = to;
    }

    public ModuleDefinition From { get; }

    public ModuleDefinition To { get; }

    public string Description => "save module";

    public void Apply(Song song)
    {
        Swap(song, From, To);
    }

    public void Revert(Song song)
    {
        Swap(song, To, From);
    }

    private static void Swap(Song song, ModuleDefinition expect, ModuleDefinition replacement)
    {
        // This checks only that the id exists, not that the stored object is expect.
        int index = song.ModuleDefinitions.FindIndex(d => d.Id == expect.Id);
        if (index < 0)
            throw new InvalidOperationException($"Edit target definition {expect.Id} not found in song.");
        // The entry is replaced in place instead of removed and added again, so the list order and
        // the other definitions' indices stay the same.
        song.ModuleDefinitions[index] = replacement;
    }
}
