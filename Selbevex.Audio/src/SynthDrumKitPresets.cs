using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A handful of library preset lineages for the Synth Drum Kit, each one a spread of every
/// drum's Decay (Tune is musically sensitive — vary it deliberately, not as part of a blanket
/// preset).
/// </summary>
public static class SynthDrumKitPresets
{
    private static readonly Guid Base = Guid.Parse("5d54b000-3000-4000-8000-000000000000");
    /// <summary>
    /// Base's first 15 bytes plus n as the last byte keep each id fixed: Id(2) ends in ...0002. The
    /// cast keeps only n's low byte, so n must stay below 256.
    /// </summary>
    private static Guid Id(int n) => new(Base.ToByteArray().Take(15).Append((byte)n).ToArray());

    public static List<Preset> BuildAll() =>
    [
        Build(Id(1), "Default", _ => { }),
        Build(Id(2), "Tight & Punchy", device =>
        {
            foreach (var (drum, _) in SynthDrumKitModule.Drums)
            {
                Dial(device, $"{drum} Decay", 0.15f);
            }
        }),
        Build(Id(3), "Roomy", device =>
        {
            foreach (var (drum, _) in SynthDrumKitModule.Drums)
            {
                Dial(device, $"{drum} Decay", 0.85f);
            }
        }),
    ];

    private static Preset Build(Guid id, string name, Action<ChainDevice> tune)
    {
        var device = SynthDrumKitModule.BuildDevice();
        tune(device);
        return new Preset
        {
            Id = id,
            Name = name,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
        };
    }

    /// <summary>
    /// First throws if no component has exactly this name.
    /// </summary>
    private static void Dial(ChainDevice device, string name, float value) =>
        device.Components.First(c => c.Name == name).Params["value"] = value;
}
