using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// The built-in UI themes (BUG117e). A theme is a colour palette (BUG117d) plus a
/// control-finish skin (BUG117f) — the part of a UI that gives controls their depth.
/// <para>
/// <see cref="Studio"/> is the app's own look and is what a module gets by default and
/// when its theme cannot be resolved.
/// </para>
/// </summary>
public static class ModuleUiThemes
{
	/// <summary>
	/// Resolve and Studio both look this id up in All, so a rename here must keep a matching entry
	/// in the list, or First throws when Studio is read.
	/// </summary>
	public const string DefaultId = "studio";

	// The fonts a layout may ask for, bundled with the app. Kept to two, in the
	// Segoe UI family: semilight body text and the bold display face.
	public const string FontSemilight = "segoeuisl.ttf";
	/// <summary>
	/// Any font a theme sets as FontFamily should be one of these two, since KnownFonts lists only
	/// these file names.
	/// </summary>
	public const string FontBold = "segoeuib.ttf";

	/// <summary>Fonts a layout may request, by file name.</summary>
	public static readonly IReadOnlyList<string> KnownFonts = new[] { FontSemilight, FontBold };

	/// <summary>
	/// Every built-in theme, in picker order. "Studio" first so "all colour schemes and
	/// skins" has one unambiguous name for the app's own look.
	/// </summary>
	public static readonly IReadOnlyList<ModuleUiTheme> All = new List<ModuleUiTheme>
	{
		// Studio leaves the palette empty so the app's live resource shows through,
		// and uses the flat skin — so it is both "the app's own colours" and the
		// app's own controls.
		new() { Id = DefaultId, Name = "Studio", Description = "The app's own look — follows light and dark.", Skin = UiControlSkin.Flat },

		new()
		{
			Id = "soft", Name = "Soft",
			Description = "Pale plastic, raised caps, accent arcs.",
			Background = "#e9ecf1", Background2 = "#dde1e9", PanelFill = "#e4e8ee",
			Accent = "#3b82f6",
			ControlFace = "#e9ecf1", ControlTrack = "#cbd2de",
			Text = "#2b3340", DimText = "#78849a",
			Skin = UiControlSkin.Soft,
			FontFamily = FontSemilight,
		},
		new()
		{
			Id = "modern", Name = "Modern",
			Description = "Near-black plugin panel, cyan, dark caps.",
			Background = "#121417", Background2 = "#0b0d0f", PanelFill = "#181b1f",
			Accent = "#3fd8e0",
			ControlFace = "#25292e", ControlTrack = "#0f1114",
			Text = "#dfe6ea", DimText = "#7d8a92",
			Skin = UiControlSkin.Modern,
			FontFamily = FontSemilight,
		},
		new()
		{
			Id = "rack", Name = "Rack",
			Description = "Black panel, green LEDs, machined caps.",
			Background = "#1b1d1e", Background2 = "#101112", PanelFill = "#25292b",
			Accent = "#57e06a",
			ControlFace = "#2f3335", ControlTrack = "#141617",
			Text = "#d9dfe1", DimText = "#7f8a8c",
			Skin = UiControlSkin.Hardware,
			FontFamily = FontBold,
			UppercaseLabels = true,
		},
		new()
		{
			Id = "console", Name = "Console",
			Description = "Brushed metal chassis, black caps, red arcs.",
			Background = "#9ea2a6", Background2 = "#7f8488", PanelFill = "#aeb2b6",
			Accent = "#d83b2e",
			ControlFace = "#3a3d40", ControlTrack = "#6d7276",
			Text = "#1e2124", DimText = "#4d5256",
			Skin = UiControlSkin.Hardware,
			FontFamily = FontBold,
			UppercaseLabels = true,
		},
		new()
		{
			Id = "amp", Name = "Amp",
			Description = "Black panel, white lettering, knurled caps.",
			Background = "#0b0b0c", Background2 = "#141416", PanelFill = "#131315",
			Accent = "#e8e8ea",
			ControlFace = "#3a3a40", ControlTrack = "#0e0e10",
			Text = "#f2f2f4", DimText = "#9a9a9e",
			Skin = UiControlSkin.Amp,
			FontFamily = FontBold,
			UppercaseLabels = true,
		},
		new()
		{
			Id = "lab", Name = "Lab",
			Description = "Pale chassis, black knobs, coloured caps.",
			Background = "#ced3e0", Background2 = "#bcc2d2", PanelFill = "#d8dceb",
			Accent = "#d92f3c",
			ControlFace = "#26262a", ControlTrack = "#a8adbb",
			Text = "#20232b", DimText = "#666d7d",
			Skin = UiControlSkin.Amp,
			FontFamily = FontBold,
			UppercaseLabels = true,
		},
		new()
		{
			Id = "neon", Name = "Neon",
			Description = "Near-black plum, magenta glow, outlined rings.",
			Background = "#191119", Background2 = "#0e0a0f", PanelFill = "#221825",
			Accent = "#e845d6",
			ControlFace = "#1c141f", ControlTrack = "#2a1e2e",
			Text = "#f0e2f2", DimText = "#9b7fa3",
			Skin = UiControlSkin.Neon,
			FontFamily = FontSemilight,
			UppercaseLabels = true,
		},
		new()
		{
			Id = "pixel", Name = "Pixel",
			Description = "Chunky bevels, hard edges, arcade colours.",
			Background = "#2b2b3c", Background2 = "#1d1d2a", PanelFill = "#c8762f",
			Accent = "#6fd35a",
			ControlFace = "#c8762f", ControlTrack = "#8f4d20",
			Text = "#f6f2e6", DimText = "#c0b8a4",
			Skin = UiControlSkin.Pixel,
			FontFamily = FontBold,
			UppercaseLabels = true,
		},
		new()
		{
			Id = "vintage", Name = "Vintage",
			Description = "Cream chassis, amber accents, dark caps.",
			Background = "#dcd7cb", Background2 = "#c8c2b4", PanelFill = "#e4dfd4",
			Accent = "#e08a2e",
			ControlFace = "#4a453d", ControlTrack = "#b4ad9d",
			Text = "#3a352c", DimText = "#7c7568",
			Skin = UiControlSkin.Hardware,
			FontFamily = FontBold,
			UppercaseLabels = true,
		},
	};

