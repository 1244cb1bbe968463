namespace Selbevex.Core;

/// <summary>
/// What a clip's single-click does to the song's clip selection.
/// </summary>
public enum ClipClickAction
{
    /// <summary>Select this clip alone (replace the selection).</summary>
    SelectOnly,

    /// <summary>
    /// Like <see cref="SelectOnly"/>, but deferred: a plain (unmodified) press on
    /// a clip already selected alongside other clips keeps the whole
    /// multi-selection, so that dragging the group still works.
    /// </summary>
    SelectOnlyLater,

    /// <summary>A modifier-click on a clip not yet selected: add it to the selection.</summary>
    Add,

    /// <summary>A modifier-click on a clip that is already selected.</summary>
    ClearAll,

    /// <summary>Leave the current selection untouched — the second click of a double-click.</summary>
    KeepSelected,
}

/// <summary>
/// Pure decision for what a clip's single-click does to the song's clip
/// selection, so the rule set is testable without any pointer machinery.
/// </summary>
public static class ClipClickSelection
{
    /// <summary>
    /// Decides — from whether the press carries the modifier, whether the
    /// clicked clip is already selected, how many clips are selected altogether,
    /// and whether this is a double-click's second click — what the click does.
    /// </summary>
    public static ClipClickAction Decide(bool modifier, bool clickedSelected, int selectedCount, bool secondClickOfDouble)
    {
        // This is checked first, so a double-click never changes the selection, with or without
        // the modifier.
        if (secondClickOfDouble)
        {
            return ClipClickAction.KeepSelected;
        }

        // With the modifier held, the selection size plays no part; only whether the clicked clip
        // is already selected matters.
        if (modifier)
        {
            // ClearAll is returned for a modifier-click on a clip that is already selected.
            return clickedSelected ? ClipClickAction.ClearAll : ClipClickAction.Add;
        }

        // A multi-selection holds still on a press so dragging it works; a lone
        // selection is the plain single click's SelectOnly.
        return clickedSelected && selectedCount > 1 ? ClipClickAction.SelectOnlyLater : ClipClickAction.SelectOnly;
    }
}
