namespace Selbevex.Services.Storage;

/// <summary>A file or folder in an <see cref="ISongStorage"/>.</summary>
public sealed class StorageEntry
{
    /// <summary>The path within the storage, with '/' between folders.</summary>
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsFolder { get; init; }

    /// <summary>Bytes, or -1 when unknown.</summary>
    public long Size { get; init; }
    public DateTime? LastModified { get; init; }

    /// <summary>The storage's own id for the entry.</summary>
    public string? Handle { get; init; }
}
