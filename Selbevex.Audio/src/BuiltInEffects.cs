namespace Selbevex.Audio;

/// <summary>
/// The effects the picker offers beside <see cref="StockEffects"/>: each kernel with a stereo
/// input and output that no stock effect already wraps, as an <see cref="EffectDeclaration"/>
/// whose controls follow the kernel's control ports. Also the plate's face conversions.
/// </summary>
public static class BuiltInEffects
{
    public static IReadOnlyList<EffectDeclaration> All { get; } =
    [
        Declare(1, "Plate", "Reverb", PlateModule.Descriptor, EffectDisplay.ReverbDecay),
        Declare(2, "Phaser", "Modulation", Phaser2Module.Descriptor, EffectDisplay.SweepNotches),
        Declare(3, "Flanger", "Modulation", Flanger2Module.Descriptor, EffectDisplay.SweepNotches),
        Declare(4, "Pitch Shifter", "Pitch", PitchShift2Module.Descriptor, EffectDisplay.SpectrumPreview),
        Declare(5, "Reverser", "Time", ReverserModule.Descriptor, EffectDisplay.WavePreview),
        Declare(6, "Ring Mod", "Distortion", RingMod2Module.Descriptor, EffectDisplay.SpectrumPreview),
        Declare(7, "Resonator", "Filter", ResonatorModule.Descriptor, EffectDisplay.SpectrumPreview),
        Declare(8, "Frequency Shifter", "Pitch", FrequencyShifterModule.Descriptor, EffectDisplay.SpectrumPreview),
        Declare(9, "Haas", "Utility", HaasModule.Descriptor, EffectDisplay.HaasLanes),
        Declare(10, "Gate", "Dynamics", Gate2Module.Descriptor, EffectDisplay.TransferCurve),
        Declare(11, "Limiter II", "Dynamics", Limiter2Module.Descriptor, EffectDisplay.GainTrace),
        Declare(12, "Utility", "Utility", Gain2Module.Descriptor, EffectDisplay.LevelBars),
        Declare(13, "Loudness", "Utility", LoudnessModule.Descriptor, EffectDisplay.Loudness),
    ];

    private static EffectDeclaration Declare(int index, string name, string category, ModuleDescriptor kernel, EffectDisplay display)
    {
        var controls = kernel.Ports
            .Where(p => p.Direction == PortDirection.Input && p.Rate == PortRate.Control)
            .Select(p => new EffectControl(p.Name, p.Id, p.Min, p.Max, p.Default, p.Choices))
            .ToArray();
        return new EffectDeclaration(Guid.Parse($"5f0c0000-4000-4000-8000-{index:x12}"), name, category, kernel.TypeId, display, controls);
    }

    /// <summary>The plate's <c>decay</c> that gives an RT60 of <paramref name="rt60Seconds"/> (geometric from 0.15 to 20 s).</summary>
    public static float PlateDecayFor(float rt60Seconds) =>
        Math.Clamp(MathF.Log(rt60Seconds / PlateModule.MinRt60) / MathF.Log(PlateModule.MaxRt60 / PlateModule.MinRt60), 0f, 1f);

    /// <summary>The plate's <c>size</c> for a face's 0..1 size: 0.25 to 2 circuits, geometric.</summary>
    public static float PlateSizeFor(float fraction) => 0.25f * MathF.Pow(8f, Math.Clamp(fraction, 0f, 1f));
}
