using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Laufeyson panel: cards for the two oscillators, the filter and its envelope, the amp envelope, the LFO, unison and output, each card's controls in a grid (selectors as rows of choices,
/// switches as toggles, the rest as knobs), over the shared performance strip.
/// </summary>
public static class LaufeysonUi
{
    public static readonly Guid LayoutId = Guid.Parse("1a0fe250-2000-4000-8000-000000000001");
    public const int PanelWidth = 1200, ContentHeight = 470;
    private const string Backdrop = "#121a14", PanelFill = "#1d2a20", KnobFace = "#0d130f", TitleText = "#e4f6e8", LegendText = "#87a08d";

    public static ModuleUiLayout Build()
    {
        var device = LaufeysonModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        string Slot(string name) => slots[device.Components.First(c => c.Name == name).Id];
        var layout = new ModuleUiLayout
        {
            Id = LayoutId, Name = LaufeysonModule.Name, TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = ContentHeight + (int)SynthVoiceUi.StripHeight, BackgroundColor = Backdrop,
        };
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Label, X = 20, Y = 14, Width = 400, Height = 30, Label = "LAUFEYSON", AccentColor = TitleText, TextSize = 24 });
        // Cards: title, accent, position and size, then its controls in grid order.
        (string Title, string Accent, float X, float Y, float W, float H, string[] Controls)[] cards =
        [
            ("OSCILLATORS", "#7fe08a", 14, 56, 280, 400, ["Osc 1 Wave", "Sync", "Osc 2 Wave", "Osc 2 Semi", "Osc 2 Fine", "Osc FM", "Osc 1 Level", "Osc 2 Level", "Ring Level"]),
            ("FILTER", "#e0d07f", 304, 56, 280, 400, ["Filter Kind", "Filter Slope", "Cutoff", "Resonance", "Drive", "Filter Env Amount", "Key Track", "Filter Attack", "Filter Decay", "Filter Sustain", "Filter Release"]),
            ("AMP", "#e09a7f", 594, 56, 280, 190, ["Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release"]),
            ("LFO", "#7fc4e0", 594, 256, 280, 200, ["LFO Rate", "LFO to Pitch", "LFO to Wave", "LFO to Filter", "LFO to Amp"]),
            ("VOICE", "#c47fe0", 884, 56, 280, 200, ["Unison Voices", "Unison Detune", "Unison Width", "Output Level"]),
        ];
        layout.Elements.AddRange(SynthVoiceUi.ControlCards(device, cards, PanelFill, KnobFace));
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight, PanelFill, "#7fe08a", KnobFace, LegendText,
            "Glide slews pitch between notes. Velocity sets how much note velocity scales level.",
            Slot("LFO Wave"), Slot("LFO Sync"), Slot("LFO Division"),
            clickLevelSlot: Slot("Click Level"), clickToneSlot: Slot("Click Tone"),
            noiseLevelSlot: Slot("Noise Level"), noiseTypeSlot: Slot("Noise Type")));
        return layout;
    }
}
