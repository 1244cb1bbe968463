namespace Selbevex.Services;

/// <summary>One page of a browse or search: nodes to open and items to audition.</summary>
public sealed class WaveResults
{
    public IReadOnlyList<WaveBrowseNode> Nodes { get; init; } = [];

    public IReadOnlyList<WaveItem> Items { get; init; } = [];

    /// <summary>How many items there are in all, across pages.</summary>
    public int TotalCount { get; init; }

    /// <summary>Served from the cache because the source could not be reached.</summary>
    public bool FromCache { get; init; }

    /// <summary>Why the cache was used.</summary>
    public string? CacheReason { get; init; }

    /// <summary>Why nothing could be listed; null on success.</summary>
    public string? Error { get; init; }

    public static WaveResults Empty { get; } = new();
}
