namespace Selbevex.Core;

using System.Globalization;

/// <summary>An exposed live parameter: a slot on the module that drives <paramref name="ParamId"/>.</summary>
public readonly record struct InterfaceParam(
    string Slot,
    string ParamId,
    float Min,
    float Max,
    int Choices,
    string Label)
{
    /// <summary>The slot's range: plain <c>min..max</c>, or the choice count when it is a choice.</summary>
    public string Range => Choices > 0
        ? Choices.ToString(CultureInfo.InvariantCulture) + " choices"
        : Min.ToString("R", CultureInfo.InvariantCulture) + ".." + Max.ToString("R", CultureInfo.InvariantCulture);
}

/// <summary>
/// A device's declared interface, and the only thing that matters to a caller.
///
/// Whether the device is a sample, a synth, or a theory device is a detail of how
/// it is made. A caller reads these fields and does not nesessarily know which
/// it read from. Everything a device can be asked for is written down here, and if
/// it is not written down it cannot be asked for.
/// </summary>
public sealed record ModuleInterface(
    ChainDeviceKind Kind,
    IReadOnlyList<InterfacePort> Ports,
    IReadOnlyList<InterfaceParam> Params,
    IReadOnlyList<string> Slots,
    /// <summary>Slots that hold a device, whose own interface has to be read in turn.</summary>
    IReadOnlyList<string> SubDeviceSlots,
    /// <summary>Built-in definitions a device carries.</summary>
    IReadOnlyList<KeyValuePair<string, string>> Embedded,
    /// <summary>Which Pattern alias this device edits, if that is all it is.</summary>
    PatternEditorKind PatternEditor,
    /// <summary>How many notes it will play at once; 0 where that is not declared.</summary>
    int MaxVoices);
