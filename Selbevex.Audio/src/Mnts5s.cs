namespace Selbevex.Audio;

/// <summary>
/// An MNTS 5.3 backend that hands each sample to whichever of
/// <see cref="MNTS5L"/> or <see cref="MNTS5"/> suits the material,
/// for a stretch and for a pitch shift alike.
///
/// The decision is <see cref="Mnts5Tonality"/>, the same measurement the smart
/// stretcher uses to decide a region: the vocoder for tonal material and the
/// onset engine for everything else.
/// </summary>
public sealed class MNTS5S : IPitchEngine
{
    // The rate the tonality measure assumes for the raw samples.
    private const int Rate = 44100;

    public short[] Stretch(short[] sample, int desiredLength) =>
        Tonal(sample) ? new MNTS5L().Stretch(sample, desiredLength) : new MNTS5().Stretch(sample, desiredLength);

    public short[] PitchShift(short[] input, float pitchratio) =>
        Tonal(input) ? new MNTS5L().PitchShift(input, pitchratio) : new MNTS5().PitchShift(input, pitchratio);

    private static bool Tonal(short[] pcm)
    {
        var source = new PcmSource(pcm);
        // The same buffer feeds both sides, so the mid is the mono signal itself.
        return Mnts5Tonality.IsTonal(Mnts5Tonality.Measure(source, source, pcm.Length, Rate));
    }
}
