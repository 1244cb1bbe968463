namespace Selbevex.Audio;

using System;
using Selbevex.Core;

// -- Beats → Time -------------------------------------------------------------------------
//
// Converts a number of beats into seconds and samples at the project tempo.

// Descriptor-only: it has no render code of its own.
public static class BeatsModule
{
    /// <summary>
    /// Converts beats to time; the descriptor holds only the ports.
    /// </summary>
    public const string TypeId = "util.beats";

    public const float MaxBeats = 128f;

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["beats"],
        Ports = [
            new PortDescriptor { Id = "beats", Name = "Beats", Direction = PortDirection.Input,
                                 Rate = PortRate.Control, Default = 1f, Min = 0f, Max = MaxBeats, Kind = PortKind.Generic },
            new PortDescriptor { Id = "seconds", Name = "Seconds", Direction = PortDirection.Output,
                                 Rate = PortRate.Control, Min = 0f, Max = 600f },
            new PortDescriptor { Id = "samples", Name = "Samples", Direction = PortDirection.Output,
                                 Rate = PortRate.Control, Min = 0f, Max = 10000000f },
        ],
    };

    /// <summary>
    /// Both inputs are raised to at least 1, so zero or negative values never divide by zero. 88200
    /// bar frames at 4 beats per bar give 22050.
    /// </summary>
    public static double FramesPerBeat(int barFrames, int beatsPerBar)
        => (double)Math.Max(1, barFrames) / Math.Max(1, beatsPerBar);
}
