using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.crossover</c> splits a stereo signal at <c>freq</c> into Linkwitz-Riley (24 dB/oct) low
/// and high bands that sum back flat; <c>fx.allpass</c> is the phase those bands sum to, for the
/// bands of a multiband rack that do not pass through a given split.
/// </summary>
public static class CrossoverModule
{
    public const string TypeId = "fx.crossover";
    public const string AllpassTypeId = "fx.allpass";

    private static PortDescriptor Audio(string id, string name, PortDirection direction) =>
        new() { Id = id, Name = name, Direction = direction, Rate = PortRate.Audio, Min = -1f, Max = 1f };

    private static PortDescriptor Frequency() => new()
    {
        Id = "freq", Name = "Frequency", Direction = PortDirection.Input, Rate = PortRate.Control,
        Default = 1000f, Min = 20f, Max = 20000f, Kind = PortKind.Hertz, Unit = ValueUnit.Hertz,
    };

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["freq"],
        Ports =
        [
            Audio("inL", "In L", PortDirection.Input), Audio("inR", "In R", PortDirection.Input), Frequency(),
            Audio("lowL", "Low L", PortDirection.Output), Audio("lowR", "Low R", PortDirection.Output),
            Audio("highL", "High L", PortDirection.Output), Audio("highR", "High R", PortDirection.Output),
        ],
    };

    public static readonly ModuleDescriptor AllpassDescriptor = new()
    {
        TypeId = AllpassTypeId,
        PrimaryPorts = ["freq"],
        Ports =
        [
            Audio("inL", "In L", PortDirection.Input), Audio("inR", "In R", PortDirection.Input), Frequency(),
            Audio("outL", "Out L", PortDirection.Output), Audio("outR", "Out R", PortDirection.Output),
        ],
    };
}
