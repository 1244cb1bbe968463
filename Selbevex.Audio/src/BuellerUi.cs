/*
 * Builds the Bueller module's panel layout as data. It constructs the module's device to learn its
 * components, maps each component name to a slot string, and fills a ModuleUiLayout with framed
 * cards, captions and controls bound to those slots. It then appends the shared synth-voice
 * performance strip below. Private factory helpers each turn a position, size and colour into one
 * kind of UiElementSpec, and every bound control targets its component's "value" parameter.
 * Nothing is cached between calls, so each Build call returns a new layout.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Bueller's panel: the eight hardware sections as eight framed cards —
/// Registers, Bass, Strings, Brass, Contour, Vibrato, Phaser, and the
/// tail a Solina shared (BBD ensemble, then output) — over the stock
/// synth-voice performance row.
/// </summary>
public static class BuellerUi
{
    /// <summary>The authored layout's identity.</summary>
    public static readonly Guid LayoutId = Guid.Parse("4e04e04e-2000-4000-8000-000000000001");

    /// <summary>
    /// Full-width cards use PanelWidth - 24 as their width, which leaves a 12 px margin on each
    /// side (x 12 to 988).
    /// </summary>
    public const int PanelWidth = 1000;
    /// <summary>
    /// The lowest authored cards end at y 630 (370 + 260), just inside ContentHeight. This value is
    /// handed to the performance strip together with PanelWidth.
    /// </summary>
    public const int ContentHeight = 640;
    /// <summary>
    /// The whole layout's height, which takes in both the authored cards and the performance strip
    /// appended after them.
    /// </summary>
    public const int PanelHeight = 876;

    /// <summary>
    /// The dimmer colour for section blurbs and the subtitle.
    /// </summary>
    private const string BlurbText = "#7d766c";

    // Cream plastic over matte black. Knob faces stay matte black, and
    // ivory is reserved for the title plate.
    private const string Backdrop = "#121214";     // the enclosure's deep warm black
    /// <summary>
    /// Second background colour, set as BackgroundColor2 beside Backdrop.
    /// </summary>
    private const string BackdropLow = "#08080a";
    private const string PanelFill = "#1e1e22";    // matte black section field
    /// <summary>
    /// Fill for the title card only. TitleText is the dark ink that sits on it.
    /// </summary>
    private const string HeaderFill = "#e9e2d3";   // the title plate
    /// <summary>
    /// Every dial, selector and toggle, including the envelope graph, uses this as its fill.
    /// </summary>
    private const string KnobFace = "#111114";     // black knob bodies
    private const string TitleText = "#1b1815";    // dark ink on the plate
    private const string LegendText = "#a09a90";

    // Section accents. Phaser and ensemble share one green.
    private const string AccentBass = "#d9a441";
    private const string AccentStrings = "#e6e0d2";
    private const string AccentBrass = "#d96b3a";
    private const string AccentContour = "#c9b98a";
    private const string AccentMod = "#6fa8d6";
    private const string AccentTail = "#8fd0a8";
    /// <summary>
    /// Used for the Output Level knob and passed to the performance strip, which ties the output
    /// controls visually to the strip.
    /// </summary>
    private const string AccentOut = "#f0c060";


    /// <summary>
    /// Resolves every slot through Slot before the layout is returned. A component name the device
    /// lacks makes Build fail instead of producing a control with no binding.
    /// </summary>
    public static ModuleUiLayout Build()
    {
        // The device is built only to read its component names and ids. No sound is made here.
        var device = BuellerModule.BuildDevice();
        // The returned slots are indexed by component Id. Slot uses this lookup to turn a name
        // into the string stored on each control.
        var slots = PresetMath.ComponentSlots(device.Components);

        // First throws when no component has the given name, so a misspelled or renamed component
        // name stops Build at that element.
        string Slot(string componentName) =>
            slots[device.Components.First(c => c.Name == componentName).Id];

        // Cards come before the controls placed on them in Elements, and each card's controls are
        // listed under it. The Brass envelope graph and its four SmallKnobs share the same four
        // slots, so the graph and the knobs show the same values.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "Bueller",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 7,
            ThemeId = "vintage",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,
            Elements =
            {
                Panel(12, 10, PanelWidth - 24, 46, HeaderFill, AccentBass, ""),
                Label("BUELLER", 28, 15, 260, 32, TitleText, 27f),
                Label("String machine  ·  twelve voices  ·  Solina line", 300, 26, 460, 18, BlurbText, 13f),

                // Registers: the tap levels of the three sections.
                Panel(12, 64, PanelWidth - 24, 110, PanelFill, AccentStrings, "Registers"),
                Knob(Slot("Contrabass"), "Bass 16'", 30, 92, AccentBass),
                Knob(Slot("Cello"), "Cello 8'", 120, 92, AccentBass),
                Knob(Slot("Viola"), "Viola 8'", 300, 92, AccentStrings),
                Knob(Slot("Violin"), "Violin 4'", 390, 92, AccentStrings),
                Knob(Slot("Horn"), "Horn 8'", 620, 92, AccentBrass),
                Knob(Slot("Trumpet"), "Trumpet", 710, 92, AccentBrass),
                Label("Three taps, shared by three sections.", 810, 96, 170, 70, BlurbText, 11f),

                // Section row: bass (TONE) | strings (BODY | TONE).
                Panel(12, 182, 236, 180, PanelFill, AccentBass, "Bass"),
                BigKnob(Slot("Bass Tone"), "Tone", 30, 214, AccentBass),
                Label("A low-pass and nothing else.", 150, 220, 90, 70, BlurbText, 11f),

                Panel(258, 182, 236, 180, PanelFill, AccentStrings, "Strings"),
                Knob(Slot("Strings Body"), "Body", 270, 214, AccentStrings),
                Knob(Slot("Strings Tone"), "Tone", 350, 214, AccentStrings),
                Label("Body is a high-pass: a saw thinned to its top.", 270, 300, 216, 50, BlurbText, 11f),

                // Brass: TONE | RESONANCE | ENV AMT, then ADSR below.
                Panel(504, 182, 484, 180, PanelFill, AccentBrass, "Brass"),
                Knob(Slot("Brass Tone"), "Tone", 516, 214, AccentBrass),
                Knob(Slot("Brass Resonance"), "Resonance", 592, 214, AccentBrass),
                Knob(Slot("Brass Env Amount"), "Env amt", 668, 214, AccentBrass),
                // One knob per stage, with the ADSR graph over them.
                EnvelopeGraph(Slot("Brass Attack"), Slot("Brass Decay"), Slot("Brass Sustain"), Slot("Brass Release"),
                    752, 206, 220, 44, AccentBrass),
                SmallKnob(Slot("Brass Attack"), "A", 752, 258, AccentBrass),
                SmallKnob(Slot("Brass Decay"), "D", 808, 258, AccentBrass),
                SmallKnob(Slot("Brass Sustain"), "S", 864, 258, AccentBrass),
                SmallKnob(Slot("Brass Release"), "R", 920, 258, AccentBrass),
                Label("The one section with a contour.", 516, 300, 226, 50, BlurbText, 11f),

                // Contour: CRESCENDO | SUSTAIN.
                Panel(12, 370, 188, 260, PanelFill, AccentContour, "Contour"),
                Knob(Slot("Crescendo"), "Crescendo", 30, 402, AccentContour),
                Knob(Slot("Sustain"), "Sustain", 120, 402, AccentContour),
                Label("The hardware's two sliders.", 24, 488, 170, 60, BlurbText, 11f),

                // Vibrato: RATE | DEPTH | 4' DETUNE on top, then the LFO
                // wave selector, division and sync underneath.
                Panel(210, 370, 260, 260, PanelFill, AccentMod, "Vibrato"),
                Knob(Slot("Vibrato Rate"), "Rate", 222, 402, AccentMod),
                Knob(Slot("Vibrato Depth"), "Depth", 302, 402, AccentMod),
                Knob(Slot("Register Detune"), "4' detune", 382, 402, AccentMod),
                SelectorRow(Slot("LFO Wave"), "Wave", 222, 484, 236, 34, AccentMod),
                Knob(Slot("LFO Division"), "Division", 222, 540, AccentMod),
                Toggle(Slot("LFO Sync"), "Sync", 302, 552, 70, 38, AccentMod),
                Label("4' detune pulls the 4' tap off the 8'.", 382, 552, 80, 60, BlurbText, 11f),

                // The tail, left to right: phaser, then ensemble and output.
                Panel(480, 370, 250, 260, PanelFill, AccentTail, "Phaser"),
                Knob(Slot("Phaser Rate"), "Rate", 492, 402, AccentTail),
                Knob(Slot("Phaser Depth"), "Depth", 572, 402, AccentTail),
                Knob(Slot("Phaser Feedback"), "Feedback", 652, 402, AccentTail),
                Label("In front of the ensemble, where the pedal went.", 492, 488, 226, 40, BlurbText, 11f),


                // Ensemble: one effect, its own card.
                Panel(740, 370, 248, 260, PanelFill, AccentTail, "Ensemble"),
                Knob(Slot("Ensemble"), "Ensemble", 752, 396, AccentTail),
                Knob(Slot("Ensemble Rate"), "Rate", 832, 396, AccentTail),
                Knob(Slot("Ensemble Depth"), "Depth", 912, 396, AccentTail),
                Knob(Slot("Ensemble Width"), "Width", 752, 470, AccentTail),

                // Output: a level knob and a caption in the same card.
                Knob(Slot("Output Level"), "Level", 832, 470, AccentOut),
                Label("Three BBD lines.", 912, 478, 72, 60, BlurbText, 11f),
            },
        };
        // Added after the initializer so the strip's elements follow all authored cards in
        // Elements. Glide and Velocity are passed positionally, while the warp, click and noise
        // slots are passed by name. The text argument is the strip's caption.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight,
            PanelFill, AccentOut, KnobFace, BlurbText,
            "Glide slews pitch between notes, per voice. Velocity sets how much note velocity scales level; the hardware had none, so it defaults low.",
            warpModeSlot: Slot("Warp Mode"), warpAmountSlot: Slot("Warp Amount"),
            clickLevelSlot: Slot("Click Level"), clickToneSlot: Slot("Click Tone"),
            noiseLevelSlot: Slot("Noise Level"), noiseTypeSlot: Slot("Noise Type")));

        // The caller receives a layout whose controls all hold resolved slot strings, because
        // every Slot call above has already run.
        return layout;
    }

    /// <summary>
    /// The title card passes an empty label, and every section card passes its section name.
    /// </summary>
    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label) => new()
    {
        Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h, FillColor = fill, AccentColor = accent, Label = label,
    };

    /// <summary>
    /// The text goes into Label and its colour into AccentColor, which is the same field the other
    /// helpers use for accents. TextSize sets the type size: 27 for the title, 13 for the subtitle
    /// and 11 for blurbs.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) => new()
    {
        Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h, Label = text, AccentColor = colour, TextSize = size,
    };

    /// <summary>
    /// The standard 74 by 74 dial. Knobs in a row sit 80 or 90 px apart, for example 222, 302 and
    /// 382 in the Vibrato card.
    /// </summary>
    private static UiElementSpec Knob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 74, 74, accent);

    /// <summary>
    /// At 112 by 100 this is the largest dial, and it is used only for the Bass card's single Tone
    /// control. Its caption blurb starts at x 150, which leaves the dial about 120 px of the
    /// 236-wide card.
    /// </summary>
    private static UiElementSpec BigKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 112, 100, accent);

    /// <summary>
    /// These 52 by 48 dials sit 56 px apart at 752, 808, 864 and 920. The last one ends at 972,
    /// which is exactly the right edge of the 220-wide envelope graph (752 + 220).
    /// </summary>
    private static UiElementSpec SmallKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 52, 48, accent);

    /// <summary>
    /// Shared by all three knob sizes. Only the size changes, while the parameter binding and the
    /// black knob fill stay fixed.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Dial, X = x, Y = y, Width = w, Height = h, Label = caption,
        ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
    };

    /// <summary>
    /// The only helper that sets ShowValue to false. The other controls leave it at its default.
    /// </summary>
    private static UiElementSpec SelectorRow(string slot, string caption, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.SelectorRow, X = x, Y = y, Width = w, Height = h, Label = caption,
        ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
        ShowValue = false,
    };

    /// <summary>
    /// Built like a dial except for its Kind. The caller sets the size, which is 70 by 38 for the
    /// LFO Sync toggle.
    /// </summary>
    private static UiElementSpec Toggle(string slot, string caption, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Toggle, X = x, Y = y, Width = w, Height = h, Label = caption,
        ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
    };

    /// <summary>
    /// The envelope's four stage knobs drawn through one graph, wired to
    /// the stage knobs' values.
    /// </summary>
    private static UiElementSpec EnvelopeGraph(string attackSlot, string decaySlot, string sustainSlot, string releaseSlot,
        float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.EnvelopeGraph, X = x, Y = y, Width = w, Height = h,
        AccentColor = accent, FillColor = KnobFace,
        Targets =
        {
            new UiTarget { Role = "attack", ComponentSlot = attackSlot, ParamId = "value" },
            new UiTarget { Role = "decay", ComponentSlot = decaySlot, ParamId = "value" },
            new UiTarget { Role = "sustain", ComponentSlot = sustainSlot, ParamId = "value" },
            new UiTarget { Role = "release", ComponentSlot = releaseSlot, ParamId = "value" },
        },
    };
}
