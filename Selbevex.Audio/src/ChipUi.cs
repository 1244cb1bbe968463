/*
 * Builds the fixed Chip panel layout. A throwaway default device supplies the component slots that
 * each control binds to through its "value" parameter. The layout has a title, then four cards in
 * a row, each with its selector rows stacked above a grid of knobs. An amp envelope graph sits
 * under the AMP card, and the shared performance strip from SynthVoiceUi is appended below the
 * content area.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Chip panel: cards for the oscillators, the noise and crush, the filter and the amp (with its
/// envelope picture), over the shared performance strip (glide, velocity, warp, click).
/// </summary>
public static class ChipUi
{
    /// <summary>
    /// Fixed id, so saved references to this layout stay valid between builds.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("c41b0000-2000-4000-8000-000000000001");
    /// <summary>
    /// The total panel height is ContentHeight plus the performance strip's height.
    /// </summary>
    public const int PanelWidth = 960, ContentHeight = 420;
    private const string Backdrop = "#101820", PanelFill = "#1a2733", KnobFace = "#0d141b", TitleText = "#e6f4ff",
        LegendText = "#7d93a8", AccentOsc = "#5fd4ff", AccentNoise = "#ff8fb1", AccentFilter = "#ffd35f", AccentAmp = "#8dff8a";

    public static ModuleUiLayout Build()
    {
        var device = ChipModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        // Maps a component name to its slot by way of the component's id. An unknown name throws
        // at First.
        string Slot(string name) => slots[device.Components.First(c => c.Name == name).Id];
        var layout = new ModuleUiLayout
        {
            Id = LayoutId, Name = ChipModule.Name, TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = ContentHeight + (int)SynthVoiceUi.StripHeight, BackgroundColor = Backdrop,
        };
        // Title label above the cards.
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Label, X = 20, Y = 14, Width = 300, Height = 30, Label = "CHIP", AccentColor = TitleText, TextSize = 24 });
        (string Title, string Accent, float X, float Width, string[] Selectors, string[] Knobs)[] cards =
        [
            ("OSCILLATORS", AccentOsc, 14, 300, ["Osc1 Wave", "Osc2 Wave"], ["Pulse Width", "Osc2 Detune", "Osc2 Level", "Triangle Level", "Ring Mod Amount"]),
            ("NOISE", AccentNoise, 324, 160, [], ["Noise Level", "Noise Decay", "Crush"]),
            ("FILTER", AccentFilter, 494, 220, ["Filter Kind", "Filter Slope"], ["Filter Cutoff", "Filter Resonance", "Filter Drive", "Filter Env Amount"]),
            ("AMP", AccentAmp, 724, 222, [], ["Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release", "Output Level"]),
        ];
        foreach (var (title, accent, x, width, selectors, knobs) in cards)
        {
            // Each card is ContentHeight - 66 = 354 tall, so it spans y 56 to 410.
            layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Panel, X = x, Y = 56, Width = width, Height = ContentHeight - 66, FillColor = PanelFill, AccentColor = accent, Label = title });
            // Selector rows stack 44 apart from y 90.
            for (var i = 0; i < selectors.Length; i++)
                layout.Elements.Add(new UiElementSpec
                {
                    Kind = UiElementKind.SelectorRow, X = x + 10, Y = 90 + i * 44, Width = width - 20, Height = 34, Label = selectors[i],
                    ComponentSlot = Slot(selectors[i]), ParamId = "value", AccentColor = accent, FillColor = KnobFace, ShowValue = false,
                });
            // Knobs start below any selectors. FILTER, with two selectors, starts at 188; cards
            // without selectors start at 100.
            var top = 100 + selectors.Length * 44;
            // Knobs wrap three to a row, 68 across and 86 down. AMP's fifth knob, Output Level
            // (i=4), lands at x 724+10+68 = 802 and y 186.
            for (var i = 0; i < knobs.Length; i++)
                layout.Elements.Add(new UiElementSpec
                {
                    Kind = UiElementKind.Knob, X = x + 10 + i % 3 * 68, Y = top + i / 3 * 86, Width = 56, Height = 56, Label = knobs[i],
                    ComponentSlot = Slot(knobs[i]), ParamId = "value", AccentColor = accent, FillColor = KnobFace,
                });
        }
        // Lies inside the AMP card at its x + 10, below its two knob rows, which end at 186+56 =
        // 242. It binds the same four parameters as the amp knobs, so both show the same envelope.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.EnvelopeGraph, X = 734, Y = 300, Width = 202, Height = 100, AccentColor = AccentAmp, FillColor = KnobFace,
            Targets =
            {
                new UiTarget { Role = "attack", ComponentSlot = Slot("Amp Attack"), ParamId = "value" },
                new UiTarget { Role = "decay", ComponentSlot = Slot("Amp Decay"), ParamId = "value" },
                new UiTarget { Role = "sustain", ComponentSlot = Slot("Amp Sustain"), ParamId = "value" },
                new UiTarget { Role = "release", ComponentSlot = Slot("Amp Release"), ParamId = "value" },
            },
        });
        // The strip is drawn below ContentHeight and is given the slots for glide, velocity, warp
        // and click.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight,
            PanelFill, AccentOsc, KnobFace, LegendText,
            "Glide slews pitch between notes. Velocity sets how much note velocity scales level.",
            warpModeSlot: Slot("Warp Mode"), warpAmountSlot: Slot("Warp Amount"),
            clickLevelSlot: Slot("Click Level"), clickToneSlot: Slot("Click Tone")));
        return layout;
    }
}
