/*
 * Builds the fixed overlay layout for the Norns module as one ModuleUiLayout. A fresh device is
 * built on each call and its component ids are mapped to slot strings, so every control binds by
 * component name rather than by position. The header, register row, section panels and performance
 * panels are added in one batch, and then the shared strip's elements are appended. Private
 * builders turn coordinates and colours into UiElementSpec values. Each knob size funnels through
 * Dial, so every knob and envelope target binds the "value" param id. Nothing is shared between
 * calls except the constants.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The built-in layout for Norns: the register, section and effect controls plus the shared
/// performance strip, as one overlay document.
///
/// The six register levels sit in one row; the bass sits alone and large because it has one
/// control; Vibrato, Phaser and Ensemble are three separate panels; and the brass contour is
/// shown as an envelope graph above its four knobs.
/// </summary>
public static class NornsUi
{
    /// <summary>The reserved id an editor uses for its single built-in layout.</summary>
    public static readonly Guid LayoutId = Guid.Parse("4e04e04e-2000-4000-8000-000000000001");

    /// <summary>
    /// Panels run from x 12 to 988 (12 + 976), which leaves a 12 px margin on each side of this
    /// width.
    /// </summary>
    public const int PanelWidth = 1000;
    /// <summary>
    /// The rows stack within this height: header 10–56, registers 64–174, sections 182–362 and
    /// performance 370–550, which leaves 10 px before the shared strip starts.
    /// </summary>
    public const int ContentHeight = 560;

    /// <summary>Panel height including the shared strip.</summary>
    public const int PanelHeight = ContentHeight + 236;

    /// <summary>
    /// Colours are kept as hex strings and passed straight into element specs; the two backdrop
    /// values become the layout's two background colours.
    /// </summary>
    private const string Backdrop = "#121214";
    private const string BackdropLow = "#08080a";
    private const string PanelFill = "#1e1e22";
    private const string HeaderFill = "#e9e2d3";
    private const string KnobFace = "#111114";
    private const string TitleText = "#1b1815";
    private const string BlurbText = "#7d766c";
    private const string LegendText = "#a09a90";

    // Section accents: the bass a bronze, the strings their ivory, the brass a copper.
    private const string AccentBass = "#d9a441";
    /// <summary>
    /// Each accent is reused for a panel's edge and for the knobs inside it, so a section's
    /// controls match its frame.
    /// </summary>
    private const string AccentStrings = "#e6e0d2";
    private const string AccentBrass = "#d96b3a";
    private const string AccentContour = "#c9b98a";
    private const string AccentMod = "#6fa8d6";     // Vibrato: the cool line
    private const string AccentTail = "#8fd0a8";    // Phaser and Ensemble
    /// <summary>
    /// Used only by the output Level knob and passed to the shared strip as its accent.
    /// </summary>
    private const string AccentOut = "#f0c060";

    /// <summary>Return the canonical overlay layout, generated from a fresh preset.</summary>
    public static ModuleUiLayout Build()
    {
        // Builds a new device rather than reading a live one, so slot strings reflect a default
        // preset.
        var device = NornsModule.BuildDevice();
        // Gives a lookup from component id to slot string; Slot below goes through it for every
        // binding.
        var slots = PresetMath.ComponentSlots(device.Components);

        // Finds the first component with an exact name match, then indexes the slot map by its id.
        // A missing name makes First throw, and an id absent from the map makes the indexer throw,
        // so a renamed component fails the whole build rather than leaving a control unbound.
        string Slot(string componentName) =>
            slots[device.Components.First(c => c.Name == componentName).Id];

        // Width and Height take the full panel size (1000 × 796), so the shared strip's area below
        // ContentHeight is included.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "Norns",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 3,
            ThemeId = "vintage",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,
        };

        // The elements are added in draw-list order, so each panel comes before the controls and
        // labels placed on it. In Brass, the graph (y 206–250) sits above the four small knobs at
        // y 258, which are spaced 52 px apart from x 766. The last one ends at 962, inside the
        // graph's right edge at 978.
        layout.Elements.AddRange(new[]
        {
            // ----- header ---------------------------------------------------------------------
            Panel(12, 10, 976, 46, HeaderFill, AccentBass, ""),
            Label("NORNS", 28, 15, 260, 32, TitleText, 27),
            Label("String machine  ·  twelve voices  ·  Solina line", 300, 26, 460, 18, BlurbText, 13),

            // ----- Registers ------------------------------------------------------------------
            Panel(12, 64, 976, 110, PanelFill, AccentStrings, "Registers"),
            Knob(Slot("Contrabass"), "Bass 16'", 30, 92, AccentBass),
            Knob(Slot("Cello"), "Cello 8'", 120, 92, AccentBass),
            Knob(Slot("Viola"), "Viola 8'", 300, 92, AccentStrings),
            Knob(Slot("Violin"), "Violin 4'", 390, 92, AccentStrings),
            Knob(Slot("Horn"), "Horn 8'", 620, 92, AccentBrass),
            Knob(Slot("Trumpet"), "Trumpet", 710, 92, AccentBrass),
            Label("Three taps, shared by three sections.", 810, 96, 170, 70, BlurbText, 11),

            // ----- the voices themselves ------------------------------------------------------
            Panel(12, 182, 236, 180, PanelFill, AccentBass, "Bass"),
            BigKnob(Slot("Bass Tone"), "Tone", 30, 214, AccentBass),
            Label("A low-pass and nothing else.", 150, 220, 90, 70, BlurbText, 11),

            Panel(258, 182, 236, 180, PanelFill, AccentStrings, "Strings"),
            Knob(Slot("Strings Body"), "Body", 270, 214, AccentStrings),
            Knob(Slot("Strings Tone"), "Tone", 350, 214, AccentStrings),
            Label("Body is a high-pass: a saw thinned to its top.", 270, 300, 216, 50, BlurbText, 11),

            Panel(504, 182, 484, 180, PanelFill, AccentBrass, "Brass"),
            Knob(Slot("Brass Tone"), "Tone", 516, 214, AccentBrass),
            Knob(Slot("Brass Resonance"), "Resonance", 596, 214, AccentBrass),
            Knob(Slot("Brass Env Amount"), "Env amt", 676, 214, AccentBrass),
            EnvelopeGraph(
                Slot("Brass Attack"), Slot("Brass Decay"), Slot("Brass Sustain"), Slot("Brass Release"),
                766, 206, 212, 44, AccentBrass),
            SmallKnob(Slot("Brass Attack"), "A", 766, 258, AccentBrass),
            SmallKnob(Slot("Brass Decay"), "D", 818, 258, AccentBrass),
            SmallKnob(Slot("Brass Sustain"), "S", 870, 258, AccentBrass),
            SmallKnob(Slot("Brass Release"), "R", 922, 258, AccentBrass),
            Label("The one section with a contour.", 516, 300, 240, 50, BlurbText, 11),

            // ----- the performance surface -----------------------------------------------
            Panel(12, 370, 188, 180, PanelFill, AccentContour, "Contour"),
            Knob(Slot("Crescendo"), "Crescendo", 30, 402, AccentContour),
            Knob(Slot("Sustain"), "Sustain", 120, 402, AccentContour),
            Label("The hardware's two sliders.", 24, 488, 170, 60, BlurbText, 11),

            Panel(210, 370, 260, 180, PanelFill, AccentMod, "Vibrato"),
            Knob(Slot("Vibrato Rate"), "Rate", 222, 402, AccentMod),
            Knob(Slot("Vibrato Depth"), "Depth", 302, 402, AccentMod),
            Knob(Slot("Register Detune"), "4' detune", 382, 402, AccentMod),
            Label("Pulls the 4' tap off the 8'.", 222, 488, 236, 50, BlurbText, 11),

            Panel(480, 370, 250, 180, PanelFill, AccentTail, "Phaser"),
            Knob(Slot("Phaser Rate"), "Rate", 492, 402, AccentTail),
            Knob(Slot("Phaser Depth"), "Depth", 572, 402, AccentTail),
            Knob(Slot("Phaser Feedback"), "Feedback", 652, 402, AccentTail),
            Label("In front of the ensemble, where the pedal went.", 492, 488, 226, 40, BlurbText, 11),

            Panel(740, 370, 248, 180, PanelFill, AccentTail, "Ensemble"),
            Knob(Slot("Ensemble"), "Ensemble", 752, 396, AccentTail),
            Knob(Slot("Ensemble Rate"), "Rate", 832, 396, AccentTail),
            Knob(Slot("Ensemble Depth"), "Depth", 912, 396, AccentTail),
            Knob(Slot("Ensemble Width"), "Width", 752, 470, AccentTail),
            Knob(Slot("Output Level"), "Level", 832, 470, AccentOut),
            Label("Three BBD lines.", 912, 478, 72, 60, BlurbText, 11),
        });

        // The shared performance strip below the panel.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"),
            Slot("Velocity"),
            PanelWidth,
            ContentHeight,
            PanelFill,
            AccentOut,
            KnobFace,
            BlurbText,
            "Glide slews pitch between notes, per voice. Velocity sets how much note velocity scales "
            + "level; the hardware had none, so it defaults low.",
            warpModeSlot: Slot("Warp Mode"),
            warpAmountSlot: Slot("Warp Amount"),
            clickLevelSlot: Slot("Click Level"),
            clickToneSlot: Slot("Click Tone"),
            noiseLevelSlot: Slot("Noise Level"),
            noiseTypeSlot: Slot("Noise Type")));

        // The strip's elements follow the panel elements in the same list, so they come after the
        // content in order.
        return layout;
    }

    // ----- element builders ------------------------------------------------------------------

    private static UiElementSpec Panel(
        float x, float y, float w, float h, string fill, string accent, string label) =>
        new()
        {
            Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
            FillColor = fill, AccentColor = accent, Label = label,
        };

    /// <summary>
    /// The text colour is carried in AccentColor, not FillColor; TextSize sets the font size.
    /// </summary>
    private static UiElementSpec Label(
        string text, float x, float y, float w, float h, string colour, float size) =>
        new()
        {
            Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
            Label = text, AccentColor = colour, TextSize = size,
        };

    /// <summary>A parameter's value axis, bound under the "value" param id.</summary>
    private static UiElementSpec Knob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 74, 74, accent);

    /// <summary>
    /// Unlike Knob's 74 × 74 square, this dial is wider than it is tall.
    /// </summary>
    private static UiElementSpec BigKnob(string slot, string caption, float x, float y, string accent)
    {
        // Only the height is named here; the width is given directly as 112.
        const float side = 100f;
        // A 112 × 100 dial at x 30 ends at x 142, which leaves room for the Bass blurb at x 150.
        return Dial(slot, caption, x, y, 112, side, accent);
    }

    /// <summary>
    /// A 40 × 48 dial; four of these fit under the 212 px envelope graph with a 12 px gap between
    /// each.
    /// </summary>
    private static UiElementSpec SmallKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 40, 48, accent);

    /// <summary>
    /// Every knob size ends here, so each knob binds its component's "value" param and is drawn
    /// with the KnobFace fill.
    /// </summary>
    private static UiElementSpec Dial(
        string slot, string caption, float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.Knob,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Label = caption,
            ComponentSlot = slot,
            ParamId = "value",
            AccentColor = accent,
            FillColor = KnobFace,
        };

    /// <summary>
    /// One graph element carries four targets, tagged by role, that bind to the same slots as the
    /// A/D/S/R knobs. Turning a knob and dragging the graph therefore edit the same parameters.
    /// </summary>
    private static UiElementSpec EnvelopeGraph(
        string attackSlot,
        string decaySlot,
        string sustainSlot,
        string releaseSlot,
        float x,
        float y,
        float w,
        float h,
        string accent) =>
        new()
        {
            Kind = UiElementKind.EnvelopeGraph,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            AccentColor = accent,
            FillColor = KnobFace,
            Targets =
            {
                new UiTarget { Role = "attack", ComponentSlot = attackSlot, ParamId = "value" },
                new UiTarget { Role = "decay", ComponentSlot = decaySlot, ParamId = "value" },
                new UiTarget { Role = "sustain", ComponentSlot = sustainSlot, ParamId = "value" },
                new UiTarget { Role = "release", ComponentSlot = releaseSlot, ParamId = "value" },
            },
        };
}
