namespace Selbevex.Audio;

/// <summary>
/// What a delay-based effect's voice chart draws, computed from its ports with no audio: the
/// on-time delay line in seconds, the top of the delay axis in seconds, the voices, a caption,
/// and whether the chart is still.
/// </summary>
public sealed record VoiceDisplay(float OnTimeSeconds, float RangeSeconds, IReadOnlyList<VoiceTrack> Tracks, string Note, bool Static);
