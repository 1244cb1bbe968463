namespace Selbevex.Audio;

/// <summary>
/// Frame-level provenance for a packed per-channel PCM result.
/// Frames represent the prefix that fit into the caller's fixed-size buffers;
/// source frames reported by synthesis metadata may exceed this prefix.
/// Unknown means not yet known, not silent or unavailable.
/// </summary>
public readonly record struct ChannelPcmCoverage(
    int Frames,
    long FirstUnknownFrame,
    int UnknownFrames,
    int UnavailableFrames)
{
    public bool Complete => UnknownFrames == 0 && UnavailableFrames == 0;
    /// <summary>
    /// Unknown frames alone never set this.
    /// </summary>
    public bool Unavailable => UnavailableFrames > 0;

    /// <summary>
    /// Every frame counts as known and available, so Complete is true; FirstUnknownFrame is -1
    /// because no frame is unknown.
    /// </summary>
    public static ChannelPcmCoverage AllBlank(int frames) =>
        new(frames, FirstUnknownFrame: unchecked((long)-1), UnknownFrames: 0, UnavailableFrames: 0);
}
