using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>gen.wavebank</c>: plays one slot of the song's wave bank. A trigger starts the slot named by
/// <c>sample</c> at <c>offset</c> (a fraction of it) at <c>speed</c> times its own rate — or, with
/// <c>fit</c>, stretched to last one bar; <c>rate</c> reports that stretch, so a pitch shifter can
/// hold the pitch. It stops when the gate closes unless <c>oneShot</c>.
/// </summary>
public static class WaveBankPlayerModule
{
    public const string TypeId = "gen.wavebank";
    private static readonly string[] OffOn = ["Off", "On"];

    private static PortDescriptor In(string id, string name, float fallback, float max, PortKind kind, string[]? choices = null) => new()
    {
        Id = id, Name = name, Direction = PortDirection.Input, Rate = PortRate.Control, Default = fallback, Min = 0f, Max = max, Kind = kind, Choices = choices,
    };

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["sample", "speed"],
        Ports =
        [
            In("sample", "Sample", 0f, 127f, PortKind.Generic), In("gate", "Gate", 0f, 1f, PortKind.Gate),
            In("trigger", "Trigger", 0f, 1f, PortKind.Gate), In("speed", "Speed", 1f, 4f, PortKind.Generic),
            In("offset", "Offset", 0f, 1f, PortKind.Level), In("fit", "Fit to bar", 0f, 1f, PortKind.Choice, OffOn),
            In("oneShot", "One shot", 0f, 1f, PortKind.Choice, OffOn),
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "rate", Name = "Rate", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 4f },
        ],
    };
}
