namespace Selbevex.Audio;

using Selbevex.Core;

/// <summary>
/// A module type as the graph sees it: its type id, the ports it reads and writes, the controls
/// shown first, the meters it publishes and the latency it declares.
/// </summary>
public sealed class ModuleDescriptor
{
    public string TypeId { get; init; } = string.Empty;
    public PortDescriptor[] Ports { get; init; } = [];
    /// <summary>Port ids shown first on the module's face; empty when none are singled out.</summary>
    public string[] PrimaryPorts { get; init; } = [];
    public MeterDescriptor[] Meters { get; init; } = [];
    /// <summary>Frames of latency an instance adds at a sample rate; null when it adds none.</summary>
    public Func<ModuleInstance, int, int>? DeclaredLatencyFrames { get; init; }
    /// <summary>The editor the designer opens for the module.</summary>
    public UiElementKind? EditorKind { get; init; }
}
