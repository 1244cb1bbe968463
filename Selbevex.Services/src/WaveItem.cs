namespace Selbevex.Services;

/// <summary>One sound a wave source offers.</summary>
public sealed class WaveItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Author { get; init; } = "";
    public string? Collection { get; init; }
    public WaveShape Shape { get; init; }
    public float? Bpm { get; init; }
    public string? Key { get; init; }
    public float DurationSeconds { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = [];
    public WaveLicence Licence { get; init; } = WaveLicence.Unknown;

    /// <summary>The sound's page at its source.</summary>
    public string? PageUrl { get; init; }

    /// <summary>The source's own way back to the audio: a path, an address, or its own object.</summary>
    public object? Handle { get; init; }
}
