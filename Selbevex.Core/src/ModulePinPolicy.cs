namespace Selbevex.Core;

/// <summary>Which version of a module is used.</summary>
public enum ModulePinPolicy
{
    /// <summary>
    /// Latest compatible version, or a pinned one.
    /// </summary>
    LatestCompatible,
    Pinned,
}
