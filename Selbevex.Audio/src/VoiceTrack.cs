namespace Selbevex.Audio;

/// <summary>
/// One read voice a delay-based effect's chart draws: its label, whether it is drawn as the
/// secondary voice, the range of delays it covers in seconds, and its delay in seconds at
/// (phase in turns, channel 0 left / 1 right).
/// </summary>
public sealed record VoiceTrack(string Label, bool Secondary, float MinSeconds, float MaxSeconds, Func<double, int, float> DelayAt);
