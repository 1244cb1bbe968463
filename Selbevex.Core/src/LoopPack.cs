using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// A loop pack module: the on-disk contract a product ships against, and so the one
/// contract this client never breaks. Layout and rules: loop-pack-format.md.
///
/// Classes stay mutable for the JsonSerializer; the contract is "manifests must carry every
/// property the reader defaults", because explicit null is accepted where a default would
/// kick in.
/// </summary>
public sealed class LoopPackManifest
{
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public ModulePermissions Permissions { get; set; } = new();

    public List<LoopPackGroup> Groups { get; set; } = new();
    public List<LoopPackLoop> Loops { get; set; } = new();
    public List<LoopPackRequirement> Requires { get; set; } = new();

    public Guid Id { get; set; }

    /// <summary>Content revision.</summary>
    public int Version { get; set; }

    /// <summary>Project tempo the loops are multiples of. 0 fits loops to whatever is current.</summary>
    public int Bpm { get; set; }

    /// <summary>Whether grid pads strike the loop itself instead of a sample derived from it.</summary>
    public bool BuildsTwin { get; set; }

    public Guid LegacyProductId { get; set; }

    /// <summary>Slicing loops into new material. Opt-in and off by default.</summary>
    public bool AllowSampleExtraction { get; set; }

    /// <summary>
    /// Matches Type ignoring case and returns the first hit, so duplicate types shadow later
    /// groups.
    /// </summary>
    public LoopPackGroup? Group(string type)
    {
        foreach (var g in Groups)
            if (string.Equals(g.Type, type, StringComparison.OrdinalIgnoreCase)) return g;
        return null;
    }

    /// <summary>
    /// Linear scan returning the first loop with that Id, tombstoned loops included.
    /// </summary>
    public LoopPackLoop? Loop(Guid id)
    {
        foreach (var l in Loops)
            if (l.Id == id) return l;
        return null;
    }
}

public sealed class LoopPackGroup
{
    /// <summary>Display / legend order.</summary>
    public static readonly string[] Types =
        { "breaks", "lead", "bass", "atmos", "vocal", "sfx", "other" };

    /// <summary>
    /// Null is never known; other strings compare ignoring case against Types.
    /// </summary>
    public static bool IsKnownType(string? type) =>
        type != null && Array.Exists(Types, t => string.Equals(t, type, StringComparison.OrdinalIgnoreCase));

    /// <summary>The group a loop is assigned to.</summary>
    public string Type { get; set; } = "";

    /// <summary>Display name.</summary>
    public string Name { get; set; } = "";
    public uint ColorArgb { get; set; }
    public int Order { get; set; }
}

public sealed class LoopPackLoop
{
    public Guid Id { get; set; }
    public int Ordinal { get; set; }
    public string Name { get; set; } = "";
    public string Group { get; set; } = "";

    /// <summary>A loop's size in bars.</summary>
    public double Bars { get; set; } = 4.0;

    public string Attribution { get; set; } = "";

    public List<string> Tags { get; set; } = new();
    /// <summary>
    /// Tombstoned loops stay in the list, so lookups by Id still find them.
    /// </summary>
    public bool Tombstone { get; set; }

    public Guid PatternId { get; set; }
    public Guid ChannelId { get; set; }
    public Guid LegacyLoopId { get; set; }
    public Guid LegacyBetterLoopId { get; set; }
}

public sealed class LoopPackRequirement
{
    public string ModuleFlc { get; set; } = "";
    public int MinVersion { get; set; }
    public string Name { get; set; } = "";
}
