/*
 * Round-trips a theme through the theme package format and checks how built-in and embedded themes
 * resolve. Then feeds Read malformed files and checks each failure reason, since Read returns a
 * theme or a failure instead of throwing.
 */
using System.Text;
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class ThemeTests
{
    [Fact]
    public void Theme_package_round_trips_and_built_in_themes_resolve()
    {
        // Built-in ids match without regard to case; the copy changes the id, name and font and
        // adds a small background image.
        var theme = ModuleUiThemes.Resolve("NEON") with { Id = "mine", Name = "Night Owl!", FontFamily = ModuleUiThemes.FontBold, BackgroundImage = Convert.ToBase64String([1, 2, 3]) };
        var (back, failure) = ModuleUiThemePackage.Read(ModuleUiThemePackage.Write(theme, "me"));
        Assert.Null(failure);
        Assert.Equal(theme, back);
        // Characters other than letters and digits become hyphens, so 'Night Owl!' gives
        // 'Night-Owl-'.
        Assert.Equal("Night-Owl-.ezuitheme", ModuleUiThemePackage.FileNameFor(theme));

        // Unknown ids and a missing layout fall back to the Studio instance itself.
        Assert.Same(ModuleUiThemes.Studio, ModuleUiThemes.Resolve("gone"));
        Assert.Same(ModuleUiThemes.Studio, ModuleUiThemes.For(null));
        Assert.Equal("rack", ModuleUiThemes.For(new ModuleUiLayout { ThemeId = "Rack" }).Id);
        // A layout's embedded theme wins over its theme id.
        Assert.Same(theme, ModuleUiThemes.For(new ModuleUiLayout { ThemeId = "rack", EmbeddedTheme = theme }));
    }

    [Fact]
    public void Theme_read_refuses_what_a_file_lies_about_and_drops_unknown_fonts()
    {
        // Returns only the failure reason, which is null when the file reads.
        static string Read(string json) => ModuleUiThemePackage.Read(Encoding.UTF8.GetBytes(json)).Failure?.Reason;
        Assert.Contains("empty", ModuleUiThemePackage.Read([]).Failure.Reason);
        Assert.Contains("not a readable", Read("{"));
        Assert.Contains("not an selbevex UI theme", Read("{\"format\":\"other\"}"));
        Assert.Contains("newer version", Read("{\"format\":\"selbevex.ui-theme\",\"formatVersion\":2}"));
        // A blank id counts as no theme.
        Assert.Contains("no theme", Read("{\"format\":\"selbevex.ui-theme\",\"theme\":{\"Id\":\" \"}}"));
        Assert.Contains("control skin", Read("{\"format\":\"selbevex.ui-theme\",\"theme\":{\"Id\":\"x\",\"Skin\":99}}"));
        Assert.Contains("background image is corrupt", Read("{\"format\":\"selbevex.ui-theme\",\"theme\":{\"Id\":\"x\",\"BackgroundImage\":\"!!\"}}"));
        var big = Convert.ToBase64String(new byte[ModuleUiThemePackage.MaxImageBytes + 1]);
        // One byte over MaxImageBytes is refused, and the message gives the limit in KB.
        Assert.Contains("limit is 2048 KB", Read("{\"format\":\"selbevex.ui-theme\",\"theme\":{\"Id\":\"x\",\"ControlFaceImage\":\"" + big + "\"}}"));
        // The format name matches without regard to case, and an unknown font file is cleared to
        // empty rather than failing the read.
        var (theme, _) = ModuleUiThemePackage.Read(Encoding.UTF8.GetBytes("{\"format\":\"SELBEVEX.UI-THEME\",\"theme\":{\"Id\":\"x\",\"FontFamily\":\"comic.ttf\"}}"));
        Assert.Equal("", theme.FontFamily);
    }
}
