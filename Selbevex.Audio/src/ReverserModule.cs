/*
 * Describes the fx.reverser module to the host and holds the timing math that ReverserState
 * shares. The descriptor lists stereo audio inputs, controls for time, sync, note division,
 * crossfade and mix, stereo outputs and a segment-phase output. SegmentSeconds picks the segment
 * length that ReverserState.Render converts to samples. VoiceDisplay builds a preview at a fixed
 * 120 bpm.
 */
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A short stereo reverser. When sync is on the segment length is a musical note division locked to the
/// host transport; otherwise it follows its own time setting. Neighbouring segments crossfade with
/// half-sine curves.
/// </summary>
public static class ReverserModule
{
    public const string TypeId = "fx.reverser";
    public const float TimeMin = 0.01f;
    public const float TimeMax = 2f;
    public const float TimeDefault = 0.25f;
    /// <summary>Largest crossfade length as a fraction of one segment.</summary>
    public const float MaxOverlap = 0.5f;
    /// <summary>
    /// Index of the straight quarter note in the standard division list, used as the Note port's
    /// default choice.
    /// </summary>
    public static readonly int DefaultDivision =
        Array.IndexOf(TempoDivision.Standard, new TempoDivision(1, 4, NoteFeel.Straight));
    public static readonly string[] DivisionLabels =
        Array.ConvertAll(TempoDivision.Standard, d => d.Label);
    private static readonly string[] OffOn = ["Off", "On"];

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["time"],
        Meters = [new MeterDescriptor { Id = "out", Name = "Output", Kind = MeterKind.LevelDb, FloorDb = -60, Source = MeterSource.Output }],
        Ports =
        [
            new() { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new() { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new() { Id = "time", Name = "Time", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = TimeDefault, Min = TimeMin, Max = TimeMax, Kind = PortKind.Seconds, Unit = ValueUnit.Seconds },
            new() { Id = "sync", Name = "Sync", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0, Min = 0, Max = 1, Kind = PortKind.Choice, Choices = OffOn },
            new() { Id = "division", Name = "Note", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = DefaultDivision, Min = 0, Max = TempoDivision.Standard.Length - 1, Kind = PortKind.Choice, Choices = DivisionLabels },
            new() { Id = "crossfade", Name = "Crossfade", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0.1f, Min = 0, Max = 1, Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new() { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 1f, Min = 0, Max = 1, Kind = PortKind.Level, Unit = ValueUnit.Percent },
            new() { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new() { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1, Max = 1 },
            new() { Id = "phase", Name = "Segment phase", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = 0, Max = 1 },
        ],
    };

    /// <summary>
    /// Sync is a 0/1 choice, so values from 0.5 up count as on. Synced lengths come from the
    /// division at the given bpm, and only the free time is clamped to 0.01–2 s.
    /// </summary>
    public static double SegmentSeconds(float time, float sync, float division, double bpm) =>
        sync >= .5f ? TempoDivision.FromIndex(division).Seconds(bpm) : Math.Clamp(time, TimeMin, TimeMax);

    /// <summary>
    /// Delay behind the write head at this phase: the read point sits age+1 samples before the
    /// segment start while writing is age samples after it, so the delay grows from 0 to two
    /// segments. Phase 0.5 of a 0.25 s segment gives 0.25 s.
    /// </summary>
    public static double ReadDelaySegments(double phase) => 2 * Math.Clamp(phase, 0, 1);

    public static VoiceDisplay VoiceDisplay(Func<string, float> port)
    {
        // There is no transport here, so synced notes are previewed at 120 bpm.
        double bpm = 120;
        float segment = (float)SegmentSeconds(port("time"), port("sync"), port("division"), bpm);
        string note = port("sync") >= .5f ? TempoDivision.FromIndex(port("division")).Label : ValueUnits.Format(ValueUnit.Seconds, segment, false);
        // A single track whose delay climbs from 0 to two segment lengths across each segment; a
        // 0.25 s segment peaks at 0.5 s.
        var reverse = new VoiceTrack("", false, 0, 2 * segment, (p, _) => (float)(ReadDelaySegments(p) * segment));
        return new(segment, 2 * segment, [reverse], $"segments of {note}  ·  crossfade {ValueUnits.Format(ValueUnit.Percent, port("crossfade"), false)}", false);
    }
}
