namespace Selbevex.Services;

/// <summary>How sending a song went.</summary>
public sealed class PublishResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";

    /// <summary>Where the song can be seen, when there is such a place.</summary>
    public string? Url { get; init; }
}
