/*
 * Builds the Cloudform panel layout from the device's own component list. Control names in the
 * cards and strip are turned into slot strings through the device's component slots. The layout is
 * then filled in order: a title label, the five control cards, then the performance strip below
 * the content area.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Cloudform panel: cards for the two pad oscillators, the filter, the two envelopes and the effects, each card's controls in a grid (selectors as rows of choices,
/// switches as toggles, the rest as knobs), over the shared performance strip.
/// </summary>
public static class CloudformUi
{
    public static readonly Guid LayoutId = Guid.Parse("4b120000-2000-4000-8000-000000000001");
    public const int PanelWidth = 1280, ContentHeight = 520;
    private const string Backdrop = "#10141e", PanelFill = "#1b2233", KnobFace = "#0b0f18", TitleText = "#e7eeff", LegendText = "#8a96b3";

    public static ModuleUiLayout Build()
    {
        var device = CloudformModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        // Finds a slot by component name; First throws if no component carries that name, so each
        // name used here must match the device exactly.
        string Slot(string name) => slots[device.Components.First(c => c.Name == name).Id];
        // Height stacks the strip under the content area; the int cast drops any fractional part
        // of the strip height.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId, Name = CloudformModule.Name, TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = ContentHeight + (int)SynthVoiceUi.StripHeight, BackgroundColor = Backdrop,
        };
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Label, X = 20, Y = 14, Width = 400, Height = 30, Label = "CLOUDFORM", AccentColor = TitleText, TextSize = 24 });
        // Cards: title, accent, position and size, then its controls in grid order.
        (string Title, string Accent, float X, float Y, float W, float H, string[] Controls)[] cards =
        [
            ("OSC A", "#8ab4ff", 14, 56, 280, 450, ["Osc A Level", "Osc A Pan", "Osc A Coarse", "Osc A Fine", "Osc A Bandwidth", "Osc A BW Scale", "Osc A Tilt", "Osc A Odd Even", "Osc A Formant", "Osc A Formant Width", "Osc A Seed", "Osc A Width"]),
            ("OSC B", "#b49bff", 304, 56, 280, 450, ["Osc B Level", "Osc B Pan", "Osc B Coarse", "Osc B Fine", "Osc B Bandwidth", "Osc B BW Scale", "Osc B Tilt", "Osc B Odd Even", "Osc B Formant", "Osc B Formant Width", "Osc B Seed", "Osc B Width"]),
            ("FILTER", "#7ee0d0", 594, 56, 280, 200, ["Filter Kind", "Cutoff", "Resonance", "Key Track", "Filter Env", "Filter LFO"]),
            ("ENVELOPES", "#f0c27a", 594, 266, 280, 240, ["Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release", "Mod Attack", "Mod Decay", "Mod Sustain", "Mod Release"]),
            ("EFFECTS", "#ff9bb8", 884, 56, 280, 280, ["Chorus Mix", "Delay Time", "Delay Feedback", "Delay Mix", "Reverb Size", "Reverb Mix", "Output Level"]),
        ];
        // Card rectangles tile with 10-pixel gutters: OSC A spans x 14 to 294 and OSC B starts at
        // 304. The lowest card edge is 56 + 450 = 506, inside the 520 content height, and the
        // rightmost edge is 884 + 280 = 1164, inside the 1280 width.
        layout.Elements.AddRange(SynthVoiceUi.ControlCards(device, cards, PanelFill, KnobFace));
        // Takes the same PanelWidth and ContentHeight the layout size is built from, so the strip
        // and the panel agree.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight, PanelFill, "#8ab4ff", KnobFace, LegendText,
            "Glide slews pitch between notes. Velocity sets how much note velocity scales level.",
            Slot("LFO Wave"), Slot("LFO Sync"), Slot("LFO Division")));
        return layout;
    }
}
