namespace Selbevex.Core;

/// <summary>
/// A pack source: the pack's identity and description, its loop slots and its demo song.
/// </summary>
public sealed class PackSource
{
    /// <summary>Stable across every save.</summary>
    public Guid PackId { get; set; } = Guid.NewGuid();

    /// <summary>The pack's own display name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Creator attribution.</summary>
    public string Author { get; set; } = "";

    public string Description { get; set; } = "";

    /// <summary>The pack's version.</summary>
    public int Version { get; set; }

    /// <summary>The default for whether a newly packed instance builds a twin.</summary>
    public bool BuildsTwin { get; set; } = true;

    /// <summary>Default permissions for the pack's <see cref="Slots"/>.</summary>
    public ModulePermissions Permissions { get; set; } = new();

    /// <summary>
    /// Pattern ids excluded from the pack.
    /// </summary>
    public List<Guid> ExcludedPatterns { get; set; } = new();

    /// <summary>
    /// The pack's price.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>The id of the legacy product this source was lifted from.</summary>
    public Guid LegacyProductId { get; set; }

    /// <summary>
    /// Whether samples may be extracted from the pack.
    /// </summary>
    public bool AllowSampleExtraction { get; set; }

    /// <summary>
    /// The pack's loop slots.
    /// </summary>
    public List<PackLoopSlot> Slots { get; set; } = new();

    /// <summary>
    /// The demo song, kept as opaque JSON text.
    /// </summary>
    public string DemoSongJson { get; set; } = "";

    public PackLoopSlot? Slot(Guid patternId, Guid channelId)
    {
        // This returns the first slot matching both ids, and that may be a tombstoned slot.
        foreach (var s in Slots) if (s.PatternId == patternId && s.ChannelId == channelId) return s;
        return null;
    }

    /// <summary>The next ordinal to assign a fresh slot in <paramref name="group"/> — one past the highest ever used, so a newly packed loop never reuses a retired slot's ordinal.</summary>
    public int NextOrdinal(string group)
    {
        // Starting at 0 means an empty group, or a group with no slots, gets ordinal 1.
        var max = 0;
        foreach (var s in Slots)
            if (string.Equals(s.Group, group, StringComparison.OrdinalIgnoreCase) && s.Ordinal > max) max = s.Ordinal;
        return max + 1;
    }
}

/// <summary>
/// One loop's slot within a pack group.
/// </summary>
public sealed class PackLoopSlot
{
    /// <summary>The loop's id.</summary>
    public Guid LoopId { get; set; }

    /// <summary>The pattern this slot holds.</summary>
    public Guid PatternId { get; set; }

    /// <summary>The channel this slot's pattern lives on; <see cref="Guid.Empty"/> when there is none.</summary>
    public Guid ChannelId { get; set; }

    /// <summary>The name of the loop group this slot belongs to.</summary>
    public string Group { get; set; } = "";

    /// <summary>Positional key within <see cref="Group"/>.</summary>
    public int Ordinal { get; set; }

    /// <summary>Marks a retired slot that keeps its ordinal.</summary>
    public bool Tombstone { get; set; }

    /// <summary>
    /// This is a field-by-field copy, so a new slot property has to be added here too, or copies
    /// will drop it.
    /// </summary>
    public PackLoopSlot Copy() => new()
    {
        LoopId = LoopId,
        PatternId = PatternId,
        ChannelId = ChannelId,
        Group = Group,
        Ordinal = Ordinal,
        Tombstone = Tombstone,
    };
}
