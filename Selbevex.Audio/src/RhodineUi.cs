using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Rhodine panel: cards for the tine and bell, the envelope, the tone stack and the tremolo, phaser, chorus and drive, each card's controls in a grid (selectors as rows of choices,
/// switches as toggles, the rest as knobs), over the shared performance strip.
/// </summary>
public static class RhodineUi
{
    public static readonly Guid LayoutId = Guid.Parse("70171000-2000-4000-8000-000000000001");
    public const int PanelWidth = 1000, ContentHeight = 470;
    private const string Backdrop = "#1b1512", PanelFill = "#2a211c", KnobFace = "#15100d", TitleText = "#f4e6d4", LegendText = "#a08e7c";

    public static ModuleUiLayout Build()
    {
        var device = RhodineModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        string Slot(string name) => slots[device.Components.First(c => c.Name == name).Id];
        var layout = new ModuleUiLayout
        {
            Id = LayoutId, Name = RhodineModule.Name, TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = ContentHeight + (int)SynthVoiceUi.StripHeight, BackgroundColor = Backdrop,
        };
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Label, X = 20, Y = 14, Width = 400, Height = 30, Label = "RHODINE", AccentColor = TitleText, TextSize = 24 });
        // Cards: title, accent, position and size, then its controls in grid order.
        (string Title, string Accent, float X, float Y, float W, float H, string[] Controls)[] cards =
        [
            ("TINE & BELL", "#e8a85a", 14, 56, 280, 400, ["Tine", "Tine Ratio", "Tine Decay", "Tine Velocity", "Bell", "Bell Ratio", "Bell Decay", "Key Scale"]),
            ("ENVELOPE", "#d9c27a", 304, 56, 280, 190, ["Attack", "Decay", "Sustain", "Release"]),
            ("TONE", "#c97b4a", 304, 256, 280, 200, ["Bass", "Bark", "Air", "Tone"]),
            ("EFFECTS", "#8fc0d8", 594, 56, 392, 400, ["Tremolo Rate", "Tremolo", "Tremolo Stereo", "Phaser Rate", "Phaser", "Chorus", "Drive", "Volume"]),
        ];
        layout.Elements.AddRange(SynthVoiceUi.ControlCards(device, cards, PanelFill, KnobFace));
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight, PanelFill, "#e8a85a", KnobFace, LegendText,
            "Glide slews pitch between notes. Velocity sets how much note velocity scales level; the tines answer velocity on their own too.",
            Slot("LFO Wave"), Slot("LFO Sync"), Slot("LFO Division"),
            clickLevelSlot: Slot("Click Level"), clickToneSlot: Slot("Click Tone")));
        return layout;
    }
}
