namespace Selbevex.Services;

/// <summary>A service a finished song can be sent to.</summary>
public interface IPublishTarget
{
    /// <summary>What the Share menu calls it.</summary>
    string PublishLabel { get; }

    /// <summary>Whether the song is rendered to audio before it is sent.</summary>
    bool NeedsRenderedAudio { get; }

    /// <summary>The audio formats it takes, in order of preference.</summary>
    IReadOnlyList<AudioFormat> AudioFormats { get; }

    Task<PublishResult> PublishAsync(PublishRequest request, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
}
