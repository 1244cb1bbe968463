using Selbevex.Services.Storage;

namespace Selbevex.Services;

/// <summary>A place songs are opened from and saved to.</summary>
public interface ISongStorage
{
    StorageCapabilities StorageCapabilities { get; }

    /// <summary>The song file extensions it lists and reads, with their dots.</summary>
    IReadOnlyList<string> ReadableExtensions { get; }

    /// <summary>Whether listings hold song files only.</summary>
    bool ListsSongsOnly { get; }

    /// <summary>A folder's entries; null for the top level.</summary>
    Task<StorageListing> ListAsync(string? path, CancellationToken cancellationToken = default);

    Task<byte[]> ReadAsync(StorageEntry entry, CancellationToken cancellationToken = default);

    /// <summary>Writes the file at the path, replacing one already there.</summary>
    Task WriteAsync(string path, byte[] content, SongWriteMetadata metadata, CancellationToken cancellationToken = default);

    Task DeleteAsync(StorageEntry entry, CancellationToken cancellationToken = default);

    /// <summary>Moves or renames an entry.</summary>
    Task MoveAsync(StorageEntry entry, string newPath, CancellationToken cancellationToken = default);

    Task CreateFolderAsync(string path, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default);
}
