namespace Selbevex.Audio;

/// <summary>
/// What one <c>ldsp ldTriggerFx</c> produced, folded across its subsongs into a single set of counts.
/// </summary>
public sealed class TriggerFxImportStats
{
    /// <summary>Quarter loops read, across every subsong.</summary>
    public int Quarters { get; set; }

    /// <summary>Regions those combined into.</summary>
    public int Regions { get; set; }

    /// <summary>Lanes defined, summed across subsongs.</summary>
    public int Lanes { get; set; }

    /// <summary>Slots defined, again summed; see <see cref="Lanes"/>.</summary>
    public int Slots { get; set; }

    /// <summary>The most slots one subsong lane declared.</summary>
    public int MaxSlotsPerLane { get; set; }

    /// <summary>Quarters refused.</summary>
    public int Refused { get; set; }

    /// <summary>Quarters with no LOOP chunk.</summary>
    public int QuartersWithoutLoop { get; set; }

    /// <summary>Quarters read from the master bus.</summary>
    public int MasterQuarters { get; set; }

    /// <summary>Regions the master-bus quarters combined into.</summary>
    public int MasterRegions { get; set; }

    /// <summary>Master-bus quarters with no region.</summary>
    public int MasterQuartersDropped { get; set; }
}
