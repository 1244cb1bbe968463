/*
 * Names filter kinds, then adds aliases that reuse earlier values.
 */
namespace Selbevex.Core;

/// <summary>Kinds of filter.</summary>
public enum FilterKind
{
    LowPass,
    HighPass,
    RateCrush,
    BitCrush,
    Clipper,
    SideChain,
    InverseChain,
    Reverb,
    Downsample = RateCrush,
    Distortion = Clipper,
    /// <summary>
    /// SideChainHigh and SideChainInverse both equal InverseChain, not SideChain.
    /// </summary>
    SideChainLow = SideChain,
    SideChainHigh = InverseChain,
    SideChainInverse = InverseChain,
}
