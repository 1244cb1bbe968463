using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.pitchshift</c>: undoes a playback rate's pitch — with <c>on</c>, audio played at
/// <c>rate</c> times its speed is shifted by 1/<c>rate</c> (a wave-bank player's stretch, or 0.5 for
/// an octave up) through the granular shifter of <see cref="PitchShift2Module"/>; off, it passes.
/// </summary>
public static class PitchShiftModule
{
    public const string TypeId = "fx.pitchshift";
    private static readonly string[] OffOn = ["Off", "On"];

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "rate", Name = "Rate", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0.25f, Max = 4f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "on", Name = "On", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    /// <summary>The shift in semitones that undoes <paramref name="rate"/>, within the shifter's ±24.</summary>
    public static float Semitones(float rate) =>
        Math.Clamp(-12f * MathF.Log2(Math.Clamp(rate, 0.25f, 4f)), PitchShift2Module.PitchMin, PitchShift2Module.PitchMax);
}
