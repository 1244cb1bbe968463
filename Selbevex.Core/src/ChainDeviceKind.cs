namespace Selbevex.Core;

/// <summary>What a device in a channel's chain is.</summary>
public enum ChainDeviceKind
{
    /// <summary>
    /// A chain device is a generator or an effect.
    /// </summary>
    Generator,
    Effect,
    Instrument = Generator,
    Midi = Generator,
    Audio = Effect,
    Synth = Effect,
    Definition = Effect,
    Composite = Effect,
    LineGenerator = Generator,
}
