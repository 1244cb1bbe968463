namespace Selbevex.Core;

/// <summary>
/// How a pack check came out, and the only fact about it the caller is allowed to branch on.
/// </summary>
public enum ModuleCheckState
{
    /// <summary>A clean bill.</summary>
    Ok,
    /// <summary>Something to hear about, not a decision the caller makes.</summary>
    Warning,
    /// <summary>Refused.</summary>
    Refusal,
}
