namespace Selbevex.Audio;

/// <summary>
/// One meter a module publishes through <see cref="IMeterSource"/>: its id and label, what it
/// shows, the floor of its scale and whether the module or its output feeds it.
/// </summary>
public sealed class MeterDescriptor
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public MeterKind Kind { get; init; }
    public float FloorDb { get; init; }
    public MeterSource Source { get; init; }
    /// <summary>Drawn on the same track as the meter before it.</summary>
    public bool SharesTrack { get; init; }
}
