namespace Selbevex.Core;

/// <summary>
/// Which store a preset library entry targets. <see cref="Unknown"/> is a deliberate no-target value:
/// a client rendering it must simply not show a target hint for that entry.
/// </summary>
public enum PresetPackTargetKind
{
    /// <summary>No definite target.</summary>
    Unknown,
    /// <summary>The user's own preset store.</summary>
    User,
    /// <summary>The factory preset store.</summary>
    Factory,
}
