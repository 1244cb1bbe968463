/*
 * Builds the fixed on-screen layout for the Hall 9000 reverb module as a ModuleUiLayout of
 * positioned element specs. It first builds the module's device so that each control can be bound
 * to a component slot by component name. Elements are then appended section by section (header,
 * status panel, tank controls, output, main row, footer), with each backing panel added before the
 * controls placed on it. The Panel, Text, Dial and SmallDial helpers fill in the fields that every
 * element of one kind shares.
 */
using System;
using Selbevex.Core;
using System.Linq;

namespace Selbevex.Audio;

/// <summary>The Hall 9000's designed surface.</summary>
/// <remarks>
/// PORTABILITY. Plain geometry only; ComponentSlot does the rewiring. Coordinates are 1072x430 = 2x scale of the Switch 536x215.
/// </remarks>
public static class HallUi
{
    /// <summary>
    /// The same id is returned from every Build call, so each build describes the same layout.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("9a110900-0000-4000-8000-000000000901");

    /// <summary>
    /// The full-width header and tank panels are inset 16 on each side, which is why their width is
    /// PanelWidth - 32.
    /// </summary>
    public const int PanelWidth = 1072;
    public const int PanelHeight = 430;

    private const string Backdrop = "#0a0c0e";
    private const string BackdropLow = "#050607";
    private const string Face = "#12161a";
    private const string Inset = "#04070a";

    private const string Concrete = "#46505a";
    private const string ConcreteLit = "#646e78";

    private const string Ice = "#a8dcf0";
    private const string IceBright = "#d2e6f0";
    private const string Amber = "#fad264";
    private const string Ink = "#c8d4dc";
    private const string InkSoft = "#79868f";

    /// <summary>
    /// Main-row dials start at Margin and are Cell apart, so the three left dials sit at x 40, 136
    /// and 232, and the last one ends at 312.
    /// </summary>
    private const float Margin = 40f;
    private const float Knob = 80f;
    private const float Cell = 96f;
    private const float MainRowY = 236f;

    /// <summary>
    /// Freeze occupies x 328 to 552. RightGroupX works out to 328 + 80 + 160 = 568, so the five
    /// right dials sit at 568, 664, 760, 856 and 952, and the last one ends at 1032, inside the
    /// tank panel's right edge at 1056.
    /// </summary>
    private const float FreezeX = 328f;
    private const float FreezeW = 224f;

    // The right group begins just past the freeze button.
    private const float RightGroupX = FreezeX + Knob + 160f;

    private const string RateLabel = "STEREO";
    /// <summary>
    /// All three top panels share this row's y and height, so they span y 56 to 206.
    /// </summary>
    private const float TopRowY = 56f, TopRowH = 150f;
    /// <summary>
    /// Small dials are 56 wide and sit 92 apart, which leaves a 36 gap between them.
    /// </summary>
    private const float SmallKnob = 56f, SmallCell = 92f;

    public static ModuleUiLayout Build()
    {
        var device = HallModule.BuildDevice();
        // The slots map is keyed by component Id. Slot finds the Id by name with First, which
        // throws InvalidOperationException if no component has that name.
        var slots = PresetMath.ComponentSlots(device.Components);
        string Slot(string componentName) =>
            slots[device.Components.First(j => j.Name == componentName).Id];

        // TargetTypeId is resolved from the same device whose components supply the slots.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "HALL 9000",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 1,
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,
        };

        // Header
        layout.Elements.Add(Panel(16, 10, PanelWidth - 32, 38, Face, Concrete));
        layout.Elements.Add(Text("HALL 9000", 30, 14, 260, 30, Ink, 26f));
        layout.Elements.Add(Text("ALGORITHMIC REVERB", 300, 21, 260, 18, Ice, 13f));
        layout.Elements.Add(Text("TWELVE LINES  ·  INFINITE SPACE", 732, 21, 310, 18, InkSoft, 12f));

