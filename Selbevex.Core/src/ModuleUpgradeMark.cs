namespace Selbevex.Core;

/// <summary>
/// How one difference line sits, for colour and the marker before it.
/// </summary>
public enum ModuleUpgradeMark
{
    /// <summary>
    /// Colour and marker for one difference line.
    /// </summary>
    Loss,
    Gain,
    Kept,
}
