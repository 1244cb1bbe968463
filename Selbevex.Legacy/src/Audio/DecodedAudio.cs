namespace Selbevex.Legacy.Audio;

/// <summary>
/// A decoded audio file: one float buffer per stereo side, full scale at ±1. A mono file gives the
/// same samples on both sides.
/// </summary>
public sealed class DecodedAudio
{
    public float[] Left { get; init; } = [];
    public float[] Right { get; init; } = [];
    public int SampleRate { get; init; }
}