	/// <summary>
	/// The theme with this id, or <see cref="Studio"/> when the id is missing or unknown.
	/// Never throws and never returns null — a module's thumbnail must render no matter
	/// what its layout file says.
	/// </summary>
	public static ModuleUiTheme Resolve(string? id)
	{
		// Null, empty or whitespace-only ids skip the scan and go straight to the default, so a
		// blank id never matches a theme by accident.
		if (string.IsNullOrWhiteSpace(id)) return Studio;
		foreach (var t in All)
		{
			// Ids match case-insensitively, so "Rack" and "RACK" both resolve to the rack theme;
			// the first match in picker order wins if two ids ever differ only by case.
			if (string.Equals(t.Id, id, System.StringComparison.OrdinalIgnoreCase)) return t;
		}
		// An id that names no built-in theme falls back to the default instead of throwing, so a
		// layout written for a theme that no longer exists still renders.
		return Studio;
	}

	/// <summary>
	/// The theme a layout should render with: the module's own embedded theme
	/// (BUG117c/d) when it carries one, otherwise the named
	/// built-in, otherwise <see cref="Studio"/>. Never null.
	/// </summary>
	public static ModuleUiTheme For(ModuleUiLayout? layout)
	{
		// An embedded theme always takes precedence, even when the layout also names a built-in
		// id; the id is then never looked at.
		var embedded = layout?.EmbeddedTheme;
		// A null layout yields a null id here, which Resolve turns into the default, so this never
		// returns null.
		return embedded ?? Resolve(layout?.ThemeId);
	}

	/// <summary>The theme used when a module names none, or an unknown one.</summary>
	public static ModuleUiTheme Studio =>
		System.Linq.Enumerable.First(All, t => t.Id == DefaultId);
}
