using Selbevex.Core;
using System.Linq;

namespace Selbevex.Audio;

/// <summary>
/// A hardware-style faceplate.
///
/// The panel is grouped in three bands — the nameplate with the oscillator switch and
/// the six main knobs, a strip of modifications, and the keyboard — followed by the
/// shared performance strip.
///
/// Every knob takes its label from the hardware legend rather than the parameter
/// name, so the UI uses <see cref="UiElementSpec.Label"/>.
/// </summary>
public static class Rat030Ui
{
    /// <summary>
    /// This is fixed so the layout keeps one identity across builds; its second group, 2000,
    /// differs from the 3000 in every preset id, so the two never collide.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("0303ac1d-2000-4000-8000-000000000001");

    /// <summary>
    /// The bands span x 12 to 988 and end at y 462, inside ContentHeight; the 236 px between 470
    /// and PanelHeight are left for the performance strip added last.
    /// </summary>
    public const int PanelWidth = 1000;
    public const int ContentHeight = 470;
    public const int PanelHeight = 706;

    // The hardware: silver panel, black knobs, red legend.
    private const string Silver = "#c6c7ca";
    private const string SilverLow = "#a4a6aa";
    private const string SilverStrip = "#b3b5b9";
    private const string Black = "#141416";
    private const string BlackLow = "#26272a";
    private const string Ink = "#1d1d1f";
    private const string InkSoft = "#4a4b4f";
    private const string White = "#f4f4f2";
    private const string Red = "#d7262b";
    private const string KnobFace = "#161618";
    private const string KnobPointer = "#f0f0ee";
    private const string KeyWhite = "#ececea";
    private const string KeyEdge = "#8f9094";

