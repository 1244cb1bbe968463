namespace Selbevex.Services.Storage;

/// <summary>What a storage is told about a song it writes.</summary>
public sealed class SongWriteMetadata
{
}
