using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The non-real-time (TriggerFX) slot types a TFX lane applies to a channel's rendered bar, with
/// the parameters their slots carry (see <see cref="LegacyTriggerFxSlots"/>): <c>param</c> (the
/// effect's amount: semitones, repeats, curve, gate pattern), <c>ratio</c> (a playback rate),
/// <c>source</c> (which segment is read), <c>anchor</c>, <c>dry</c>, <c>grid4</c>, <c>wrap</c>,
/// <c>seed</c> and <c>flip</c> (how the bar buffer is read).
/// </summary>
public static class NrtModules
{
    public static readonly string[] TypeIds =
    [
        "nrt.pitch", "nrt.retrigger", "nrt.segment", "nrt.stretch", "nrt.shuffle", "nrt.stop", "nrt.ramp",
        "nrt.double", "nrt.half", "nrt.reverse", "nrt.mute", "nrt.gate", "nrt.inplace",
    ];

    private static readonly string[] Params = ["param", "ratio", "source", "anchor", "dry", "grid4", "wrap", "seed", "flip"];

    public static IEnumerable<ModuleDescriptor> Descriptors { get; } = TypeIds.Select(id => new ModuleDescriptor
    {
        TypeId = id,
        Ports = Params.Select(p => new PortDescriptor
        {
            Id = p, Name = p, Direction = PortDirection.Input, Rate = PortRate.Control,
            Default = p == "ratio" ? 1f : 0f, Min = p == "param" ? -64f : 0f, Max = 64f, Kind = PortKind.Generic,
        }).ToArray(),
    }).ToArray();
}
