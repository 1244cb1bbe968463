using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>util.zone</c>: how much a note belongs to a key and velocity zone, 1 inside it, fading to 0
/// over <c>keyFade</c> semitones and <c>velFade</c> of velocity outside it (0 at once without fades).
/// </summary>
public static class ZoneModule
{
    public const string TypeId = "util.zone";

    private static PortDescriptor In(string id, string name, float fallback, float max, PortKind kind) => new()
    {
        Id = id, Name = name, Direction = PortDirection.Input, Rate = PortRate.Control, Default = fallback, Min = 0f, Max = max, Kind = kind,
    };

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports =
        [
            In("pitch", "Pitch", 60f, 127f, PortKind.Pitch), In("velocity", "Velocity", 1f, 1f, PortKind.Level),
            In("loKey", "Low key", 0f, 127f, PortKind.Pitch), In("hiKey", "High key", 127f, 127f, PortKind.Pitch),
            In("loVel", "Low velocity", 0f, 1f, PortKind.Level), In("hiVel", "High velocity", 1f, 1f, PortKind.Level),
            In("keyFade", "Key fade", 0f, 24f, PortKind.Generic), In("velFade", "Velocity fade", 0f, 1f, PortKind.Level),
            new PortDescriptor { Id = "out", Name = "Weight", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
        ],
    };

    /// <summary>1 within lo..hi, falling linearly to 0 over <paramref name="fade"/> outside it.</summary>
    public static float Weight(float value, float lo, float hi, float fade)
    {
        var outside = value < lo ? lo - value : value > hi ? value - hi : 0f;
        if (outside <= 0f) return 1f;
        return fade > 0f ? Math.Max(0f, 1f - outside / fade) : 0f;
    }
}
