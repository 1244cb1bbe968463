namespace Selbevex.Audio;

using Selbevex.Core;

/// <summary>
/// One input or output of a module type: its id and label, direction and rate, the value range
/// and default, how the value reads (kind, unit, choices) and an optional colour.
/// </summary>
public sealed class PortDescriptor
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public PortDirection Direction { get; init; }
    public PortRate Rate { get; init; }
    public float Min { get; init; }
    public float Max { get; init; }
    public float Default { get; init; }
    public PortKind Kind { get; init; }
    public ValueUnit Unit { get; init; }
    /// <summary>Labels of a choice port, one per step from Min.</summary>
    public string[]? Choices { get; init; }
    /// <summary>Colour hex that overrides the palette; null uses it.</summary>
    public string? Color { get; init; }
}
