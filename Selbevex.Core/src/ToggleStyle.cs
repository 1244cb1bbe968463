namespace Selbevex.Core;

/// <summary>How a toggle is drawn.</summary>
public enum ToggleStyle
{
    /// <summary>
    /// The style a toggle is drawn in.
    /// </summary>
    Switch,
    Button,
    Checkbox,
    Glyph,
    Chip,
}
