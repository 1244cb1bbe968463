/*
 * Declares the fx.delay module's type id and ports: a stereo echo with controls for time,
 * feedback, ping-pong, damping and mix. The ping-pong switch is a two-way choice.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.delay</c>: a stereo echo up to <see cref="MaxSeconds"/> long, its repeats fed back and
/// darkened by <c>damping</c>; <c>pingpong</c> bounces them between the sides.
/// </summary>
public static class DelayModule
{
    public const string TypeId = "fx.delay";
    /// <summary>
    /// The upper bound of the time port.
    /// </summary>
    public const float MaxSeconds = 2f;

    /// <summary>
    /// Ping-pong choice labels: index 0 is Off and index 1 is On.
    /// </summary>
    private static readonly string[] OffOn = ["Off", "On"];

    /// <summary>
    /// Time runs from 0.001 to 2 s, defaulting to 0.375 s. Feedback tops out at 0.95, so the
    /// repeats always die away. Mix defaults to 0.35.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["time", "feedback", "mix"],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "time", Name = "Time", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.375f, Min = 0.001f, Max = MaxSeconds, Kind = PortKind.Seconds, Unit = ValueUnit.Seconds },
            new PortDescriptor { Id = "feedback", Name = "Feedback", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.35f, Min = 0f, Max = 0.95f, Kind = PortKind.Level },
            new PortDescriptor { Id = "pingpong", Name = "Ping-pong", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn },
            new PortDescriptor { Id = "damping", Name = "Damping", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.3f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.35f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };
}
