/*
 * Describes the fx.eq3 ports (stereo audio in and out, three gains, three frequencies and a mid Q)
 * and computes the stack's combined response. ResponseDb multiplies the three TptSvf magnitudes at
 * one frequency, then converts to dB; flooring the product at 1e-9 keeps the log finite, so a deep
 * cut reads at worst −180 dB.
 */
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.eq3</c>: a three-band tone stack — a low shelf, a mid bell and a high shelf in series,
/// each with its gain in dB.
/// </summary>
public static class Eq3Module
{
    public const string TypeId = "fx.eq3";
    /// <summary>
    /// Bounds each band's gain port symmetrically, −24..24 dB, with 0 dB as the default.
    /// </summary>
    public const float MaxGainDb = 24f;
    /// <summary>
    /// 1/√2: both shelves always use this Q in ResponseDb, since the ports give them no Q control.
    /// </summary>
    public const float ShelfQ = 0.70710677f;

    /// <summary>
    /// Builds a control-rate input port; it sets no Unit, so each control gets only its Kind.
    /// </summary>
    private static PortDescriptor Control(string id, string name, float fallback, float min, float max, PortKind kind) => new()
    {
        Id = id, Name = name, Direction = PortDirection.Input, Rate = PortRate.Control, Default = fallback, Min = min, Max = max, Kind = kind,
    };

    /// <summary>
    /// The mid frequency default comes from MidCentre(120, 6000) = √720000 ≈ 848.5 Hz, inside its
    /// 100..8000 range. The three gains are the primary ports.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["lowGain", "midGain", "highGain"],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            Control("lowGain", "Low gain", 0f, -MaxGainDb, MaxGainDb, PortKind.Generic),
            Control("lowFreq", "Low freq", 120f, 20f, 1000f, PortKind.Hertz),
            Control("midGain", "Mid gain", 0f, -MaxGainDb, MaxGainDb, PortKind.Generic),
            Control("midFreq", "Mid freq", MidCentre(120f, 6000f), 100f, 8000f, PortKind.Hertz),
            Control("midQ", "Mid Q", 0.9f, 0.1f, 10f, PortKind.Generic),
            Control("highGain", "High gain", 0f, -MaxGainDb, MaxGainDb, PortKind.Generic),
            Control("highFreq", "High freq", 6000f, 1000f, 20000f, PortKind.Hertz),
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    /// <summary>The mid band's centre between two shelf corners: their geometric mean.</summary>
    public static float MidCentre(float lowHz, float highHz) => MathF.Sqrt(Math.Max(lowHz, 1f) * Math.Max(highHz, 1f));

    /// <summary>The whole stack's gain in dB at <paramref name="hz"/>.</summary>
    public static double ResponseDb(float lowGain, float lowFreq, float midGain, float midFreq, float midQ,
        float highGain, float highFreq, int sampleRate, float hz) =>
        20.0 * Math.Log10(Math.Max(1e-9,
            TptSvf.MagnitudeAt(SvfMode.LowShelf, lowFreq, ShelfQ, lowGain, sampleRate, hz)
            * TptSvf.MagnitudeAt(SvfMode.Bell, midFreq, midQ, midGain, sampleRate, hz)
            * TptSvf.MagnitudeAt(SvfMode.HighShelf, highFreq, ShelfQ, highGain, sampleRate, hz)));
}
