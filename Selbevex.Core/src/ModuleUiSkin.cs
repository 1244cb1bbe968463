using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// A user-made UI theme: the palette and control skin a module draws its
/// window with (<see cref="ModuleUiThemePackage"/> is how one travels).
/// </summary>
/// <remarks>
/// <para>
/// Every colour is "#RRGGBB". The fields mirror the interface's named
/// colours, plus a <see cref="Skin"/> choice.
/// </para>
/// <para>
/// The two images are optional and ride inside the theme as standard
/// base64, so a theme stays one portable file. <see cref="BackgroundImage"/>
/// is the window backdrop; <see cref="ControlFaceImage"/> paints the
/// control faces.
/// </para>
/// </remarks>
public sealed record ModuleUiTheme
{
    /// <summary>
    /// Only Id "studio", compared case-sensitively, marks the default theme.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";

    public string Background { get; init; } = "";
    public string Background2 { get; init; } = "";
    public string PanelFill { get; init; } = "";
    public string Accent { get; init; } = "";
    public string ControlFace { get; init; } = "";
    public string ControlTrack { get; init; } = "";
    public string Text { get; init; } = "";
    public string DimText { get; init; } = "";

    /// <summary>
    /// Read refuses any value that is not defined in UiControlSkin.
    /// </summary>
    public UiControlSkin Skin { get; init; }

    /// <summary>
    /// An interface font family name ("DejaVu Mono"), or empty for the
    /// studio typeface. <see cref="ModuleUiThemePackage.Read"/> drops a
    /// family this build does not have rather than rendering fallback type
    /// and calling it a font.
    /// </summary>
    public string FontFamily { get; init; } = "";

    /// <summary>Whether the interface's labels render uppercase.</summary>
    public bool UppercaseLabels { get; init; }

    /// <summary>Base64 PNG backdrop, or empty for a flat fill.</summary>
    public string BackgroundImage { get; init; } = "";

    /// <summary>Base64 PNG for control faces, or empty for flat.</summary>
    public string ControlFaceImage { get; init; } = "";

    /// <summary>Whether this theme carries any images at all.</summary>
    public bool HasImages =>
        !string.IsNullOrEmpty(BackgroundImage) || !string.IsNullOrEmpty(ControlFaceImage);

    /// <summary>True for the shipped default every window starts from.</summary>
    public bool IsDefault => Id == "studio";
}

/// <summary>
/// A theme on disk: <c>.ezuitheme</c>, a small tagged JSON file.
/// </summary>
/// <remarks>
/// Reading caps each embedded image before it is used, and keeps only
/// known font families so a theme cannot name something the drawing has
/// never heard of.
/// </remarks>
public sealed class ModuleUiThemePackage
{
    /// <summary>The format marker: refuses arbitrary JSON.</summary>
    public const string FormatMarker = "selbevex.ui-theme";

    public const int CurrentVersion = 1;

    /// <summary>
    /// The most an embedded image may decode to bytes (2 MiB). A window
    /// backdrop does not need to be much larger than its window.
    /// </summary>
    public const int MaxImageBytes = 2 * 1024 * 1024;

    /// <summary>The extension themes are traded under.</summary>
    public const string Extension = ".ezuitheme";

    [JsonPropertyName("format")] public string Format { get; set; } = FormatMarker;
    [JsonPropertyName("formatVersion")] public int FormatVersion { get; set; } = 1;
    [JsonPropertyName("author")] public string Author { get; set; } = "";
    [JsonPropertyName("theme")] public ModuleUiTheme? Theme { get; set; }

    /// <summary>
    /// Reads a theme, validating everything a hostile file might lie about.
    /// </summary>
    public static (ModuleUiTheme? Theme, Failure? Failure) Read(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0)
            return (null, new Failure("That file is empty."));

