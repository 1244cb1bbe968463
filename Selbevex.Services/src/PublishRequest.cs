namespace Selbevex.Services;

/// <summary>A song to send to an <see cref="IPublishTarget"/>.</summary>
public sealed class PublishRequest
{
    public string SongName { get; init; } = "";
    public string Author { get; init; } = "";

    /// <summary>The format of <see cref="RenderedAudio"/>.</summary>
    public AudioFormat Format { get; init; }

    /// <summary>The rendered song, for a target that needs audio.</summary>
    public byte[]? RenderedAudio { get; init; }

    /// <summary>The credit lines the song's sounds ask for.</summary>
    public IEnumerable<string> Attributions { get; init; } = [];
}
