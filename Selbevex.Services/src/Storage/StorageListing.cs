namespace Selbevex.Services.Storage;

/// <summary>A folder's entries, or why they could not be listed.</summary>
public sealed class StorageListing
{
    public IReadOnlyList<StorageEntry> Entries { get; init; } = [];

    /// <summary>Served from the cache because the storage could not be reached.</summary>
    public bool FromCache { get; init; }

    /// <summary>Why the cache was used.</summary>
    public string? CacheReason { get; init; }

    /// <summary>Why nothing could be listed; null on success.</summary>
    public string? Error { get; init; }
}
