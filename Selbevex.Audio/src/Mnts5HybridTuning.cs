namespace Selbevex.Audio;

/// <summary>
/// The hybrid's parameter record — the voicings' differences expressed as data. Full is the HPSS split with a
/// stride-4 vocoder; Band splits at a low-pass band instead; Lite has no split and a stride-2 vocoder.
/// </summary>
internal readonly record struct Mnts5HybridTuning(Mnts5Split Split, double BandHz, int HopDivisor,
    double VocoderMaxHz, int BandPoles = 4, double HitSensitivity = 2.0)
{
    /// <summary>The full hybrid: HPSS harmonic split, stride-4 vocoder.</summary>
    public static Mnts5HybridTuning Full => new(Mnts5Split.Harmonic, 0, 4, 0);

    /// <summary>Low-band split at 2600 Hz, stride-4 vocoder up to 3 kHz.</summary>
    public static Mnts5HybridTuning Band => new(Mnts5Split.LowBand, 2600, 4, 3000);

    /// <summary>No split, stride-2 vocoder, a higher hit sensitivity.</summary>
    public static Mnts5HybridTuning Lite => new(Mnts5Split.None, 0, 2, 0, HitSensitivity: 3.0);
}
