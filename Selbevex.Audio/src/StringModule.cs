using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>gen.string</c>: a plucked or struck string (Karplus–Strong). A trigger fills one period of a
/// delay line at the played pitch with a burst — noise for Pluck, a soft half-sine for Strike —
/// combed at the pluck <c>position</c>; the loop then rings down over <c>decay</c> (0..1, up to
/// <see cref="MaxDecaySeconds"/>) through a low pass set by <c>damping</c>.
/// </summary>
public static class StringModule
{
    public const string TypeId = "gen.string";
    public const float MaxDecaySeconds = 10f;
    private static readonly string[] Excitations = ["Pluck", "Strike"];

    private static PortDescriptor In(string id, string name, float fallback, float min, float max, PortKind kind, string[]? choices = null) => new()
    {
        Id = id, Name = name, Direction = PortDirection.Input, Rate = PortRate.Control, Default = fallback, Min = min, Max = max, Kind = kind, Choices = choices,
    };

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["decay", "damping"],
        Ports =
        [
            In("pitch", "Pitch", 60f, 0f, 127f, PortKind.Pitch), In("trigger", "Trigger", 0f, 0f, 1f, PortKind.Gate),
            In("decay", "Decay", 0.8f, 0f, 1f, PortKind.Level), In("damping", "Damping", 0.3f, 0f, 1f, PortKind.Level),
            In("position", "Position", 0.25f, 0f, 0.5f, PortKind.Level), In("excite", "Excite", 0f, 0f, 1f, PortKind.Choice, Excitations),
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };
}
