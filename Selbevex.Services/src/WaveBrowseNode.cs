namespace Selbevex.Services;

/// <summary>A place to open in a wave source: a folder, a tag, a collection.</summary>
public sealed class WaveBrowseNode
{
    /// <summary>What <see cref="WaveQuery.NodeId"/> is set to to open it.</summary>
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public string? Subtitle { get; init; }

    public bool HasChildren { get; init; }
}
