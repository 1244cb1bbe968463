/*
 * Builds the fixed panel layout for the Plucktopus device. It builds the device, turns each
 * component's Id into a slot string with PresetMath.ComponentSlots, and then places panels,
 * labels, dials, selector rows and one envelope graph at hard-coded pixel positions. Every control
 * finds its component by name through the local Slot lookup and binds to that component's "value"
 * parameter. After the hand-placed sections, it appends the shared performance strip from
 * SynthVoiceUi, passing it the glide and velocity slots. Each call to Build makes a new device and
 * a new layout, and nothing is cached between calls.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The hand-built panel for Plucktopus.
///
/// No scanner sits under this, so every control is placed here by hand: the three that
/// matter most are built over the standard size so they read as the point of the device.
/// </summary>
public static class PlucktopusUi
{
    /// <summary>
    /// The Id is parsed from a constant, not generated, so every call to Build returns a layout
    /// with the same Id.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("79dfa511-2000-4000-8000-000000000001");

    // The strip along the bottom is spelled out by SynthVoiceUi.PerformanceStrip. Glide and
    // velocity have components, so both are real controls.
    public const int PanelWidth = 1120, ContentHeight = 560, PanelHeight = 796;

    /// <summary>
    /// These hex strings go straight into FillColor, AccentColor and the background fields without
    /// being checked. KnobFace fills every dial, selector row and the envelope graph, and it is
    /// also handed to the performance strip.
    /// </summary>
    private const string Backdrop = "#0b0a1e", BackdropLow = "#050411", PanelFill = "#151332",
        HeaderFill = "#1d1a45", KnobFace = "#0a0918", TitleText = "#dff2ff", LegendText = "#7f86bd";
    /// <summary>
    /// Each section has one accent, used on its panel border and on all its controls. AccentMaster
    /// is also used on the Output Level knob and on the performance strip.
    /// </summary>
    private const string AccentString = "#4fe0ff", AccentSecond = "#8f7dff", AccentBody = "#ffb45c",
        AccentPick = "#ff7ac4", AccentFilter = "#6fb0ff", AccentAmp = "#c07dff", AccentTail = "#5fd8c0",
        AccentMaster = "#ffd98f";

    /// <summary>
    /// Every coordinate is absolute within the PanelWidth by PanelHeight canvas. The lowest
    /// sections start at y 320 and are 230 tall, so they end at 550. That is just above
    /// ContentHeight (560), which is the value handed to the performance strip.
    /// </summary>
    public static ModuleUiLayout Build()
    {
        // The device is built here only so its component names and Ids can be read. Every name
        // passed to Slot below must match a component name exactly.
        var device = PlucktopusModule.BuildDevice();
        // The slots are keyed by component Id, not by name, which is why Slot first finds the
        // component by its name.
        var slots = PresetMath.ComponentSlots(device.Components);
        // If no component has the given name, First throws InvalidOperationException. If the found
        // Id has no slot, the indexer throws KeyNotFoundException. So a renamed component makes
        // Build fail instead of quietly leaving a control unbound. If two components share a name,
        // the earlier one wins.
        string Slot(string componentName) => slots[device.Components.First(c => c.Name == componentName).Id];

        // TargetTypeId comes from the device itself, which ties this layout to the type that
        // PresetMath resolves for Plucktopus.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "Plucktopus",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 1,
            ThemeId = "lab",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,
            Elements =
            {
                // ----- header ------------------------------------------------------------
                Panel(12, 10, PanelWidth - 24, 44, HeaderFill, AccentString),
                Label("PLUCKTOPUS", 26, 15, 320, 30, TitleText, size: 25),
                Label("Physical modelling  ·  two waveguide strings  ·  decay and damping are the instrument", 320, 25, 760, 18, LegendText, size: 13),

                // ----- the string, which is the whole device -----------------------------
                Panel(12, 62, 470, 250, PanelFill, AccentString, "String"),
                SelectorRow(Slot("Excite"), "Excite", 24, 96, 160, 34, AccentString),
                HugeKnob(Slot("Decay"), "Decay", 24, 146, AccentString),
                HugeKnob(Slot("Damping"), "Damping", 168, 146, AccentString),
                Knob(Slot("Position"), "Position", 320, 96, AccentString),
                Label("Where along the string. At the midpoint the second harmonic disappears, exactly as it does on a real one.",
                    312, 186, 158, 110, LegendText, size: 11),

                // ----- second string: course, double course, octave ----------------------
                Panel(490, 62, 320, 250, PanelFill, AccentSecond, "Second string"),
                Knob(Slot("String 2 Level"), "Level", 502, 96, AccentSecond),
                Knob(Slot("String 2 Semis"), "Semis", 594, 96, AccentSecond),
                Knob(Slot("String 2 Detune"), "Detune", 686, 96, AccentSecond),
                Knob(Slot("String 2 Decay"), "Decay", 502, 192, AccentSecond),
                Label("A few cents apart it beats. A whole interval apart it is a course, a koto, or a bell.",
                    598, 196, 200, 100, LegendText, size: 11),

                // ----- the body ----------------------------------------------------------
                Panel(818, 62, 290, 250, PanelFill, AccentBody, "Body"),
                BigKnob(Slot("Body"), "Body", 830, 96, AccentBody),
                Knob(Slot("Body Size"), "Size", 830, 204, AccentBody),
                Knob(Slot("Body Mix"), "Mix", 922, 204, AccentBody),
                Label("The box the strings are bolted to. Turned down it is a banjo; turned up it is a dreadnought.",
                    950, 100, 148, 96, LegendText, size: 11),

                // ----- pick and filter ---------------------------------------------------
                Panel(12, 320, 200, 230, PanelFill, AccentPick, "Pick"),
                Knob(Slot("Click Level"), "Level", 24, 354, AccentPick),
                Knob(Slot("Click Tone"), "Tone", 112, 354, AccentPick),
                Label("The fingernail, before the note.", 24, 444, 170, 60, LegendText, size: 11),

                Panel(220, 320, 300, 230, PanelFill, AccentFilter, "Filter"),
                SelectorRow(Slot("Filter Kind"), "Kind", 232, 354, 170, 34, AccentFilter),
                Knob(Slot("Cutoff"), "Cutoff", 232, 404, AccentFilter),
                Knob(Slot("Resonance"), "Res", 324, 404, AccentFilter),
                Knob(Slot("Key Track"), "Key trk", 416, 404, AccentFilter),

                // ----- amplitude envelope ------------------------------------------------
                Panel(528, 320, 282, 230, PanelFill, AccentAmp, "Amp"),
                EnvelopeGraph(Slot("Amp Attack"), Slot("Amp Decay"), Slot("Amp Sustain"), Slot("Amp Release"),
                    540, 352, 258, 56, AccentAmp),
                SmallKnob(Slot("Amp Attack"), "A", 540, 418, AccentAmp),
                SmallKnob(Slot("Amp Decay"), "D", 604, 418, AccentAmp),
                SmallKnob(Slot("Amp Sustain"), "S", 668, 418, AccentAmp),
                SmallKnob(Slot("Amp Release"), "R", 732, 418, AccentAmp),
                Label("Mostly leave it. The string already has a decay of its own.",
                    540, 480, 258, 60, LegendText, size: 11),

                // ----- tail --------------------------------------------------------------
                Panel(818, 320, 290, 230, PanelFill, AccentTail, "Tail"),
                Knob(Slot("Chorus Mix"), "Chorus", 830, 354, AccentTail),
                Knob(Slot("Delay Time"), "Dly time", 922, 354, AccentTail),
                Knob(Slot("Delay Feedback"), "Dly fb", 1014, 354, AccentTail),
                Knob(Slot("Delay Mix"), "Dly mix", 830, 450, AccentTail),
                Knob(Slot("Reverb Mix"), "Rev mix", 922, 450, AccentTail),
                Knob(Slot("Output Level"), "Level", 1014, 450, AccentMaster)
            }
        };

        // The shared performance strip, so Plucktopus is one of the family
        // rather than a bespoke panel that happens to use the same code.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight,
            PanelFill, AccentMaster, KnobFace, LegendText,
            legend: "Glide slews pitch between notes. Velocity scales how hard the string is struck."));
        // The performance strip's elements were added after all the section elements, so they come
        // last in the Elements list.
        return layout;
    }

    /// <summary>
    /// The label defaults to empty, which is how the header panel gets no title while the section
    /// panels carry theirs.
    /// </summary>
    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label = "") =>
        new() { Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h, FillColor = fill, AccentColor = accent, Label = label };

    /// <summary>
    /// The text colour is stored in AccentColor, because a label has no accent of its own.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) =>
        new() { Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h, Label = text, AccentColor = colour, TextSize = size };

    /// <summary>
    /// This is the standard 80 by 80 dial. The knobs in a row sit 92 px apart, leaving a 12 px gap
    /// between them.
    /// </summary>
    private static UiElementSpec Knob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 80, 80, accent);

    /// <summary>
    /// This is the 110 by 100 dial, used only for Body. Size sits below it at y 204, which is 8 px
    /// under Body's lower edge at 196.
    /// </summary>
    private static UiElementSpec BigKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 110, 100, accent);

    /// <summary>
    /// This is the 138 by 130 dial, used for Decay and Damping. Decay starts at x 24 and ends at
    /// 162, and Damping starts at 168, so there is a 6 px gap between them.
    /// </summary>
    private static UiElementSpec HugeKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 138, 130, accent);

    /// <summary>
    /// This is the 56 by 56 dial, used for the A, D, S and R knobs. They are placed 64 px apart,
    /// leaving 8 px between them across the 258 px width of the envelope graph.
    /// </summary>
    private static UiElementSpec SmallKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 56, 56, accent);

    /// <summary>
    /// All the dial sizes funnel through here, so every dial binds to the parameter "value" of its
    /// slot and is filled with KnobFace.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption, float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.Dial, X = x, Y = y, Width = w, Height = h, Label = caption,
            ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace
        };

    /// <summary>
    /// This has the same binding as a dial, but ShowValue is false, so the selector row is built
    /// without a separate value readout.
    /// </summary>
    private static UiElementSpec SelectorRow(string slot, string caption, float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.SelectorRow, X = x, Y = y, Width = w, Height = h, Label = caption,
            ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
            ShowValue = false
        };

    /// The string's amp envelope, drawn from the four amp knobs.
    private static UiElementSpec EnvelopeGraph(string attackSlot, string decaySlot, string sustainSlot, string releaseSlot,
        float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.EnvelopeGraph, X = x, Y = y, Width = w, Height = h, AccentColor = accent,
            FillColor = KnobFace,
            Targets =
            {
                new UiTarget { Role = "attack", ComponentSlot = attackSlot, ParamId = "value" },
                new UiTarget { Role = "decay", ComponentSlot = decaySlot, ParamId = "value" },
                new UiTarget { Role = "sustain", ComponentSlot = sustainSlot, ParamId = "value" },
                new UiTarget { Role = "release", ComponentSlot = releaseSlot, ParamId = "value" }
            }
        };
}
