namespace Selbevex.Core;

/// <summary>
/// What a change to the edit history records.
/// </summary>
public enum EditHistoryChangeKind
{
    /// <summary>A fresh edit.</summary>
    Applied,

    /// <summary>
    /// An edit that continued an open burst.
    /// </summary>
    Coalesced,

    /// <summary>A step back.</summary>
    Undone,

    /// <summary>A step forward.</summary>
    Redone,
}
