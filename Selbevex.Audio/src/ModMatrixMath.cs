using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The mod matrix of a synth module. A row is a <c>mod.amount</c> named
/// "<c>source &gt; destination</c>": it reads a source (an LFO, envelope or macro, or the note's
/// velocity or key) and adds its output, times its <c>depth</c>, wherever the destination knob
/// drives, over the span the knob's own wires cover — so depth 1 moves a target across the
/// knob's whole range. A preset keeps its rows as <see cref="Preset.Modulation"/> (the row
/// depths travel in its values).
/// </summary>
public static class ModMatrixMath
{
    public const string Separator = " > ";
    public const string VelocityLabel = "Velocity";
    public const string KeyTrackLabel = "Key Track";

    /// <summary>A modulation source: a component's output (null for the note's own port), read over Min..Max when given.</summary>
    public sealed record Source(string Label, Guid? ComponentId, string Port, float? Min = null, float? Max = null);

    /// <summary>One row: its source's label, the knob it modulates (null when gone) and its amount unit.</summary>
    public sealed record Row(string SourceLabel, ModuleInstance? Destination, ModuleInstance Amount);

    private static readonly HashSet<string> SourceTypes = new(StringComparer.Ordinal)
        { "mod.lfo", "env.adsr", "ctl.macro", "mod.drift", "mod.follower" };

    /// <summary>The sources a module offers: velocity, key track (pitch over ±1), then each LFO, envelope, macro, drift and follower.</summary>
    public static List<Source> Sources(IReadOnlyList<ModuleInstance> components)
    {
        var sources = new List<Source>
        {
            new(VelocityLabel, null, ChainMath.NotesVelocityPort),
            new(KeyTrackLabel, null, ChainMath.NotesPitchPort, -1f, 1f),
        };
        foreach (var component in components)
            if (SourceTypes.Contains(component.ModuleTypeId) && !component.Name.Contains(Separator, StringComparison.Ordinal))
                sources.Add(new Source(component.Name, component.Id, "out"));
        return sources;
    }

    /// <summary>
    /// Adds a row from <paramref name="source"/> to what <paramref name="destination"/> drives
    /// (its <paramref name="port"/> output, or every output when null) at <paramref name="depth"/>.
    /// Null when the destination drives nothing.
    /// </summary>
    public static ModuleInstance? Attach(List<ModuleInstance> components, List<Wire> wires, Source source,
        ModuleInstance destination, string? port, float depth)
    {
        var targets = wires.Where(w => w.FromModuleId == destination.Id && (port is null || w.FromPortId == port)).ToList();
        if (targets.Count == 0) return null;
        var amount = new ModuleInstance
        {
            ModuleTypeId = "mod.amount", Name = source.Label + Separator + destination.Name,
            EditorX = destination.EditorX + 160f, EditorY = destination.EditorY + 40f, Params = { ["depth"] = depth },
        };
        components.Add(amount);
        wires.Add(new Wire
        {
            FromModuleId = source.ComponentId, FromPortId = source.Port, ToModuleId = amount.Id, ToPortId = "source",
            ScaleMin = source.Min, ScaleMax = source.Max,
        });
        foreach (var target in targets)
        {
            var span = target.ScaleMin is { } lo && target.ScaleMax is { } hi ? hi - lo : 1f;
            wires.Add(new Wire
            {
                FromModuleId = amount.Id, FromPortId = "out", ToModuleId = target.ToModuleId, ToPortId = target.ToPortId,
                ScaleMin = -span, ScaleMax = span,
            });
        }
        return amount;
    }

    /// <summary>The rows, in component order.</summary>
    public static List<Row> Slots(IReadOnlyList<ModuleInstance> components, IReadOnlyList<Wire> wires)
    {
        var sources = Sources(components);
        var rows = new List<Row>();
        foreach (var amount in components)
        {
            if (amount.ModuleTypeId != "mod.amount") continue;
            var split = amount.Name.IndexOf(Separator, StringComparison.Ordinal);
            if (split < 0) continue;
            var feed = wires.FirstOrDefault(w => w.ToModuleId == amount.Id && w.ToPortId == "source");
            if (feed is null) continue;
            var label = sources.FirstOrDefault(s => s.ComponentId == feed.FromModuleId && s.Port == feed.FromPortId)?.Label
                ?? amount.Name[..split];
            var name = amount.Name[(split + Separator.Length)..];
            rows.Add(new Row(label, components.FirstOrDefault(c => c.Name == name && c != amount), amount));
        }
        return rows;
    }

    /// <summary>Records the device's rows on the preset, replacing any it held.</summary>
    public static void Capture(ChainDevice device, Preset preset)
    {
        var slots = PresetMath.ComponentSlots(device.Components);
        preset.Modulation.Clear();
        preset.ModSources.Clear();
        foreach (var row in Slots(device.Components, device.Wires))
        {
            if (row.Destination is null) continue;
            preset.Modulation.Add(new PresetModRoute
            {
                SourceKey = row.SourceLabel, DestinationSlot = slots[row.Destination.Id], DestinationPort = "",
            });
            if (!preset.ModSources.Exists(s => s.Name == row.SourceLabel))
            {
                var component = device.Components.FirstOrDefault(c => c.Name == row.SourceLabel);
                preset.ModSources.Add(new PresetModSource { TypeId = component?.ModuleTypeId ?? "note", Name = row.SourceLabel });
            }
        }
    }

    /// <summary>
    /// Gives the device the preset's rows, in the preset's order, when they differ from its own
    /// (the depths then come with the preset's values). A preset with no rows leaves the device
    /// as it is. True when the rows were rebuilt.
    /// </summary>
    public static bool Apply(ChainDevice device, Preset preset, IReadOnlyList<ModuleDefinition>? definitions)
    {
        if (preset.Modulation.Count == 0) return false;
        var slots = PresetMath.ComponentSlots(device.Components);
        var current = Slots(device.Components, device.Wires);
        if (current.Count == preset.Modulation.Count && current.Zip(preset.Modulation).All(p =>
                p.First.SourceLabel == p.Second.SourceKey && p.First.Destination is { } d && slots[d.Id] == p.Second.DestinationSlot))
            return false;
        foreach (var row in current)
        {
            device.Components.Remove(row.Amount);
            device.Wires.RemoveAll(w => w.FromModuleId == row.Amount.Id || w.ToModuleId == row.Amount.Id);
        }
        slots = PresetMath.ComponentSlots(device.Components);
        var sources = Sources(device.Components);
        foreach (var route in preset.Modulation)
        {
            var source = sources.FirstOrDefault(s => s.Label == route.SourceKey);
            var destination = device.Components.FirstOrDefault(c => slots.TryGetValue(c.Id, out var slot) && slot == route.DestinationSlot);
            if (source is null || destination is null) continue;
            Attach(device.Components, device.Wires, source, destination,
                string.IsNullOrEmpty(route.DestinationPort) ? null : route.DestinationPort, 0f);
        }
        return true;
    }
}
