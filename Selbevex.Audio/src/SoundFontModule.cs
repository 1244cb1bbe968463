/*
 * Declares the ports of gen.soundfont: note inputs (pitch, gate, trigger, velocity), tone, tune, a
 * content-handle font port and preset, with stereo audio out. SoundFontNode reads these ports by
 * their ids and hands the values to SoundFontState, so an id changed here must change there too.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>gen.soundfont</c>: a SoundFont sampler voice. The font is the component's
/// <see cref="ModuleInstance.SoundFontId"/> or a content handle on <c>font</c>; <c>preset</c> picks
/// the font's program, <c>tone</c> its brightness and <c>tune</c> a pitch offset in semitones.
/// </summary>
public static class SoundFontModule
{
    public const string TypeId = "gen.soundfont";

    /// <summary>
    /// Pitch defaults to 60 within 0..127. Font holds a content handle up to int.MaxValue; the node
    /// rounds it and treats 0 or less as no font. Preset is rounded and clamped to a program
    /// 0..127. Tune's ±24 semitones stays inside the synthesiser's 48-semitone bend range.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["preset", "tone"],
        Ports =
        [
            new PortDescriptor { Id = "pitch", Name = "Pitch", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 60f, Min = 0f, Max = 127f, Kind = PortKind.Pitch },
            new PortDescriptor { Id = "gate", Name = "Gate", Direction = PortDirection.Input, Rate = PortRate.Control, Max = 1f, Kind = PortKind.Gate },
            new PortDescriptor { Id = "trigger", Name = "Trigger", Direction = PortDirection.Input, Rate = PortRate.Control, Max = 1f, Kind = PortKind.Gate },
            new PortDescriptor { Id = "velocity", Name = "Velocity", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "tone", Name = "Tone", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "tune", Name = "Tune", Direction = PortDirection.Input, Rate = PortRate.Control, Min = -24f, Max = 24f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "font", Name = "Font", Direction = PortDirection.Input, Rate = PortRate.Control, Max = int.MaxValue, Kind = PortKind.Content },
            new PortDescriptor { Id = "preset", Name = "Preset", Direction = PortDirection.Input, Rate = PortRate.Control, Max = 127f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };
}
