using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// A module a song or bundle carries: the graph half of a <see cref="ChainDevice"/> (components,
/// wires, sub-devices, custom ports, voices) without a device's instance state, plus where the
/// module came from and the content that travels with it.
/// </summary>
public sealed class ModuleDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<ModuleInstance> Components { get; set; } = new();
    public List<Wire> Wires { get; set; } = new();
    public List<ChainDevice> SubDevices { get; set; } = new();
    public List<CustomPort> CustomPorts { get; set; } = new();
    public PatternEditorKind PatternEditor { get; set; }

    /// <summary>Voices per note; only a value above 1 makes the module polyphonic.</summary>
    public int MaxVoices { get; set; } = 1;

    public string Category { get; set; } = "";
    public string? Description { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ChannelArtAssetId { get; set; }

    /// <summary>Remix and store provenance; null for a module of the user's own.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ModuleOrigin? Origin { get; set; }

    /// <summary>The loop pack this definition was imported from, or null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PackOrigin? PackOrigin { get; set; }

    public List<SoundFontEntry> SoundFonts { get; set; } = new();
    public List<EmbeddedContentItem> EmbeddedContent { get; set; } = new();

    /// <summary>A memberwise copy: the lists and origins are shared with this definition.</summary>
    public ModuleDefinition ShallowCopy() => (ModuleDefinition)MemberwiseClone();
}
