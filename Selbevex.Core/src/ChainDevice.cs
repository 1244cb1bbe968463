using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// One device in a chain: built-in behaviour, a polyphonic graph, a compiled instrument or a nested bank.
/// Declaration only.
/// </summary>
public sealed class ChainDevice
{
    /// <summary>
    /// Each new instance gets a fresh id. When a saved Id is read, it replaces that fresh one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    /// <summary>Bank only: where the input port sits.</summary>
    public float? BankInX { get; set; }
    public float? BankInY { get; set; }

    /// <summary>Bank only: where the output port sits.</summary>
    public float? BankOutX { get; set; }
    public float? BankOutY { get; set; }

    /// <summary>
    /// An unset kind is the enum's zero value.
    /// </summary>
    public ChainDeviceKind Kind { get; set; }
    public List<ModuleInstance> Components { get; set; } = new();
    public List<Wire> Wires { get; set; } = new();

    /// <summary>Nested devices inside a <see cref="ChainDeviceKind.Bank"/>.</summary>
    public List<ChainDevice> SubDevices { get; set; } = new();

    /// <summary>
    /// Custom audio-fanout: the ports the user added by hand on top of the component's auto-derived ones.
    /// </summary>
    public List<CustomPort> CustomPorts { get; set; } = new();

    /// <summary>Only meaningful for instruments: render voices per note instead of one shared chain.</summary>
    public int MaxVoices { get; set; } = 1;

    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Mix defaults to 1.
    /// </summary>
    public float Mix { get; set; } = 1f;

    public Guid? PresetId { get; set; }

    public PatternEditorKind PatternEditor { get; set; }

    /// <summary>The definition the device was built from; null when there is none.</summary>
    public Guid? SourceDefinitionId { get; set; }

    /// <summary>True when the panel face has been edited.</summary>
    public bool PanelFaceEdited { get; set; }

    /// <summary>
    /// This is left out of the file when null, and it reads back as null when absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ChannelArtAssetId { get; set; }

    /// <summary>The external definition this device wraps, or null; left out of the file when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ModuleRef? Ref { get; set; }

    /// <summary>Last-known per-component state of <see cref="Ref"/>'s definition, keyed by the component's id within it. Null until first populated.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, Dictionary<string, float>>? RefState { get; set; }

    /// <summary>Last-known preset of <see cref="Ref"/>'s definition.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Preset? RefPreset { get; set; }

    /// <summary>Why the device is bypassed; never saved.</summary>
    [JsonIgnore]
    public string? BypassReason { get; set; }
}
