/*
 * Declares the fx.comb module's type id and its port set: stereo audio in and out, with delay,
 * feedback, feedforward, polarity and mix controls. CombState does the rendering and shares
 * MaxDelayMs with this file, using it both to size its buffers and to clamp the delay.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.comb</c>: a comb filter, the input plus a copy <c>delayMs</c> later (feedforward) and
/// its own output fed back (feedback); <c>polarity</c> inverts both taps, moving the teeth to the
/// odd harmonics. Blended with the dry signal by <c>mix</c>.
/// </summary>
public static class CombModule
{
    public const string TypeId = "fx.comb";
    /// <summary>
    /// This sets the delay port's maximum, and CombState sizes its history lines from it.
    /// </summary>
    public const float MaxDelayMs = 50f;

    /// <summary>
    /// Polarity is a choice index: 0 is Positive and 1 is Negative.
    /// </summary>
    private static readonly string[] Polarities = ["Positive", "Negative"];

    /// <summary>
    /// Feedback is limited to ±0.95 so the loop gain stays below one; CombState clamps to the same
    /// range. With feedforward defaulting to 0, the default is a pure feedback comb.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["delayMs", "feedback", "mix"],
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "delayMs", Name = "Delay (ms)", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 5f, Min = 0.1f, Max = MaxDelayMs, Kind = PortKind.Generic },
            new PortDescriptor { Id = "feedback", Name = "Feedback", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.3f, Min = -0.95f, Max = 0.95f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "feedforward", Name = "Feedforward", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "polarity", Name = "Polarity", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = Polarities },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };
}
