namespace Selbevex.Audio;

/// <summary>
/// <c>route.send</c> and <c>route.target</c>: a wireless control link inside one graph level. A
/// target's output is the sum of every send's input on the same <c>channel</c> number.
/// </summary>
public static class RouteModules
{
    public const string SendTypeId = "route.send";
    public const string TargetTypeId = "route.target";

    public static readonly ModuleDescriptor SendDescriptor = new()
    {
        TypeId = SendTypeId,
        Ports =
        [
            new PortDescriptor { Id = "in", Name = "In", Direction = PortDirection.Input, Rate = PortRate.Control, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "channel", Name = "Channel", Direction = PortDirection.Input, Rate = PortRate.Control, Max = 15f, Kind = PortKind.Generic },
        ],
    };

    public static readonly ModuleDescriptor TargetDescriptor = new()
    {
        TypeId = TargetTypeId,
        Ports =
        [
            new PortDescriptor { Id = "channel", Name = "Channel", Direction = PortDirection.Input, Rate = PortRate.Control, Max = 15f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = -1f, Max = 1f },
        ],
    };
}
