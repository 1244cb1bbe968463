using System;

namespace Selbevex.Services;

/// <summary>
/// How a caller hands a song to the library for import: either as a path on the
/// local file system, or as the song's bytes for a source with no path of its own.
/// </summary>
public sealed class SongImportRequest
{
    /// <summary>Path of a file reachable from the local file system, or null when importing bytes.</summary>
    public string? LocalPath { get; init; }

    /// <summary>Display name for the imported song.</summary>
    public string FileName { get; init; } = "";

    /// <summary>The song's bytes, for a source with no path of its own.</summary>
    public byte[] Bytes { get; init; } = Array.Empty<byte>();

    /// <summary>Progress callback with the name of the song currently being imported.</summary>
    public IProgress<string>? Progress { get; init; }
}
