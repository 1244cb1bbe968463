/*
 * Describes the ring modulator as a module type: a stereo input pair and one carrier input, all
 * audio rate in -1 to 1, giving a stereo output pair.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary><c>fx.ringmod</c>: the stereo input multiplied by an audio-rate carrier.</summary>
public static class RingModModule
{
    /// <summary>
    /// The descriptor below carries this id as its TypeId.
    /// </summary>
    public const string TypeId = "fx.ringmod";

    /// <summary>
    /// The descriptor has no control-rate ports, so no depth or mix can be set; the carrier is the
    /// only input besides the stereo pair.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "carrierIn", Name = "Carrier", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };
}
