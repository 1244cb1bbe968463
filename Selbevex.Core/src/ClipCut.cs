namespace Selbevex.Core;

/// <summary>How a clip is cut.</summary>
public enum ClipCut
{
    /// <summary>
    /// None is the first value, meaning no cut.
    /// </summary>
    None,
    DeleteWhole,
    TrimEnd,
    TrimStart,
    Split,
}
