using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>
/// The eight-band parametric EQ's band model: each band's type, slope and stereo routing, its
/// shipped starting shape and its magnitude at a frequency.
/// </summary>
public static class PeqModule
{
    public static readonly string[] TypeNames = ["Bell", "Low Shelf", "High Shelf", "Low Cut", "High Cut", "Notch"];
    public static readonly string[] SlopeNames = ["12 dB/oct", "24 dB/oct", "36 dB/oct", "48 dB/oct"];
    public static readonly string[] StereoNames = ["Stereo", "Left", "Right", "Mid", "Side"];

    /// <summary>The bands as shipped: all off and flat, spread from a low cut to a high cut.</summary>
    public static readonly PeqBand[] Defaults =
    [
        new() { Type = PeqBandType.LowCut, Freq = 30f, Q = 0.70710677f },
        new() { Type = PeqBandType.LowShelf, Freq = 100f, Q = 0.70710677f },
        new() { Type = PeqBandType.Bell, Freq = 250f, Q = 1f },
        new() { Type = PeqBandType.Bell, Freq = 800f, Q = 1f },
        new() { Type = PeqBandType.Bell, Freq = 2500f, Q = 1f },
        new() { Type = PeqBandType.Bell, Freq = 6000f, Q = 1f },
        new() { Type = PeqBandType.HighShelf, Freq = 10000f, Q = 0.70710677f },
        new() { Type = PeqBandType.HighCut, Freq = 18000f, Q = 0.70710677f },
    ];

    /// <summary>Bells and shelves have a gain; cuts and notches do not.</summary>
    public static bool HasGain(PeqBandType type) => type is PeqBandType.Bell or PeqBandType.LowShelf or PeqBandType.HighShelf;

    /// <summary>A band's linear magnitude at <paramref name="hz"/>; 1 when it is off. Cuts steepen by one stage per slope step.</summary>
    public static double BandMagnitude(in PeqBand band, int sampleRate, float hz)
    {
        if (!band.On) return 1.0;
        var (mode, stages) = band.Type switch
        {
            PeqBandType.LowShelf => (SvfMode.LowShelf, 1),
            PeqBandType.HighShelf => (SvfMode.HighShelf, 1),
            PeqBandType.LowCut => (SvfMode.HighPass, band.Slope + 1),
            PeqBandType.HighCut => (SvfMode.LowPass, band.Slope + 1),
            PeqBandType.Notch => (SvfMode.Notch, 1),
            _ => (SvfMode.Bell, 1),
        };
        return Math.Pow(TptSvf.MagnitudeAt(mode, band.Freq, band.Q, band.Gain, sampleRate, hz), stages);
    }
}
