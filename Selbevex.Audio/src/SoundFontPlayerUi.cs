/*
 * Builds the fixed panel for the SoundFont Player: a header panel and title, a name display bound
 * to the SoundFont component, a Preset dropdown and a row of three knobs. It builds the device
 * itself to map component ids to slots, so each element binds through the same slot numbering.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The SoundFont Player's panel: the font's name and its preset, then Tone, Tune and Level.</summary>
public static class SoundFontPlayerUi
{
    public static readonly Guid LayoutId = Guid.Parse("50f7f000-2000-4000-8000-000000000001");
    private const string Backdrop = "#17151b", HeaderFill = "#100f13", KnobFace = "#29262f", TitleText = "#f1ecf7", Accent = "#b48cff";

    public static ModuleUiLayout Build()
    {
        var device = SoundFontPlayerModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        // First throws when no component has the name, so the names used here must match those in
        // SoundFontPlayerModule.Build.
        string Slot(string name) => slots[device.Components.First(c => c.Name == name).Id];
        // The target type is resolved from the device just built.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId, Name = SoundFontPlayerModule.Name, TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = 460, Height = 250, BackgroundColor = Backdrop,
        };
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Panel, X = 14, Y = 10, Width = 432, Height = 42, FillColor = HeaderFill, AccentColor = Accent });
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Label, X = 28, Y = 18, Width = 240, Height = 28, Label = "SOUNDFONT PLAYER", AccentColor = TitleText, TextSize = 20 });
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.SampleName, X = 14, Y = 62, Width = 300, Height = 30, ComponentSlot = Slot("SoundFont"),
            AccentColor = Accent, FillColor = HeaderFill,
        });
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Selector, X = 324, Y = 62, Width = 122, Height = 30, Label = "Preset", ComponentSlot = Slot("Preset"),
            ParamId = "value", AccentColor = Accent, FillColor = KnobFace, Dropdown = true,
        });
        string[] knobs = ["Tone", "Tune", "Level"];
        // Knobs sit at x 40, 170 and 300, each 80 wide, ending at 380 inside the 460-wide panel.
        for (var i = 0; i < knobs.Length; i++)
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Knob, X = 40 + i * 130, Y = 120, Width = 80, Height = 80, Label = knobs[i],
                ComponentSlot = Slot(knobs[i]), ParamId = "value", AccentColor = Accent, FillColor = KnobFace,
            });
        return layout;
    }
}
