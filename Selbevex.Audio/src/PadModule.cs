using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>gen.pad</c>: a pad oscillator in the PADsynth manner. Each harmonic is spread over a
/// band (<c>bandwidth</c> cents, widening up the series by <c>bwScale</c>) with random phases,
/// into one long looping wave; <c>tilt</c> sets the spectrum's slope, <c>oddEven</c> the balance
/// of odd and even harmonics, <c>formant</c>/<c>formantWidth</c> a resonant bump, <c>seed</c> the
/// phases and <c>width</c> how far apart the two sides read the wave.
/// </summary>
public static class PadModule
{
    public const string TypeId = "gen.pad";

    private static PortDescriptor In(string id, string name, float fallback, float min, float max, PortKind kind = PortKind.Generic) => new()
    {
        Id = id, Name = name, Direction = PortDirection.Input, Rate = PortRate.Control, Default = fallback, Min = min, Max = max, Kind = kind,
    };

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["bandwidth", "tilt"],
        Ports =
        [
            In("pitch", "Pitch", 60f, 0f, 127f, PortKind.Pitch), In("bandwidth", "Bandwidth (cents)", 30f, 1f, 600f),
            In("bwScale", "Bandwidth scale", 1f, 0.5f, 3f), In("tilt", "Tilt", 0.5f, 0f, 1f, PortKind.Level),
            In("oddEven", "Odd / even", 0.5f, 0f, 1f, PortKind.Level), In("formant", "Formant", 0f, 0f, 32f),
            In("formantWidth", "Formant width", 4f, 0.5f, 16f), In("seed", "Seed", 0f, 0f, 15f),
            In("width", "Width", 1f, 0f, 1f, PortKind.Level),
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };
}
