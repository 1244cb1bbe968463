namespace Selbevex.Audio;

/// <summary>
/// The legacy engine seam: the older program's pitch factor is the reciprocal of the ratio the engines take
/// (a factor of 2 lowers an octave), so this engine inverts it on the way through; stretches pass unchanged.
/// </summary>
public sealed class InvertedPitchEngine : IPitchEngine
{
    private readonly IPitchEngine _inner;

    public InvertedPitchEngine(IPitchEngine inner) => _inner = inner;

    public short[] Stretch(short[] sample, int desiredLength) => _inner.Stretch(sample, desiredLength);

    public short[] PitchShift(short[] sample, float adjust) => _inner.PitchShift(sample, 1f / adjust);
}
