using Selbevex.Audio.Dsp;
using MF = System.MathF;

namespace Selbevex.Audio;

/// <summary>`fx.plate`: a dense plate reverb, after Dattorro (#62), with its geometry
/// given at Dattorro's 29761 Hz reference rate.</summary>
public static class PlateModule
{
    public const string TypeId = "fx.plate";
    public const float ReferenceRate = 29_761f;
    public const float MaxSize = 3f;
    /// <summary>The highest per-pass gain; `decay` at its top end holds here.</summary>
    public const float MaxDecay = 0.99995f;
    /// <summary>RT60 in seconds at `decay` 0.</summary>
    public const float MinRt60 = 0.15f;
    /// <summary>RT60 in seconds at `decay` 1.</summary>
    public const float MaxRt60 = 20f;
    /// <summary>Samples one full circuit passes at `size == 1` and the reference rate.</summary>
    internal const float CircuitSamples = 21589f;
    /// <summary>The diffusion stages one circuit's decay is shared between.</summary>
    internal const int DecayStagesPerCircuit = 4;
    public const float MaxBuildUp = 12f;
    /// <summary>Output trim.</summary>
    public const float OutputTrim = 0.6f;
    /// <summary>Compensation for the tank's build-up.</summary>
    public const float BuildCompensation = 0.5f;

    /// <summary>Per-pass loop gain: an RT60 from <see cref="MinRt60"/> at `decay` 0 to
    /// <see cref="MaxRt60"/> at `decay` 1, geometric in between, over a circuit scaled by
    /// `size`, shared across <see cref="DecayStagesPerCircuit"/> stages.</summary>
    public static float PerPassGain(float decay, float size)
    {
        // The top of the range skips the formula and returns MaxDecay, bypassing the ceiling
        // below, so `decay` near 1 holds the tail.
        if (decay >= 0.999f)
            return MaxDecay;
        decay = Math.Clamp(decay, 0f, 1f);
        size = Math.Clamp(size, 0.05f, MaxSize);

        // The RT60 is geometric in decay: 0.15 s at 0, 20 s at 1, and about 1.73 s at 0.5.
        float target = MinRt60 * MathF.Pow(MaxRt60 / MinRt60, decay);
        float circuitSeconds = CircuitSamples * size / ReferenceRate;
        // The gain is spread across 4 stages so that each circuit drops 60 dB over RT60. For
        // example, size 1 gives a circuit of about 0.725 s, and at an RT60 of 1.73 s g ≈
        // exp(-6.91*0.725/6.93) ≈ 0.49.
        float g = MathF.Exp(MathF.Log(0.001f) * circuitSeconds / (DecayStagesPerCircuit * target));
        // This limits the gain of one circuit (g⁴) to 0.9166667 when the formula is used.
        float ceiling = MathF.Pow(0.9166667f, 0.25f);
        return Math.Clamp(g, 0f, MathF.Min(ceiling, MaxDecay));
    }

    /// <summary>Registered by app/plugin manifests as `fx.plate` (issue #61).</summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Meters =
        [
            new MeterDescriptor { Id = "out", Name = "Output", Kind = MeterKind.LevelDb, FloorDb = -60 },
        ],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new PortDescriptor { Id = "predelay", Name = "Pre-delay", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.02f, Min = 0f, Max = 0.5f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "bandwidth", Name = "Bandwidth", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.9995f, Min = 0.05f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "lowcut", Name = "Low cut", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 20f, Min = 20f, Max = 1000f, Kind = PortKind.Hertz },
            new PortDescriptor { Id = "diffusion", Name = "Diffusion", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.75f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "size", Name = "Size", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0.05f, Max = MaxSize, Kind = PortKind.Generic },
            new PortDescriptor { Id = "decay", Name = "Decay (RT60)", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "damping", Name = "Damping", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.35f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "modDepth", Name = "Mod depth", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "modRate", Name = "Mod rate (Hz)", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0.05f, Max = 4f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "width", Name = "Width", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.3f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1, Max = 1 },
        ],
    };
}
