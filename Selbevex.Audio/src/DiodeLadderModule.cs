using System.Numerics;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.diodeladder</c>: a resonant ladder low pass with input drive. The diode topology is three
/// coupled poles (18 dB/oct, self-oscillating at feedback 8), the transistor one four (24 dB/oct,
/// at feedback 4); <c>resonance</c> 0..1 spans up to that edge.
/// </summary>
public static class DiodeLadderModule
{
    public const string TypeId = "fx.diodeladder";
    private static readonly string[] Topologies = ["Diode", "Transistor"];

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["cutoff", "resonance"],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "cutoff", Name = "Cutoff", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 800f, Min = 20f, Max = 18000f, Kind = PortKind.Hertz },
            new PortDescriptor { Id = "resonance", Name = "Resonance", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.4f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "drive", Name = "Drive", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "topology", Name = "Topology", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = Topologies },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    /// <summary>Poles and the feedback at a resonance for a topology.</summary>
    internal static (int Poles, float Feedback) Shape(float resonance, bool transistor) =>
        transistor ? (4, 4f * Math.Clamp(resonance, 0f, 1f)) : (3, 8f * Math.Clamp(resonance, 0f, 1f));

    /// <summary>The small-signal gain in dB at <paramref name="hz"/>: G^n / (1 + k·G^n), G one bilinear one-pole.</summary>
    public static double ResponseDb(float freq, float resonance, bool transistor, int sampleRate, float hz)
    {
        var (poles, k) = Shape(resonance, transistor);
        var g = Math.Tan(Math.PI * Math.Clamp(freq, 1f, sampleRate * 0.49f) / sampleRate);
        var z1 = Complex.Exp(new Complex(0, -2.0 * Math.PI * Math.Min(hz, sampleRate * 0.5) / sampleRate));
        var stage = g * (1.0 + z1) / (1.0 + g + (g - 1.0) * z1);
        var chain = Complex.Pow(stage, poles);
        return 20.0 * Math.Log10(Math.Max(1e-9, (chain / (1.0 + k * chain)).Magnitude));
    }
}
