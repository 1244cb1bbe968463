namespace Selbevex.Core;

/// <summary>
/// The Preferences window's remembered size, stored as "<c>width</c>x<c>height</c>".
/// </summary>
public static class PreferencesWindowSize
{
    public const float DefaultWidth = 820f;
    public const float DefaultHeight = 680f;

    /// <summary>The smallest remembered size that is accepted.</summary>
    public const float MinWidth = 620f;
    public const float MinHeight = 440f;

    /// <summary>
    /// Math.Round takes the float as a double and rounds halves to even. Invariant formatting keeps
    /// group separators out, so 820.4 by 680.6 becomes "820x681".
    /// </summary>
    public static string Format(float width, float height) =>
        FormattableString.Invariant($"{(int)Math.Round(width)}x{(int)Math.Round(height)}");

    /// <summary>False for blank, malformed or non-positive input (the caller keeps its default).</summary>
    public static bool TryParse(string raw, out float width, out float height)
    {
        width = height = 0f;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        // Either case of x separates the parts. Anything with more or fewer than two parts, such
        // as "820x680x1", fails.
        var parts = raw.Trim().Split('x', 'X');
        if (parts.Length != 2) return false;
        if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float parsedWidth)) return false;
        if (!float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float parsedHeight)) return false;
        // NaN is tested separately because NaN <= 0 is false and would otherwise pass.
        if (float.IsNaN(parsedWidth) || float.IsNaN(parsedHeight) || parsedWidth <= 0f || parsedHeight <= 0f) return false;
        width = parsedWidth;
        height = parsedHeight;
        return true;
    }

    /// <summary>Blank or malformed → the default, capped at the available area. A remembered
    /// size below the minimum or one that no longer fits the available area falls back to the
    /// default rather than opening off the visible desktop.</summary>
    public static (float Width, float Height) Fit(string saved, float availableWidth, float availableHeight)
    {
        // A saved "600x500" is below the minimum width, so the default applies. On a 700 by 600
        // area that default becomes (700, 600).
        if (TryParse(saved, out float width, out float height)
            && width >= MinWidth && height >= MinHeight
            && width <= availableWidth && height <= availableHeight)
            return (width, height);
        // Each axis is capped on its own, so the result can be narrower than the default but still
        // at full default height.
        return (Math.Min(DefaultWidth, availableWidth), Math.Min(DefaultHeight, availableHeight));
    }
}
