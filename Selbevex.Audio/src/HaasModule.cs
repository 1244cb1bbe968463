/*
 * Declares the port layout for the precedence-effect module. It has a stereo audio pair in, a
 * stereo pair out, and two control inputs: one sets the delay time and one picks the delayed side.
 * HaasState does the processing; these constants give it its clamp range and fallback delay.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

public static class HaasModule
{
    public const string TypeId = "fx.haas";

    public const float MinDelay = 0.0001f;
    /// <summary>
    /// The upper bound of the delay port, which also sizes HaasState's rings: at 48000 Hz that is
    /// ceil(4800) + 8 = 4808 samples per side.
    /// </summary>
    public const float MaxDelay = 0.1f;
    /// <summary>
    /// 5 ms. HaasState falls back to this when it is handed a non-finite delay.
    /// </summary>
    public const float DefaultDelay = 0.005f;

    public const float SideFadeMs = 12f;

    /// <summary>
    /// Choice index 0 is Left and 1 is Right. The port default of 1 selects Right, because
    /// HaasState delays the right side whenever channel is 0.5 or more.
    /// </summary>
    public static readonly string[] ChannelNames = { "Left", "Right" };

    /// <summary>Passes both sides and delays one.</summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = new[] { "delay", "channel" },
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "delay", Name = "Delay", Direction = PortDirection.Input, Rate = PortRate.Control, Default = DefaultDelay,
                Min = 0f, Max = MaxDelay, Kind = PortKind.Seconds, Unit = ValueUnit.Milliseconds },
            new PortDescriptor { Id = "channel", Name = "Channel", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f,
                Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = ChannelNames },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        },
    };
}