    /// <summary>
    /// A fresh device is built only to map component names to slot keys, so the names here must
    /// match the components Rat030Module creates and the ones the presets set.
    /// </summary>
    public static ModuleUiLayout Build()
    {
        ChainDevice device = Rat030Module.BuildDevice();
        Dictionary<Guid, string> slots = PresetMath.ComponentSlots(device.Components);

        // First throws on an unknown name, and the indexer throws if that component has no slot.
        string Slot(string componentName)
        {
            ModuleInstance component = device.Components.First(c => c.Name == componentName);
            return slots[component.Id];
        }

        ModuleUiLayout layout = new()
        {
            Id = LayoutId,
            Name = "Rat 030",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 4,
            ThemeId = "vintage",
            BackgroundColor = Silver,
            BackgroundColor2 = SilverLow
        };

        // === Nameplate =====================================================
        layout.Elements.Add(Panel(12, 10, 976, 128, Silver, SilverLow, ""));

        // The maker's plate.
        layout.Elements.Add(Panel(22, 18, 250, 112, Black, BlackLow, ""));
        layout.Elements.Add(Label("RAT 030", 34, 22, 230, 40, White, 34));
        layout.Elements.Add(Label("Bass Line", 36, 66, 200, 22, White, 17));
        layout.Elements.Add(Label("COMPUTER CONTROLLED", 36, 98, 220, 16, Red, 11));

        layout.Elements.Add(SelectorRow(Slot("Waveform"), "WAVEFORM", 292, 30, 110, 34, Black));
        layout.Elements.Add(Label("The hardware's slide switch: saw or square. That is the oscillator section.", 292, 82, 110, 50, InkSoft, 9));

        // The six knobs, across, in the order their labels run on the panel face.
        // None of them show a numeric readout.
        layout.Elements.Add(HardwareKnob(Slot("Tuning"), "TUNING", 416, 26));
        // The main knobs step 94 px from x 416; the last, at 886 and 90 wide, ends at 976, inside
        // the panel edge at 988.
        layout.Elements.Add(HardwareKnob(Slot("Cut Off Freq"), "CUT OFF FREQ", 510, 26));
        layout.Elements.Add(HardwareKnob(Slot("Resonance"), "RESONANCE", 604, 26));
        layout.Elements.Add(HardwareKnob(Slot("Env Mod"), "ENV MOD", 698, 26));
        layout.Elements.Add(HardwareKnob(Slot("Decay"), "DECAY", 792, 26));
        layout.Elements.Add(HardwareKnob(Slot("Accent"), "ACCENT", 886, 26));

        // === Modifications strip ==========================================
        layout.Elements.Add(Panel(12, 146, 976, 112, SilverStrip, SilverLow, ""));
        layout.Elements.Add(Label("MODIFICATIONS", 22, 150, 160, 14, Ink, 10));
        layout.Elements.Add(Label("Slide is an overlap in the piano roll; accent is velocity at 0.9 or above.", 22, 166, 150, 80, InkSoft, 9));

        // Strip knobs are 74 wide and mostly 82 px apart.
        layout.Elements.Add(Knob(Slot("Slide Time"), "SLIDE TIME", 180, 168, KnobPointer));
        layout.Elements.Add(Knob(Slot("Drive"), "DRIVE", 262, 168, KnobPointer));
        layout.Elements.Add(SelectorRow(Slot("Drive Character"), "CHARACTER", 344, 170, 150, 36, Black));

        // Knob fixes the width at 74, so the width is widened here after creation; FEEDBACK at 606
        // starts 6 px past the new right edge.
        UiElementSpec delayTimeCell = Knob(Slot("Delay Time"), "DELAY", 512, 168, KnobPointer);
        delayTimeCell.Width = 88;
        layout.Elements.Add(delayTimeCell);

        layout.Elements.Add(Knob(Slot("Delay Feedback"), "FEEDBACK", 606, 168, KnobPointer));
        layout.Elements.Add(Knob(Slot("Delay Mix"), "MIX", 686, 168, KnobPointer));
        layout.Elements.Add(Label("Delay time is in beats; it follows the song's tempo.", 770, 172, 110, 60, InkSoft, 9));
        layout.Elements.Add(Knob(Slot("Output Level"), "VOLUME", 896, 168, KnobPointer));

        // === Keyboard strip =================================================
        layout.Elements.Add(Panel(12, 266, 976, 196, Silver, SilverLow, ""));

        // The run/stop squares.
        layout.Elements.Add(Panel(24, 282, 92, 168, Black, BlackLow, ""));
        layout.Elements.Add(Label("RUN", 36, 330, 70, 22, Red, 16));
        layout.Elements.Add(Label("STOP", 36, 356, 70, 22, White, 16));

        // Piano: one octave of keys, each with a small red pad above it. Drawn rather
        // than bound, because the notes belong to the piano roll, not to a device parameter.
        float keyX = 134;
        // Thirteen keys, white and black in the order of a piano octave from C up to the next C;
        // they sit side by side with 4 px gaps instead of overlapping.
        bool[] black = [false, true, false, true, false, false, true, false, true, false, true, false, false];
        foreach (bool isBlack in black)
        {
            float width = isBlack ? 40 : 54;
            float height = isBlack ? 110 : 150;
            layout.Elements.Add(Panel(keyX, 300, width, height, isBlack ? Black : KeyWhite, isBlack ? BlackLow : KeyEdge, ""));

            // The small red pad above the key.
            layout.Elements.Add(Panel(keyX + width / 2 - 5, 282, 10, 10, Red, Red, ""));
            // Advancing by width plus 4 gives 8 × 54 + 5 × 40 + 13 × 4 = 684 px, so the row ends
            // at 818, clear of the caption at 890.
            keyX += width + 4;
        }

        layout.Elements.Add(Label("The pattern is in the piano roll. Hold a note into the next for a slide; play it hard for an accent.",
            890, 300, 92, 150, InkSoft, 9));

        // Performance controls come last.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            glideSlot: null, velocitySlot: Slot("Velocity"),
            panelWidth: PanelWidth, panelHeight: ContentHeight,
            accent: SilverStrip, textColour: Ink, knobFace: KnobFace, panelFill: InkSoft,
            legend: "Velocity as LEVEL, over and above the accent — off by default, since the hardware had none and velocity here means accent.",
            warpModeSlot: Slot("Warp Mode"), warpAmountSlot: Slot("Warp Amount"),
            clickLevelSlot: Slot("Click Level"), clickToneSlot: Slot("Click Tone"),
            noiseLevelSlot: Slot("Noise Level"), noiseTypeSlot: Slot("Noise Type")));
        return layout;
    }

    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label) => new()
    {
        Kind = UiElementKind.Panel,
        X = x, Y = y, Width = w, Height = h,
        FillColor = fill, AccentColor = accent, Label = label
    };

    /// <summary>
    /// Text colour goes in AccentColor, and no fill is set.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) => new()
    {
        Kind = UiElementKind.Label,
        X = x, Y = y, Width = w, Height = h,
        Label = text, AccentColor = colour, TextSize = size
    };

    // Smaller knob for the modifications strip.
    private static UiElementSpec Knob(string slot, string caption, float x, float y, string accent)
        => Dial(slot, caption, x, y, 74, 74, accent);

    /// <summary>
    /// 90 by 100 with ShowValue off; Knob leaves ShowValue unset.
    /// </summary>
    private static UiElementSpec HardwareKnob(string slot, string caption, float x, float y)
    {
        UiElementSpec knob = Dial(slot, caption, x, y, 90, 100, KnobPointer);
        knob.ShowValue = false;
        return knob;
    }

    /// <summary>
    /// ParamId "value" is the key the presets write, so every control shows the same number a
    /// preset sets.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Dial,
        X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace
    };

    // A previous-next selector rather than a drag knob, because these are an
    // index into a few named choices and a knob cannot say which one it holds.
    private static UiElementSpec SelectorRow(string slot, string caption, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Selector,
        X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace, ShowValue = false
    };
}
