/*
 * Declares the port layouts of six effect module types, each keyed by a type-id string, and builds
 * a compressor device that is already wired. Every descriptor has stereo audio inputs inL/inR and
 * outputs outL/outR in −1..1. Between them sit control ports, each giving a default, a range and a
 * kind. Choice ports hold an index into one of the string arrays declared here, with a range of 0
 * to count − 1. Only the compressor adds key inputs, a primary-port list and three meters with a
 * −48 dB floor, where gain reduction and threshold share one track. Chorus and flanger expose only
 * a mix control.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Effect-class synth modules (Editor R1.3c.1): Phaser, Formant, MultiFilter, Compressor,
/// Chorus and Flanger. The Compressor has a real sidechain input (detection from key),
/// following the <c>fx.ducker</c> precedent.
/// </summary>
public static class SynthEffectModules
{
    /// <summary>
    /// A ModuleInstance's ModuleTypeId and a descriptor's TypeId both hold these strings, as
    /// CreateCompressorDevice shows. Renaming one therefore has to be matched wherever that id is
    /// stored or compared.
    /// </summary>
    public const string PhaserTypeId = "fx.phaser";
    public const string MultiFilterTypeId = "fx.multifilter";
    public const string CompressorTypeId = "fx.compressor";
    public const string ChorusTypeId = "fx.chorus";
    public const string FlangerTypeId = "fx.flanger";
    public const string FormantTypeId = "fx.formant";

    /// <summary>
    /// Listed in the same order as the kind cases in MultiFilterState.Render (0 low-pass, 1
    /// high-pass, 2 band-pass, anything else notch), and the kind port's range 0..3 covers exactly
    /// these four entries.
    /// </summary>
    private static readonly string[] FilterKindChoices = { "Low pass", "High pass", "Band pass", "Notch" };
    /// <summary>
    /// Index 0 is the 12 dB/oct default of the poles port and index 1 is 24 dB/oct, matching that
    /// port's 0..1 range.
    /// </summary>
    private static readonly string[] FilterSlopeChoices = { "12 dB/oct", "24 dB/oct" };
    /// <summary>
    /// Shared by useKeySource and autoMakeup; both default to 0, which selects Off, so a fresh
    /// compressor neither detects from the key nor applies automatic makeup.
    /// </summary>
    private static readonly string[] OffOn = { "Off", "On" };
    /// <summary>
    /// Indexed by the detect port, whose default 0 selects Peak.
    /// </summary>
    private static readonly string[] PeakRms = { "Peak", "RMS" };

    // --- Phaser ----------------------------------------------------------------------------

    public static readonly ModuleDescriptor PhaserDescriptor = new()
    {
        TypeId = PhaserTypeId,
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "rate", Name = "Rate (Hz)", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0.02f, Max = 10f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "depth", Name = "Depth", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "feedback", Name = "Feedback", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.3f, Min = 0f, Max = 0.95f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        },
    };

    // --- Formant ---------------------------------------------------------------------------

    private static readonly string[] VowelChoices = { "A", "E", "I", "O", "U" };

    /// <summary>
    /// Here vowel is a continuous 0..1 level rather than a Choice port. Shift is the only bipolar
    /// control (−1..1, default 0), mix defaults to 0.7, and lows and highs default to 0.
    /// </summary>
    public static readonly ModuleDescriptor FormantDescriptor = new()
    {
        TypeId = FormantTypeId,
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "vowel", Name = "Vowel", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "resonance", Name = "Resonance", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.45f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "shift", Name = "Shift", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.7f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "lows", Name = "Lows", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "highs", Name = "Highs", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        },
    };

    // --- MultiFilter -----------------------------------------------------------------------

    public static readonly ModuleDescriptor MultiFilterDescriptor = new()
    {
        TypeId = MultiFilterTypeId,
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "kind", Name = "Kind", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 3f, Kind = PortKind.Choice, Choices = FilterKindChoices },
            new PortDescriptor { Id = "cutoff", Name = "Cutoff (Hz)", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1000f, Min = 20f, Max = 12000f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "resonance", Name = "Resonance", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.7071f, Min = 0.5f, Max = 10f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "drive", Name = "Drive", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "poles", Name = "Slope", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = FilterSlopeChoices },
            // Parallel-filter blend knob: drier/wetter against the dry input.
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        },
    };

    // --- Compressor --------------------------------------------------------------------------

    public static readonly ModuleDescriptor CompressorDescriptor = new()
    {
        TypeId = CompressorTypeId,
        PrimaryPorts = ["threshold", "ratio", "attack", "release", "makeup"],
        Meters =
        [
            new MeterDescriptor { Id = "in", Name = "Input level", Kind = MeterKind.LevelDb, FloorDb = -48f },
            // Shared with the Threshold row so "how far gain reduction travels against the
            // threshold" reads as one picture in a single-device view instead of two unrelated
            // bars that also disagree in sign.
            new MeterDescriptor { Id = "gr", Name = "Gain reduction", Kind = MeterKind.GainReductionDb, FloorDb = -48f, SharesTrack = true },
            new MeterDescriptor { Id = "thr", Name = "Threshold", Kind = MeterKind.ThresholdDb, FloorDb = -48f, SharesTrack = true },
        ],
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            // Side-chain source input, like fx.ducker's key input.
            new PortDescriptor { Id = "keyL", Name = "Key in L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "keyR", Name = "Key in R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            // Cue selector: a wired key alone doesn't switch detection to it — switching needs
            // an explicit control.
            new PortDescriptor { Id = "useKeySource", Name = "Use key source", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn },
            // UI-016: the Threshold/Ratio/Knee/Detect rows read dB/ms/dimensionless at a glance.
            new PortDescriptor { Id = "threshold", Name = "Threshold (dB)", Direction = PortDirection.Input, Rate = PortRate.Control, Default = -18f, Min = -60f, Max = 0f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "ratio", Name = "Ratio", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 4f, Min = 1f, Max = 20f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "knee", Name = "Knee (dB)", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 24f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "detect", Name = "Detect", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = PeakRms },
            new PortDescriptor { Id = "attack", Name = "Attack", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.01f, Min = 0.0005f, Max = 0.5f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "release", Name = "Release", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.15f, Min = 0.01f, Max = 2f, Kind = PortKind.Seconds },
            // Linear makeup gain (0..4) remains the automatable source; makeupDb/autoMakeup
            // sit alongside it.
            new PortDescriptor { Id = "makeup", Name = "Makeup gain", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 0f, Max = 4f, Kind = PortKind.Level },
            new PortDescriptor { Id = "makeupDb", Name = "Makeup", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 24f, Kind = PortKind.Generic, Unit = ValueUnit.Decibels },
            new PortDescriptor { Id = "autoMakeup", Name = "Auto makeup", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn },
            new PortDescriptor { Id = "scHighPass", Name = "Side-chain high-pass", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 500f, Kind = PortKind.Hertz, Unit = ValueUnit.Hertz },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        },
    };

    /// <summary>
    /// fx.compressor as a complete chain device: one compressor wired from the device's
    /// stereo inputs to its stereo outputs.
    /// </summary>
    public static ChainDevice CreateCompressorDevice()
    {
        // Created first so that its Id can be used by all four wires. Each wire leaves the module
        // id unset on the device side, so the device's own inL/inR feed the compressor and its
        // outL/outR become the device outputs. keyL and keyR stay unwired and useKeySource
        // defaults to Off, so the sidechain stays unused until it is both wired and switched on.
        var compressor = new ModuleInstance { ModuleTypeId = CompressorTypeId };
        return new ChainDevice
        {
            Name = "Compressor",
            Kind = ChainDeviceKind.Synth,
            Category = "Compressor",
            Components = { compressor },
            Wires =
            {
                new Wire { ToModuleId = compressor.Id, ToPortId = "inL", FromPortId = "inL" },
                new Wire { ToModuleId = compressor.Id, ToPortId = "inR", FromPortId = "inR" },
                new Wire { FromModuleId = compressor.Id, FromPortId = "outL", ToPortId = "outL" },
                new Wire { FromModuleId = compressor.Id, FromPortId = "outR", ToPortId = "outR" },
            },
        };
    }

    // --- Chorus (R1.3c.1.2.1 MIL-022) -------------------------------------------------------

    public static readonly ModuleDescriptor ChorusDescriptor = new()
    {
        TypeId = ChorusTypeId,
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        },
    };

    // --- Flanger (R1.3c.1.2.1 MIL-022) ------------------------------------------------------

    public static readonly ModuleDescriptor FlangerDescriptor = new()
    {
        TypeId = FlangerTypeId,
        Ports = new[]
        {
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        },
    };
}
