namespace Selbevex.Core;

/// <summary>
/// A preset captured from the library: one selectable unit that may bundle several
/// devices.
/// </summary>
public sealed class Preset
{
    /// <summary>
    /// Each new preset gets a fresh id. Selected uses it to count a preset once.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>
    /// Author supplied by the creator.
    /// </summary>
    public string Author { get; set; } = "";

    /// <summary>
    /// Notes an importer recorded about what it could not translate exactly; empty for
    /// presets captured in this app.
    /// </summary>
    public List<string> ImportNotes { get; set; } = [];

    public Dictionary<string, PresetComponentState> ComponentState { get; set; } = [];
    public string TargetTypeId { get; set; } = "";

    /// <summary>The preset's Lua source.</summary>
    public string Code { get; set; } = "";
    /// <summary>Library folder path, '/'-separated; empty = root.</summary>
    public string Category { get; set; } = "";

    public Dictionary<string, Dictionary<string, float>> Values { get; set; } = [];

    public List<PresetDevice> Devices { get; set; } = [];

    public List<PresetModSource> ModSources { get; set; } = [];

    public List<PresetModRoute> Modulation { get; set; } = [];

    public bool IsTfx { get; set; }
}

/// <summary>One device that a preset puts into its target's inner chain.</summary>
public sealed class PresetDevice
{
    public Guid SourceDefinitionId { get; set; } = Guid.Empty;

    public string Slot { get; set; } = "";

    public int Group { get; set; }

    public int Order { get; set; }
    public string Name { get; set; } = "";
}

/// <summary>A saved modulation source.</summary>
public sealed class PresetModSource
{
    /// <summary>The source's plugin type id.</summary>
    public string TypeId { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>null for a source that has no such behaviour.</summary>
    public bool? Retrigger { get; set; }
}

/// <summary>A captured route from a modulation source to a destination.</summary>
public sealed class PresetModRoute
{
    public string SourceKey { get; set; } = "";

    public string DestinationSlot { get; set; } = "";

    public float? SourceMin { get; set; }
    public float? SourceMax { get; set; }

    /// <summary>
    /// Unlike the other strings this has no default, so it can be null.
    /// </summary>
    public string DestinationPort { get; set; }
}
