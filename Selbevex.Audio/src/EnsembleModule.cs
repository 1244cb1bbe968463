using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.ensemble</c>: the string-machine chorus, three delay taps per side swept by one LFO at
/// three phases, the right side's phases turned by up to a quarter cycle (<c>width</c>).
/// </summary>
public static class EnsembleModule
{
    public const string TypeId = "fx.ensemble";

    /// <summary>The taps' centre delay and the farthest the sweep moves them, in milliseconds.</summary>
    public const float CentreMs = 8f, SweepMs = 5f;

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["rate", "depth", "mix"],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "rate", Name = "Rate", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.6f, Min = 0.1f, Max = 3f, Kind = PortKind.Hertz, Unit = ValueUnit.Hertz },
            new PortDescriptor { Id = "depth", Name = "Depth", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "width", Name = "Width", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };
}
