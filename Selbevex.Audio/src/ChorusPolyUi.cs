/*
 * Builds the ChorusPoly faceplate as a ModuleUiLayout. It builds the device to map component names
 * to slot strings, then fills a fixed 800x826 frame with a title header, three coloured column
 * panels and the dials, toggle and envelope graph bound to those slots. It then appends the shared
 * performance strip from SynthVoiceUi, sized by PanelWidth and ContentHeight. Every control binds
 * its component's "value" parameter.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// ChorusPoly faceplate — rack-console backdrop, dark panels with coloured edges.
/// Wide landscape frame (800x826): three top columns — DCO, filter + envelopes,
/// chorus — plus the shared performance strip below (glide, velocity, LFO, warp,
/// clicks, noise).
/// </summary>
public static class ChorusPolyUi
{
    /// <summary>
    /// Parsed from a constant string, so every call to Build gives the layout the same Id.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("c0075000-2000-4000-8000-000000000001");

    /// <summary>Faceplate width.</summary>
    public const int PanelWidth = 800;

    /// <summary>Height of the content area the performance strip lays out in.</summary>
    public const int ContentHeight = 472;

    /// <summary>Full panel height handed to the host.</summary>
    public const int PanelHeight = 826;

    /// <summary>
    /// Each call builds a new device and a new layout, so callers get an independent element list
    /// they may modify.
    /// </summary>
    public static ModuleUiLayout Build()
    {
        // The device is built only to read its component list. Every name passed to Slot below
        // must match a component Name in it exactly.
        var device = ChorusPolyModule.BuildDevice();
        // Maps each component Id to the slot string that UI elements use in ComponentSlot; Slot
        // looks names up through it.
        var slots = PresetMath.ComponentSlots(device.Components);
        string Slot(string componentName)
        {
            // Enumerable.First throws InvalidOperationException when no component has this name,
            // so a renamed component makes Build throw instead of leaving a control unbound. With
            // duplicate names, the earliest component in the list wins.
            var c = device.Components.First(c => c.Name == componentName);
            return slots[c.Id];
        }

        // Hex colour strings shared by the panels and knobs; knobFace and blurbText are passed
        // only to the performance strip.
        const string backdrop = "#0c1018", backdropLow = "#151c28";
        const string panelFill = "#1a2130", headerFill = "#0e1420";
        // Each column uses its own accent on its panel edge and on its controls: pale blue for the
        // DCO, grey for the filter and teal for the chorus.
        const string accentDco = "#8fb8ff", accentFilter = "#c3ccd9", accentChorus = "#4fe0ff";
        const string knobFace = "#242c3d", blurbText = "#67758c", titleText = "#eaf2fb";

        // Coordinates are in panel units. The header spans 14..786, leaving a 14-unit margin on
        // both sides of the 800 width. The columns span 14..238, 250..566 and 580..786, with 12-
        // and 14-unit gaps, and all share y 66..456.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "ChorusPoly",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 2,
            ThemeId = "console",
            BackgroundColor = backdrop,
            BackgroundColor2 = backdropLow,
            Elements =
            {
                Panel(14, 12, 772, 44, headerFill, accentChorus, ""),
                Label("ChorusPoly", 32, 20, 240, 28, titleText, 24),
                Label("Juno-106-style polyphonic analog synth", 270, 24, 320, 20, "#4d5b70", 13),

                // --- DCO column ---
                Panel(14, 66, 224, 390, panelFill, accentDco, "DCO + sub"),
                ToggleEl(Slot("Wave"), "Wave\nSaw/pulse", 34, 100, accentDco),
                RowKnob(Slot("PW"), "PW", 138, 100, accentDco),
                RowKnob(Slot("LFO->PWM Depth"), "PWM depth", 34, 208, accentDco),
                RowKnob(Slot("LFO Rate"), "LFO rate", 138, 208, accentDco),
                RowKnob(Slot("Sub Level"), "Sub level", 34, 316, accentDco),

                // --- filter column ---
                Panel(250, 66, 316, 390, panelFill, accentFilter, "Filter + env"),
                RowKnob(Slot("Filter Cutoff"), "Cutoff", 270, 100, accentFilter),
                RowKnob(Slot("Filter Resonance"), "Resonance", 366, 100, accentFilter),
                RowKnob(Slot("Filter Drive"), "Drive", 462, 100, accentFilter),
                SmallKnob(Slot("Filter Env Amount"), "Env amt", 270, 200, accentFilter),

                EnvelopeGraph(Slot("Amp Attack"), Slot("Amp Decay"), Slot("Amp Sustain"), Slot("Amp Release"),
                    348, 194, 200, 68, accentFilter),

                SmallKnob(Slot("Amp Attack"), "Attack", 270, 300, accentFilter),
                SmallKnob(Slot("Amp Decay"), "Decay", 340, 300, accentFilter),
                SmallKnob(Slot("Amp Sustain"), "Sustain", 410, 300, accentFilter),
                SmallKnob(Slot("Amp Release"), "Release", 480, 300, accentFilter),

                // --- chorus column ---
                Panel(580, 66, 206, 390, "#132a3d", accentChorus, "Chorus"),
                RowKnob(Slot("Chorus Mix"), "Chorus mix", 600, 106, accentChorus),
                RowKnob(Slot("Chorus Depth"), "Chorus depth", 600, 214, accentChorus),
                SmallKnob(Slot("Output Level"), "Output", 632, 376, accentChorus),
            },
        };

        // The shared performance strip: glide, velocity, LFO, warp, clicks and noise.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"),
            PanelWidth, ContentHeight,
            panelFill, accentChorus, knobFace, blurbText,
            "Juno-style polys were famously velocity-flat, so Velocity sits low by default " +
            "— enough to shape a chord, not enough to lose the wash. Glide slews pitch " +
            "between notes.",
            Slot("LFO Wave"), Slot("LFO Sync"), Slot("LFO Division"),
            Slot("Warp Mode"), Slot("Warp Amount"),
            Slot("Click Level"), Slot("Click Tone"),
            Slot("Noise Level"), Slot("Noise Type")));

        // Elements hold the header and column controls first and the performance strip after them,
        // in the order they were added.
        return layout;
    }

    // --- layout helpers ---

    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label) =>
        new() { Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
                FillColor = fill, AccentColor = accent, Label = label };

    /// <summary>
    /// The text colour travels in AccentColor and the font size in TextSize; Label carries the text
    /// itself.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) =>
        new() { Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
                Label = text, AccentColor = colour, TextSize = size };

    /// <summary>The 94pt row knob.</summary>
    private static UiElementSpec RowKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 94, 94, accent);

    /// <summary>A smaller 62pt knob for the envelope amount, ADSR and output.</summary>
    private static UiElementSpec SmallKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 62, 62, accent);

    /// <summary>
    /// Width and height are passed separately, but RowKnob (94) and SmallKnob (62) both pass equal
    /// values, so the knobs come out square. The knob face colour is fixed here, not taken from a
    /// parameter.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption, float x, float y, float w, float h, string accent) =>
        new() { Kind = UiElementKind.Dial, X = x, Y = y, Width = w, Height = h,
                Label = caption, ComponentSlot = slot, ParamId = "value",
                AccentColor = accent, FillColor = "#242c3d" };

    /// <summary>
    /// The toggle is a fixed 78x58. Its caption can hold a line break, as the Wave caption does, to
    /// show two lines.
    /// </summary>
    private static UiElementSpec ToggleEl(string slot, string caption, float x, float y, string accent) =>
        new() { Kind = UiElementKind.Toggle, X = x, Y = y, Width = 78, Height = 58,
                Label = caption, ComponentSlot = slot, ParamId = "value",
                AccentColor = accent, FillColor = "#242c3d" };

    /// <summary>
    /// The four targets are distinguished by Role ("attack", "decay", "sustain", "release"). Build
    /// passes the same four Amp slots that the ADSR small knobs use, so the graph and the knobs
    /// show the same parameters.
    /// </summary>
    private static UiElementSpec EnvelopeGraph(string attackSlot, string decaySlot, string sustainSlot,
        string releaseSlot, float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.EnvelopeGraph, X = x, Y = y, Width = w, Height = h,
            AccentColor = accent, FillColor = "#242c3d",
            Targets =
            {
                new UiTarget { Role = "attack", ComponentSlot = attackSlot, ParamId = "value" },
                new UiTarget { Role = "decay", ComponentSlot = decaySlot, ParamId = "value" },
                new UiTarget { Role = "sustain", ComponentSlot = sustainSlot, ParamId = "value" },
                new UiTarget { Role = "release", ComponentSlot = releaseSlot, ParamId = "value" },
            },
        };
}
