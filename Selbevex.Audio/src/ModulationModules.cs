using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The modulation sources and scalers: <c>mod.lfo</c> (a cyclic wave, free or locked to the bar),
/// <c>mod.amount</c> (a source scaled by a depth), <c>mod.follower</c> (the level of an audio
/// signal) and <c>mod.drift</c> (a slow random wander). All are control-rate, bipolar unless noted.
/// </summary>
public static class ModulationModules
{
    public const string LfoTypeId = "mod.lfo";
    public const string AmountTypeId = "mod.amount";
    public const string FollowerTypeId = "mod.follower";
    public const string DriftTypeId = "mod.drift";

    /// <summary>Pattern ticks per bar, the unit of the LFO's <c>tick</c> period.</summary>
    public const int TicksPerBar = 192;

    private static readonly string[] LfoWaves = ["Sine", "Triangle", "Saw", "Square", "Sample & hold"];
    private static readonly string[] OffOn = ["Off", "On"];
    private static readonly string[] Modes = ["Once", "Loop", "Ping-pong", "Reverse"];

    private static PortDescriptor In(string id, string name, float fallback, float min, float max, PortKind kind = PortKind.Generic,
        string[]? choices = null) => new()
    {
        Id = id, Name = name, Direction = PortDirection.Input, Rate = PortRate.Control, Default = fallback, Min = min, Max = max,
        Kind = kind, Choices = choices,
    };

    private static PortDescriptor Out(float min) =>
        new() { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = min, Max = 1f };

    /// <summary>
    /// Synced, one cycle lasts <c>tick</c> pattern ticks, or <c>division</c> bars while no tick is set;
    /// free, <c>rate</c> cycles a second. A custom shape (see <see cref="LfoShape"/>) replaces the wave.
    /// </summary>
    public static readonly ModuleDescriptor LfoDescriptor = new()
    {
        TypeId = LfoTypeId,
        PrimaryPorts = ["rate", "wave"],
        Ports =
        [
            In("rate", "Rate", 1f, 0.01f, 20f, PortKind.Hertz), In("wave", "Wave", 0f, 0f, LfoWaves.Length - 1, PortKind.Choice, LfoWaves),
            In("sync", "Sync", 0f, 0f, 1f, PortKind.Choice, OffOn), In("division", "Division (bars)", 0.25f, 1f / 64f, 8f),
            In("tick", "Period (ticks)", 0f, 0f, 8 * TicksPerBar), In("mode", "Mode", (float)LfoMode.Infinite, 0f, 3f, PortKind.Choice, Modes),
            Out(-1f),
        ],
    };

    public static readonly ModuleDescriptor AmountDescriptor = new()
    {
        TypeId = AmountTypeId,
        Ports = [In("source", "Source", 0f, -1f, 1f, PortKind.Level), In("depth", "Depth", 1f, -1f, 1f, PortKind.Level), Out(-1f)],
    };

    /// <summary>The envelope of the louder side, rising at <c>attack</c> and falling at <c>release</c>; 0..1.</summary>
    public static readonly ModuleDescriptor FollowerDescriptor = new()
    {
        TypeId = FollowerTypeId,
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            In("attack", "Attack", 0.01f, 0.0001f, 1f, PortKind.Seconds), In("release", "Release", 0.1f, 0.005f, 2f, PortKind.Seconds),
            Out(0f),
        ],
    };

    /// <summary>A smooth wander between random points, <c>rate</c> of them a second.</summary>
    public static readonly ModuleDescriptor DriftDescriptor = new()
    {
        TypeId = DriftTypeId,
        Ports = [In("rate", "Rate", 0.3f, 0f, 5f, PortKind.Hertz), Out(-1f)],
    };
}
