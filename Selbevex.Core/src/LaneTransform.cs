namespace Selbevex.Core;

/// <summary>How a lane's values are transformed.</summary>
public enum LaneTransform
{
    /// <summary>
    /// None leaves a lane's values as they are.
    /// </summary>
    None,
    LegacyGain,
    LegacyFilterAmount,
    Direct = None,
}