        // The dark status panel with its visual layer.
        layout.Elements.Add(Panel(Margin, TopRowY, 420, TopRowH, Inset, Concrete));
        // The visual layer is inset 8 from the status panel on the left and right (x 48 to 452
        // inside 40 to 460), and it runs from y 86 to 192.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.VisualLayer,
            X = 48, Y = 86, Width = 404, Height = 106,
            FillColor = Inset, Palette = { Ice },
        });
        layout.Elements.Add(Text("HALL", 54, 64, 120, 20, Ice, 16f));
        // Both feature labels sit on the panel's face.
        layout.Elements.Add(Text("12 LINES", 330, 64, 116, 14, InkSoft, 11f));
        layout.Elements.Add(Text(RateLabel, 330, 78, 116, 14, InkSoft, 11f));

        // Tank controls: pre-delay, low cut, tone and width, then modulation rate and gate.
        layout.Elements.Add(Panel(476, TopRowY, 380, TopRowH, Face, Concrete));
        layout.Elements.Add(Text("TANK", 490, 64, 120, 16, InkSoft, 11f));
        // Each row holds (component name, caption) pairs, so the inner loop runs Length / 2 times:
        // four dials in the first row and three in the second.
        string[][] reflectionRows =
        {
            ["Pre-delay", "PRE", "Low cut", "CUT", "Tone", "TONE", "Width", "WIDTH"],
            ["Mod rate", "RATE", "Gate", "GATE", "Gate time", "TIME"],
        };
        for (int row = 0; row < reflectionRows.Length; row++) for (int i = 0; i < reflectionRows[row].Length / 2; i++)
        {
            // Columns fall at x 492, 584, 676 and 768, and the last ends at 824 inside the panel's
            // 856 edge. The rows sit at y 86 and 146, and the lower row ends at 202, above the
            // panel bottom at 206.
            layout.Elements.Add(SmallDial(Slot(reflectionRows[row][i * 2]), reflectionRows[row][i * 2 + 1],
                                          492f + i * SmallCell, TopRowY + 30 + row * 60, InkSoft));
        }

        layout.Elements.Add(Panel(872, TopRowY, 168, TopRowH, Face, Concrete));
        layout.Elements.Add(Text("OUTPUT", 886, 64, 120, 16, InkSoft, 11f));
        // The scope is bound to the Tank component's slot and fits inside the output panel, which
        // spans x 872 to 1040.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Scope,
            X = 886, Y = 86, Width = 132, Height = 58,
            ComponentSlot = Slot("Tank"),
            AccentColor = Ice, FillColor = Inset,
        });
        layout.Elements.Add(Text("Dattorro plate · 1997", 886, 160, 140, 14, InkSoft, 10f));
        layout.Elements.Add(Text("mad ninja skillz", 886, 176, 140, 14, Concrete, 10f));

        // Tank
        layout.Elements.Add(Panel(16, 216, PanelWidth - 32, 172, Face, Concrete));

        // Each tuple is (component name, caption, accent colour), and the loop below unpacks it by
        // position.
        var big = new[]
        {
            ("Space", "SPACE", Ink), ("Decay", "DECAY", Ink), ("Diffusion", "DIFFUSION", Amber),
        };
        for (int i = 0; i < big.Length; i++)
            layout.Elements.Add(Dial(Slot(big[i].Item1), big[i].Item2, Margin + i * Cell, MainRowY, big[i].Item3));

        // Freeze is a hold button with a caption below it.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.HoldButton,
            X = FreezeX, Y = 248, Width = FreezeW, Height = SmallCell,
            Label = "FREEZE", OnLabel = "FREEZE", ComponentSlot = Slot("Freeze"), ParamId = "value",
            AccentColor = IceBright, FillColor = Inset, ShowValue = false, TextSize = 18f,
        });
        // The caption starts at y 348, just under the button, whose bottom is at 248 + 92 = 340.
        layout.Elements.Add(Text("holds what is in the tank", FreezeX, 348, FreezeW, 14, InkSoft, 10f));

        var rest = new[]
        {
            ("Damping", "DAMPING", Ink), ("Mod", "MOD", Ink),
            ("Shimmer", "SHIMMER", Ice), ("Duck", "DUCK", Amber), ("Mix", "MIX", Amber),
        };
        // These dials start at RightGroupX instead of after the left dials, which leaves the
        // freeze button's span clear.
        for (int i = 0; i < rest.Length; i++)
            layout.Elements.Add(Dial(Slot(rest[i].Item1), rest[i].Item2, RightGroupX + i * Cell, MainRowY, rest[i].Item3));

        // The footer label spans the whole panel width starting at x 0.
        layout.Elements.Add(Text("TWELVE LINES  ·  INFINITE SPACE", 0, 400, PanelWidth, 16, Concrete, 11f));

        return layout;
    }

    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent) =>
        new UiElementSpec { Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h, FillColor = fill, AccentColor = accent };

    private static UiElementSpec Text(string text, float x, float y, float w, float h, string colour, float size) =>
        new UiElementSpec { Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h, Label = text, AccentColor = colour, TextSize = size };

    /// <summary>
    /// Main-row knobs are square at the Knob size and drive the bound component's "value"
    /// parameter.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption, float x, float y, string accent) =>
        new UiElementSpec
        {
            Kind = UiElementKind.Knob,
            X = x, Y = y, Width = Knob, Height = Knob, Label = caption,
            ComponentSlot = slot, ParamId = "value",
            AccentColor = accent, FillColor = Inset,
        };

    /// <summary>
    /// This is the same as Dial but smaller and with Compact set. The tank section's grid spacing
    /// depends on the 56 size.
    /// </summary>
    private static UiElementSpec SmallDial(string slot, string caption, float x, float y, string accent) =>
        new UiElementSpec
        {
            Kind = UiElementKind.Knob,
            X = x, Y = y, Width = SmallKnob, Height = SmallKnob, Label = caption,
            ComponentSlot = slot, ParamId = "value",
            AccentColor = accent, FillColor = Inset,
            Compact = true,
        };
}
