namespace Selbevex.Core;

/// <summary>The version the feed offered and the channel it was offered on.</summary>
public readonly record struct UpdateOffer(string Version, UpdateChannel Channel)
{
    /// <summary>
    /// Only the Beta channel adds the suffix; every other channel shows the bare version.
    /// </summary>
    public bool IsBeta => Channel == UpdateChannel.Beta;

    /// <summary>The version as shown: bare, or with " (beta)" when offered on the beta channel.</summary>
    public string Label => IsBeta ? $"{Version} (beta)" : Version;
}
