namespace Selbevex.Core;

/// <summary>
/// Colour class for a card badge, so every surface paints the same way without guessing what a
/// string looks like.
/// </summary>
public enum ModuleBadgeTone
{
    /// <summary>The ordinary badge colour.</summary>
    Neutral,
    /// <summary>Good news.</summary>
    Good,
    /// <summary>Worth a look.</summary>
    Warn,
    /// <summary>The fault tone.</summary>
    Bad,
}
