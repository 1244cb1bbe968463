using Selbevex.Core;

namespace Selbevex.Services;

/// <summary>A sound decoded for playing: one buffer per stereo side, full scale at ±1.</summary>
public sealed class WaveAudio
{
    public float[] Left { get; init; } = [];
    public float[] Right { get; init; } = [];
    public int SampleRate { get; init; }

    /// <summary>Served from the cache rather than fetched.</summary>
    public bool FromCache { get; init; }

    /// <summary>The tempo the file carries about itself, such as a WAV's acid chunk.</summary>
    public WavTempoChunk? Acid { get; init; }
}
