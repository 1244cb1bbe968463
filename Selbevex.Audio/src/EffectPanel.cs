/*
 * Lays out a built-in effect's panel from its declaration alone: it builds the same device
 * EffectTemplate produces, so each control's dial or selector can be bound to the slot of the
 * device component sharing that control's name. The layout stacks a header bar and title, the
 * declared picture unless it is Placeholder, then the controls in rows of four, with the height
 * grown to fit the rows.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A built-in effect's panel: a header with its name, the picture its declaration names, and its
/// controls in rows of four (dials, and selectors for choices), each bound to its control's slot.
/// </summary>
public static class EffectPanel
{
    private const int Width = 400, Margin = 14, HeaderHeight = 46, DisplayHeight = 120, Cell = 96, KnobSize = 72, PerRow = 4;
    private const string Backdrop = "#14161b", HeaderFill = "#12151a", KnobFace = "#2a2f39", TitleText = "#eef3f9", Accent = "#4fd6c0";

    public static ModuleUiLayout Build(EffectDeclaration effect)
    {
        var device = EffectTemplate.BuildDevice(effect);
        var slots = PresetMath.ComponentSlots(device.Components);
        // Rounds up to whole rows and keeps at least one, so a panel with no controls still
        // reserves a row; for example six controls give (6 + 3) / 4 = 2 rows.
        var rows = Math.Max(1, (effect.Controls.Count + PerRow - 1) / PerRow);
        // With a picture, controls start at 46 + 14 + 130 = 190; two rows then make the height 190
        // + 2 × 116 + 14 = 436.
        var top = HeaderHeight + 14 + (effect.Display == EffectDisplay.Placeholder ? 0 : DisplayHeight + 10);
        var layout = new ModuleUiLayout
        {
            Name = effect.Name, TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = Width, Height = top + rows * (Cell + 20) + 14, BackgroundColor = Backdrop,
        };
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Panel, X = Margin, Y = 10, Width = Width - 2 * Margin, Height = 42, FillColor = HeaderFill, AccentColor = Accent,
        });
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Label, X = 28, Y = 18, Width = Width - 56, Height = 28, Label = effect.Name, AccentColor = TitleText, TextSize = 22,
        });
        // ReverbDecay maps to DecayGraph; any other display is parsed into the element kind of the
        // same name, so Enum.Parse throws for a display with no matching kind.
        if (effect.Display != EffectDisplay.Placeholder)
            layout.Elements.Add(new UiElementSpec
            {
                Kind = effect.Display == EffectDisplay.ReverbDecay ? UiElementKind.DecayGraph : Enum.Parse<UiElementKind>(effect.Display.ToString()),
                X = Margin, Y = HeaderHeight + 14, Width = Width - 2 * Margin, Height = DisplayHeight, AccentColor = Accent, FillColor = HeaderFill,
                TapSource = UiElementSpec.TapDevice,
            });
        for (var i = 0; i < effect.Controls.Count; i++)
        {
            var control = effect.Controls[i];
            // First throws when no component carries the control's name.
            var component = device.Components.First(c => c.Name == control.Name);
            var choice = control.Choices is not null;
            // Control i sits in column i % 4 and row i / 4; control 5 lands at X 14 + 96 = 110, Y
            // 190 + 116 = 306.
            layout.Elements.Add(new UiElementSpec
            {
                Kind = choice ? UiElementKind.Selector : UiElementKind.Knob,
                X = Margin + i % PerRow * Cell, Y = top + i / PerRow * (Cell + 20),
                Width = KnobSize, Height = choice ? 38 : KnobSize, Label = control.Name,
                ComponentSlot = slots[component.Id], ParamId = "value", AccentColor = Accent, FillColor = KnobFace, Dropdown = choice,
            });
        }
        return layout;
    }
}
