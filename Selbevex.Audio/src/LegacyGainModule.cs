/*
 * Defines the gain effect's device factory and port layout. A single module of type fx.gain is
 * wired through inL/inR and outL/outR, with a gain control from 0 to 4 that defaults to unity and
 * an Off/On mute choice.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

public static class LegacyGainModule
{
    public const string TypeId = "fx.gain";

    /// <summary>
    /// Each call builds a new module and device. The wires refer to that module's Id and leave the
    /// other end's module id unset, and no Category is assigned.
    /// </summary>
    public static ChainDevice CreateDevice()
    {
        var module = new ModuleInstance { ModuleTypeId = TypeId };
        return new ChainDevice
        {
            Name = "Gain",
            Kind = ChainDeviceKind.Effect,
            Components = { module },
            Wires =
            {
                new Wire { ToModuleId = module.Id, ToPortId = "inL",  FromPortId = "inL" },
                new Wire { ToModuleId = module.Id, ToPortId = "inR",  FromPortId = "inR" },
                new Wire { FromModuleId = module.Id, FromPortId = "outL", ToPortId = "outL" },
                new Wire { FromModuleId = module.Id, FromPortId = "outR", ToPortId = "outR" },
            },
        };
    }

    private static readonly string[] MuteChoices = ["Off", "On"];

    /// <summary>
    /// The ports are spelled out inline rather than through helpers; audio ports span -1 to 1 and
    /// set no default.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports = new[]
        {
            new PortDescriptor { Id = "inL",  Name = "In L",    Direction = PortDirection.Input,  Rate = PortRate.Audio,   Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR",  Name = "In R",    Direction = PortDirection.Input,  Rate = PortRate.Audio,   Min = -1f, Max = 1f },
            new PortDescriptor { Id = "gain", Name = "Gain",    Direction = PortDirection.Input,  Rate = PortRate.Control, Default = 1f,  Min = 0f,  Max = 4f, Kind = PortKind.Level },
            new PortDescriptor { Id = "mute", Name = "Mute",    Direction = PortDirection.Input,  Rate = PortRate.Control, Default = 0f,  Min = 0f,  Max = 1f,
                Kind = PortKind.Choice, Choices = MuteChoices },
            new PortDescriptor { Id = "outL", Name = "Out L",   Direction = PortDirection.Output, Rate = PortRate.Audio,   Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R",   Direction = PortDirection.Output, Rate = PortRate.Audio,   Min = -1f, Max = 1f },
        },
    };
}
