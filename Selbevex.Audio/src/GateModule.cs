/*
 * Declares the gate's type id, its control limits and its port and meter layout. The gate's render
 * code clamps incoming control values to these same limits, so the descriptor's ranges and the
 * processing agree. The stereo look-ahead gate reuses these ports, meters and primary controls and
 * inserts its own port between the inputs and the outputs.
 */
namespace Selbevex.Audio;

using Selbevex.Core;

/// <summary>
/// Downward gate:
/// wide open while the detector rides above the threshold, and turned down by
/// up to <c>range</c> when it falls away, so room and handling can be lowered
/// without an abrupt cut. Level can be keyed from a second, external input.
///
/// Both channels see the same gain, so a stereo pair stays put in the
/// panorama.
///
/// There is no look-ahead here; the stereo gate module adds it.
/// </summary>
public static class GateModule
{
    /// <summary>
    /// Identifies this module type; the stereo gate has its own id but copies this descriptor's
    /// contents.
    /// </summary>
    public const string TypeId = "fx.gate";
    public const string PortTolerance = "tolerance";

    /// <summary>
    /// Threshold is clamped to this range before conversion, so -80 dB opens at a detector level of
    /// 0.0001.
    /// </summary>
    public const float ThresholdMin = -80f;
    public const float ThresholdMax = 0f;
    /// <summary>
    /// Tolerance lowers the closing level below the opening one; the defaults of -40 dB and 6 dB
    /// close at about -46 dB, roughly 0.005 linear.
    /// </summary>
    public const float ToleranceMax = 24f;
    /// <summary>
    /// Attack and release are clamped to these limits before they become one-pole coefficients;
    /// AttackMin already lies above the coefficient's own 5e-5 s floor.
    /// </summary>
    public const float AttackMin = 0.0001f;
    public const float AttackMax = 0.1f;
    /// <summary>
    /// Hold is converted to whole frames, so 0.5 s is 24000 frames at 48 kHz.
    /// </summary>
    public const float HoldMax = 0.5f;
    public const float ReleaseMin = 0.001f;
    public const float ReleaseMax = 2f;
    /// <summary>
    /// At or below this range the closed gain is exactly zero rather than 10^(-90/20), about
    /// 3.2e-5, so the default range mutes fully.
    /// </summary>
    public const float RangeMin = -90f;

    /// <summary>Detector fall time.</summary>
    public const float DetectorReleaseMs = 8f;

    private static readonly string[] OffOn = ["Off", "On"];

    /// <summary>
    /// The meter ids in, gr and gate match the ids that the gate state answers in TryReadMeter; gr
    /// is reported as a positive reduction in dB and gate as openness from 0 to 1.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["threshold", "range", "release"],
        Meters =
        [
            new MeterDescriptor { Id = "in", Name = "Detector level", Kind = MeterKind.LevelDb, FloorDb = -80f },
            new MeterDescriptor
            {
                Id = "gr", Name = "Gain reduction", Kind = MeterKind.GainReductionDb,
                FloorDb = -80f, SharesTrack = true,
            },
            new MeterDescriptor { Id = "gate", Name = "Open", Kind = MeterKind.GateState },
        ],
        Ports =
        [
            new PortDescriptor
            {
                // Inputs are listed before outputs, and the stereo gate copies the non-output
                // ports first and the outputs last, so its look-ahead port lands between them.
                Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },
            new PortDescriptor
            {
                Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },
            new PortDescriptor
            {
                Id = "keyL", Name = "Key in L", Direction = PortDirection.Input, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },
            new PortDescriptor
            {
                Id = "keyR", Name = "Key in R", Direction = PortDirection.Input, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },
            new PortDescriptor
            {
                Id = "useKeySource", Name = "Side-chain", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn,
            },

            new PortDescriptor
            {
                Id = "threshold", Name = "Threshold", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = -40f, Min = ThresholdMin, Max = ThresholdMax, Kind = PortKind.Generic,
                Unit = ValueUnit.Decibels,
            },
            new PortDescriptor
            {
                Id = PortTolerance, Name = "Tolerance", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 6f, Min = 0f, Max = ToleranceMax, Kind = PortKind.Generic,
                Unit = ValueUnit.Decibels,
            },
            new PortDescriptor
            {
                Id = "attack", Name = "Attack", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0.001f, Min = AttackMin, Max = AttackMax, Kind = PortKind.Seconds,
                Unit = ValueUnit.Seconds,
            },
            new PortDescriptor
            {
                Id = "hold", Name = "Hold", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0.02f, Min = 0f, Max = HoldMax, Kind = PortKind.Seconds,
                Unit = ValueUnit.Seconds,
            },
            new PortDescriptor
            {
                Id = "release", Name = "Release", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0.1f, Min = ReleaseMin, Max = ReleaseMax, Kind = PortKind.Seconds,
                Unit = ValueUnit.Seconds,
            },
            new PortDescriptor
            {
                Id = "range", Name = "Range", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = -90f, Min = RangeMin, Max = 0f, Kind = PortKind.Generic,
                Unit = ValueUnit.Decibels,
            },
            new PortDescriptor
            {
                Id = "flip", Name = "Flip", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn,
            },

            new PortDescriptor
            {
                Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },
            new PortDescriptor
            {
                Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },
        ],
    };
}
