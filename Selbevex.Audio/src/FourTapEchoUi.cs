/*
 * Lays out the 4-tap echo's panel from a freshly built echo device. The device's components are
 * mapped to slot keys, and each knob or picture target finds its dial by name and points at that
 * slot's value parameter.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The 4-tap echo's panel: Time and Feedback, then the four tap levels, over the tap picture.</summary>
public static class FourTapEchoUi
{
    public static readonly Guid LayoutId = Guid.Parse("40174a90-2000-4000-8000-000000000001");
    private const string Backdrop = "#15171c", HeaderFill = "#101216", KnobFace = "#262b33", TitleText = "#eef3f9", Accent = "#f0a040";

    public static ModuleUiLayout Build()
    {
        var device = FourTapEchoModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        // First throws when no component has the name, so the names used here must match the dial
        // names the echo module builds.
        string Slot(string name) => slots[device.Components.First(c => c.Name == name).Id];
        var layout = new ModuleUiLayout
        {
            Id = LayoutId, Name = FourTapEchoModule.Name, TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = 600, Height = 300, BackgroundColor = Backdrop,
        };
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Panel, X = 14, Y = 10, Width = 572, Height = 42, FillColor = HeaderFill, AccentColor = Accent });
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Label, X = 28, Y = 18, Width = 300, Height = 28, Label = "4-TAP ECHO", AccentColor = TitleText, TextSize = 22 });
        // The tap picture reads Time and Feedback through its two role targets rather than through
        // a knob of its own.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.DelayTaps, X = 14, Y = 62, Width = 572, Height = 90, AccentColor = Accent, FillColor = HeaderFill,
            Targets = { new UiTarget { Role = "time", ComponentSlot = Slot("Time"), ParamId = "value" },
                        new UiTarget { Role = "feedback", ComponentSlot = Slot("Feedback"), ParamId = "value" } },
        });
        string[] names = ["Time", "Feedback", "Tap 1", "Tap 2", "Tap 3", "Tap 4"];
        // Knobs step 94 pixels from x 20, so the sixth sits at 490 and, being 76 wide, ends at 566
        // inside the 600-wide panel.
        for (var i = 0; i < names.Length; i++)
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Knob, X = 20 + i * 94, Y = 170, Width = 76, Height = 76, Label = names[i],
                ComponentSlot = Slot(names[i]), ParamId = "value", AccentColor = Accent, FillColor = KnobFace,
            });
        return layout;
    }
}
