namespace Selbevex.Services;

/// <summary>What to browse or search in a wave source, and which page of it.</summary>
public sealed class WaveQuery
{
    /// <summary>The node to browse; null for the source's top level.</summary>
    public string? NodeId { get; init; }

    /// <summary>The search text.</summary>
    public string? Text { get; init; }

    public int Skip { get; init; }

    public int Take { get; init; }

    /// <summary>Identifies one search, so a source can report progress on it.</summary>
    public string? SearchId { get; init; }
}
