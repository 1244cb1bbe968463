using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>The state-variable filter's response model: its types and its curve, one stage per slope step.</summary>
public static class SvfFilterModule
{
    /// <summary>Saved as numbers, in <see cref="SvfMode"/>'s order.</summary>
    public enum FilterType { LowPass, HighPass, BandPass, Notch, Peak, AllPass, Bell, LowShelf, HighShelf }

    public static readonly string[] TypeNames =
        ["Low pass", "High pass", "Band pass", "Notch", "Peak", "All pass", "Bell", "Low shelf", "High shelf"];

    /// <summary>The filter's gain in dB at <paramref name="hz"/>: <paramref name="slope"/> + 1 stages in series.</summary>
    public static double ResponseDb(FilterType type, float freq, float q, float gain, int slope, int sampleRate, float hz) =>
        (Math.Max(0, slope) + 1) * 20.0 * Math.Log10(Math.Max(1e-9, TptSvf.MagnitudeAt((SvfMode)type, freq, q, gain, sampleRate, hz)));
}
