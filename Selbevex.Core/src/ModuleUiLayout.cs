/*
 * Holds a module UI design: its canvas size, its theme and background settings, and the root
 * elements, each of which may nest children.
 */
using System;
using System.Collections.Generic;

namespace Selbevex.Core;

public sealed class ModuleUiLayout
{
	public Guid Id { get; set; } = Guid.NewGuid();
	public string Name { get; set; } = "";

	public string TargetTypeId { get; set; } = "";
	public int Width { get; set; } = 900;
	public int Height { get; set; } = 520;

	public string ThemeId { get; set; } = "";

	public int Revision { get; set; }
	public bool UserEdited { get; set; }
	public ModuleUiTheme EmbeddedTheme { get; set; }
	public Guid? BackgroundImageAssetId { get; set; }

	public string BackgroundColor { get; set; } = "#14141a";
	public string BackgroundColor2 { get; set; } = "";
	public List<UiElementSpec> Elements { get; set; } = new List<UiElementSpec>();

	/// <summary>
	/// The clone keeps the same Id and shares the EmbeddedTheme reference. Each root element is
	/// copied through its own Copy, so adding or removing elements on the clone leaves this list
	/// untouched.
	/// </summary>
	public ModuleUiLayout Clone()
	{
		var c = new ModuleUiLayout
		{
			Id = Id,
			Name = Name,
			TargetTypeId = TargetTypeId,
			Width = Width,
			Height = Height,
			ThemeId = ThemeId,
			Revision = Revision,
			UserEdited = UserEdited,
			EmbeddedTheme = EmbeddedTheme,
			BackgroundColor = BackgroundColor,
			BackgroundColor2 = BackgroundColor2,
			BackgroundImageAssetId = BackgroundImageAssetId
		};
		foreach (UiElementSpec e in Elements) c.Elements.Add(e.Copy());
		return c;
	}
}
