/*
 * Describes the fx.midside module as data only: a stereo audio pair in and out, plus a
 * control-rate width port between 0 and 2.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary><c>fx.midside</c>: stereo width, the side signal scaled by <c>width</c> (0 mono, 1 as is, 2 twice as wide).</summary>
public static class MidSideModule
{
    /// <summary>
    /// The descriptor reuses this constant as its TypeId, so both always name the module alike.
    /// </summary>
    public const string TypeId = "fx.midside";

    /// <summary>
    /// Width is the sole primary port; its default of 1 leaves the stereo image as it comes in.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["width"],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "width", Name = "Width", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0f, Max = 2f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };
}
