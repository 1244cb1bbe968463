using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The editor's vocabulary for one dynamic port group (#294): what to call it, how to count it, and how to add/remove it. Every variable-port module declares its groups once (<see
/// cref="ModuleDefinition.PortGroups"/>) and the editor grows ANY module's ports from that — the knob row's add/remove buttons, the port strip's add button, and the retirement of a vanished receiver's link (#293/#297).
/// </summary>
public sealed class PortGrowth
{
    /// <summary>
    /// Whether the group's ports are inputs or outputs; it only picks the wording of AddLabel.
    /// </summary>
    public required PortDirection Direction { get; init; }

    /// <summary>How a group's width is spoken: "32 sidechains", "every filter's command".</summary>
    public required string UnitName { get; init; }

    /// <summary>The parameter that grows the group ("banks"); empty when width isn't a parameter (Mirror's outputs).</summary>
    public required string CountParam { get; init; }

    /// <summary>
    /// How many units the module declares itself; units at or below this are never removable, so
    /// RemovableUnit returns 0 for them.
    /// </summary>
    public required int Declared { get; init; }

    /// <summary>The group's ceiling, in units.</summary>
    public required int Max { get; init; }

    /// <summary>The group's current width on an instance.</summary>
    public required Func<ModuleInstance, int> CountOf { get; init; }

    /// <summary>Which unit a port belongs to (1-based, 0 if it isn't one of the group's ports) — used to label the port strip's rows, to retire a link to a vanished receiver's ports (#293), and to retire a retired unit's connections as one edit (#347).</summary>
    public required Func<string, int> UnitOf { get; init; }

    /// <summary>The rewired instance one more unit costs; null when the group can't grow or the edit isn't representable.</summary>
    public required Func<ModuleInstance, PortUnitChange> Add { get; init; }

    /// <summary>The rewired instance with unit <c>n</c> closed; null below the floor.</summary>
    public required Func<ModuleInstance, int, PortUnitChange> Remove { get; init; }

    /// <summary>
    /// Only the ceiling is checked here; Add may still return null when the edit isn't
    /// representable.
    /// </summary>
    public bool CanAdd(ModuleInstance instance) => CountOf(instance) < Max;

    /// <summary>The 1-based unit a port belongs to if it's this group's by construction (above the module's declared units, not past the width) — what the knob row's × and the port strip's × each retire, one way (#278) instead of as many ways as there are buttons.</summary>
    public int RemovableUnit(ModuleInstance instance, string portId)
    {
        // UnitOf gives 0 for ports outside the group, and 0 never passes the Declared check, so a
        // foreign port stays unremovable.
        int unit = UnitOf(portId);
        // Example: Declared 2, width 5 means units 3 to 5 are removable and units 1, 2 and 6 give
        // 0.
        return unit > Declared && unit <= CountOf(instance) ? unit : 0;
    }

    /// <summary>"Add sidechain input" / "Add filter output" — the verb through the group's own unit.</summary>
    public string AddLabel => "Add " + UnitName + (Direction == PortDirection.Input ? " input" : " output");

    /// <summary>
    /// Example: UnitName "sidechain" and unit 3 give "sidechain 3".
    /// </summary>
    public string UnitLabel(int unit) => UnitName + " " + unit;
}