        ModuleUiThemePackage? package;
        try
        {
            package = JsonSerializer.Deserialize<ModuleUiThemePackage>(
                System.Text.Encoding.UTF8.GetString(bytes),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception exception)
        {
            // Any parse failure, including a wrong value type, becomes a Failure, so bad content
            // never throws out of Read.
            return (null, new Failure("That is not a readable theme file (" + exception.Message + ")."));
        }

        // The marker match ignores case, and JSON that parses to null lands here too.
        if (package is null || !string.Equals(package.Format, FormatMarker, StringComparison.OrdinalIgnoreCase))
            return (null, new Failure("That file is not an selbevex UI theme."));
        // A missing version keeps the default of 1, and only versions above 1 are refused.
        if (package.FormatVersion > 1)
            return (null, new Failure(
                "That theme was made by a newer version of selbevex studio (format "
                + package.FormatVersion + "). Update, and it will import."));
        // A blank or whitespace Id counts as no theme.
        if (package.Theme is null || string.IsNullOrWhiteSpace(package.Theme.Id))
            return (null, new Failure("That theme file has no theme in it."));

        var theme = package.Theme;
        // JSON deserialisation accepts any integer for an enum, such as 99, without failing, so
        // undefined skins are caught here.
        if (!Enum.IsDefined(typeof(UiControlSkin), theme.Skin))
            return (null, new Failure("That theme asks for a control skin this build does not have."));

        // A family this build does not have renders fallback type and calls
        // it a font: drop it rather than refuse a theme whose every other
        // colour is fine.
        if (!string.IsNullOrEmpty(theme.FontFamily) && !ModuleUiThemes.KnownFonts.Contains(theme.FontFamily))
            theme = theme with { FontFamily = "" };

        // Images are checked in this order and the first failure returns, so a bad background
        // image is reported even when the control face image is also bad.
        foreach (var image in new[]
        {
            ("background image", theme.BackgroundImage),
            ("control face image", theme.ControlFaceImage),
        })
        {
            if (string.IsNullOrEmpty(image.Item2))
                continue;
            byte[] decoded;
            try { decoded = Convert.FromBase64String(image.Item2); }
            catch (FormatException)
            {
                return (null, new Failure("That theme's " + image.Item1 + " is corrupt."));
            }
            // The cap applies to decoded bytes, not to the base64 text, which runs about four
            // characters per three bytes. The KB figures truncate, so 2,097,153 bytes reports
            // "2048 KB" against a limit of "2048 KB".
            if (decoded.Length > MaxImageBytes)
                return (null, new Failure(
                    "That theme's " + image.Item1 + " is " + (decoded.Length / 1024) + " KB; the limit is "
                    + (MaxImageBytes / 1024) + " KB."));
        }

        // This may be a copy of the package's theme with the font family cleared, not the
        // deserialised instance.
        return (theme, null);
    }

    /// <summary>Serialises a theme for sharing: one readable JSON file.</summary>
    public static byte[] Write(ModuleUiTheme theme, string author = "")
    {
        ArgumentNullException.ThrowIfNull(theme);
        // Format and FormatVersion come from their defaults, and a null author is written as "".
        var package = new ModuleUiThemePackage { Theme = theme, Author = author ?? "" };
        var text = JsonSerializer.Serialize(
            package, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        return System.Text.Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// A file name a theme saves as: letters, digits, dashes and underscores
    /// stay, anything else becomes a dash, under the theme's own extension.
    /// </summary>
    public static string FileNameFor(ModuleUiTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        // A blank or whitespace Name falls back to Id. For example, "Night Owl!" gives
        // "Night-Owl-.ezuitheme", and non-ASCII letters such as "é" are kept.
        var name = string.IsNullOrWhiteSpace(theme.Name) ? theme.Id : theme.Name;
        var safe = new System.Text.StringBuilder();
        foreach (var character in name)
            safe.Append(char.IsLetterOrDigit(character) || character is '-' || character is '_'
                ? character
                : '-');
        // The builder is empty only when the chosen name is empty. Whitespace becomes dashes.
        return (safe.Length == 0 ? "theme" : safe.ToString()) + Extension;
    }

    /// <summary>Why a theme file could not be read.</summary>
    public sealed record Failure(string Reason);
}
