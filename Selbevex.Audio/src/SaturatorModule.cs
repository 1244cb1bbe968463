using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.saturator</c>: drive into a waveshaper of three characters (tube, tape, diode), level
/// kept steady as the drive rises, blended with the dry signal by <c>mix</c>.
/// </summary>
public static class SaturatorModule
{
    public const string TypeId = "fx.saturator";

    /// <summary>The most the drive multiplies the input by (drive 1).</summary>
    public const float MaxDriveGain = 8f;

    private static readonly string[] Characters = ["Tube", "Tape", "Diode"];

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["drive", "character", "mix"],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "drive", Name = "Drive", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.3f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "character", Name = "Character", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 2f, Kind = PortKind.Choice, Choices = Characters },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };
}
