namespace Selbevex.Audio;

/// <summary>What a bar of sample clips renders with: how entries are found, the song's pitch-correction and
/// stretch-engine defaults, the channel's pitch lane, and the lap cache (null when off) and whether it renders
/// a missing lap on the spot.</summary>
internal sealed class SampleClipRenderContext
{
    public required SampleClipLookup Lookup { get; init; }
    public SampleClipBufferLookup? BufferLookup { get; init; }
    public bool SongPitchCorrection { get; init; }
    public string SongAlgorithm { get; init; } = StretchAlgorithms.DefaultId;
    /// <summary>Cents by song tick, or null without a pitch lane.</summary>
    public Func<double, float>? PitchLaneCentsAt { get; init; }
    public SampleClipCache? Cache { get; init; }
    public bool CacheSynchronous { get; init; }
}
