using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A note-driven switch over up to nine sources, built from <c>math.select3</c> units: the note
/// <c>baseNote</c> passes slot 0, one semitone up slot 1, and so on. Each slot is a source port
/// read through its own bounds; an empty slot passes silence.
/// </summary>
public static class DrumSelect9
{
    /// <summary>A source for one slot: a component's output, rescaled onto min..max when both are set.</summary>
    public readonly record struct Slot(Guid Module, string Port, float? Min = null, float? Max = null);

    /// <summary>Adds the switch to the definition and returns the unit and port carrying the selected source.</summary>
    public static (Guid Id, string Port) Build(ModuleDefinition definition, Slot?[] slots, float baseNote, string name, float x, float y)
        => Tree(definition, slots, baseNote, name, x, y);

    /// <summary>
    /// The switch as a tree of three-way selectors: the first rank picks within each run of three
    /// slots by the note's distance from the run, each rank above picks among three runs below by
    /// the note's run, so a note reaches the slot it counts up to.
    /// </summary>
    internal static (Guid Id, string Port) Tree(ModuleDefinition definition, IReadOnlyList<Slot?> slots, float baseNote, string name,
        float x, float y)
    {
        var inputs = slots.Select(s => s is { } slot ? (Source: (Guid?)slot.Module, slot.Port, slot.Min, slot.Max) : (null, "", null, null)).ToList();
        var span = 1;
        var rank = 0;
        do
        {
            var units = new List<(Guid?, string, float?, float?)>();
            for (var u = 0; u * 3 < inputs.Count; u++)
            {
                var unit = new ModuleInstance
                {
                    ModuleTypeId = GraphPrimitives.Select3TypeId, Name = $"{name} select {rank + 1}.{u + 1}",
                    EditorX = x + rank * 160f, EditorY = y + u * 120f * span,
                };
                definition.Components.Add(unit);
                // The unit's index is floor((note - first) / span) for the first slot it covers; the
                // offset of (span - 1) / 2 turns the select's rounding into that floor.
                var centre = baseNote + u * 3 * span + (span - 1) / 2f;
                definition.Wires.Add(new Wire
                {
                    FromPortId = ChainMath.NotesPitchPort, ToModuleId = unit.Id, ToPortId = "index",
                    ScaleMin = -centre / span, ScaleMax = (127f - centre) / span,
                });
                for (var k = 0; k < 3 && u * 3 + k < inputs.Count; k++)
                {
                    var (source, port, min, max) = inputs[u * 3 + k];
                    if (source is null) continue;
                    definition.Wires.Add(new Wire
                    {
                        FromModuleId = source, FromPortId = port, ToModuleId = unit.Id, ToPortId = "in" + k, ScaleMin = min, ScaleMax = max,
                    });
                }
                units.Add((unit.Id, "out", null, null));
            }
            inputs = units;
            span *= 3;
            rank++;
        }
        while (inputs.Count > 1);
        return (inputs[0].Source!.Value, inputs[0].Port);
    }
}
