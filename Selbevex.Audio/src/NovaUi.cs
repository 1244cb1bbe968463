/*
 * Builds the single ModuleUiLayout for the Nova device. The layout is a fixed-coordinate panel of
 * headers, labels, knobs, table selectors and two ADSR graphs, followed by a performance strip
 * supplied by SynthVoiceUi. Controls refer to components by slot strings, not by ids. Build
 * creates one device, asks PresetMath for the slot of each component id, and resolves names
 * through that map, so each name must exist in the device NovaModule.BuildDevice returns. Every
 * control binds the component's "value" parameter, the same key NovaPresets writes, so presets and
 * the panel act on the same numbers.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Nova panel. One big screen, sections that read left to right in the
/// order audio flows: OSC A + B -> FILTER + drive -> AMP ENV, then the full
/// MOD SECTION -> performance strip. Every element binds by component
/// name so the layout survives being re-instantiated fresh.
/// </summary>
public static class NovaUi
{
    /// <summary>
    /// Panel edges sit 14 px in from each side of this width. The header and mod panels span
    /// 14..886, and the two upper columns split it as 14..444 and 458..886 with a 14 px gap between
    /// them.
    /// </summary>
    public const int PanelWidth = 900;
    // Three stacked sections: oscillators, then filter + amp env, then the
    // mod section; the performance strip starts below them.
    public const int ContentHeight = 620;
    /// <summary>
    /// The mod panel ends at 466 + 140 = 606, inside the 620 content height. The 354 px between
    /// ContentHeight and this height hold the performance strip appended at the end of Build.
    /// </summary>
    public const int PanelHeight = 974;

    private const string Backdrop = "#0c0e14";
    private const string BackdropLow = "#161a24";
    private const string PanelFill = "#181c26";
    private const string HeaderFill = "#0f131b";
    private const string KnobFace = "#242a36";
    private const string BlurbText = "#68758c";
    private const string TitleText = "#e6f3fb";

    /// <summary>
    /// Each section uses one accent for its panel, knobs and graph, which groups that section's
    /// controls by colour; the output knob and the performance strip use AccentOut.
    /// </summary>
    private const string AccentOsc = "#ff5d73";
    private const string AccentFilter = "#ff9d4d";
    private const string AccentEnv = "#b07cff";
    private const string AccentMod = "#4dd0ff";
    private const string AccentOut = "#5fe0a0";

    /// <summary>
    /// Parsed from a fixed string, so every Build returns a layout with the same id.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("20fa0000-2000-4000-8000-000000000001");

    /// <summary>
    /// Builds a new layout on every call; nothing is cached between calls.
    /// </summary>
    public static ModuleUiLayout Build()
    {
        // One throwaway device resolves every component binding to its live
        // Guid slot — the UI never hard-codes instance identity.
        var device = NovaModule.BuildDevice();
        // Maps each component id of this throwaway device to its slot string. Slot then goes from
        // name to component id to slot, and First throws if the name is absent.
        var slots = PresetMath.ComponentSlots(device.Components);
        string Slot(string componentName) =>
            slots[device.Components.First(c => c.Name == componentName).Id];

        // Each section's Panel is listed before the controls whose coordinates fall inside it. For
        // example, the oscillator panel covers y 76..456, and its last knob ends at 340 + 90 =
        // 430.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "Nova",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = PanelHeight, Revision = 2, ThemeId = "neon",
            BackgroundColor = Backdrop, BackgroundColor2 = BackdropLow,
            Elements =
            {
                // ---- header band ------------------------------------------------
                Panel(14, 12, 872, 52, HeaderFill, AccentOsc, ""),
                Label("Nova", 34, 20, 220, 34, TitleText, 30f),
                Label("bass/lead wavetable synth", 240, 33, 300, 20, "#4d5b70", 14f),
                Label("2 osc -> 1 filter -> saturator", 560, 33, 320, 20, "#3c4657", 13f),

                // ---- section 1: oscillators ---------------------------------------
                Panel(14, 76, 430, 380, PanelFill, AccentOsc, "Oscillators"),
                // Osc A on top with its table picker and the shared unison
                // knobs; Osc B below it in the same column.
                Label("Osc A  -  strong unison", 28, 100, 300, 18, BlurbText, 13f),
                Selector(Slot("Table A"), "Table", 28, 120, 390, 34, AccentOsc),
                RowKnob(Slot("Osc A Position"), "Position", 28, 168, 90, 90, AccentOsc),
                RowKnob(Slot("Unison Voices"), "Voices", 130, 168, 90, 90, AccentOsc),
                RowKnob(Slot("Unison Detune"), "Detune", 232, 168, 90, 90, AccentOsc),
                Label("Osc B  -  fixed +5c detune layer", 28, 272, 340, 18, BlurbText, 13f),
                Selector(Slot("Table B"), "Table", 28, 292, 390, 34, AccentOsc),
                RowKnob(Slot("Osc B Position"), "Position", 28, 340, 90, 90, AccentOsc),

                // ---- section 2: filter + drive + amp envelope
                Panel(458, 76, 428, 170, PanelFill, AccentFilter, "Filter + drive"),
                RowKnob(Slot("Filter Cutoff"), "Cutoff", 472, 112, 86, 86, AccentFilter),
                RowKnob(Slot("Filter Resonance"), "Resonance", 568, 112, 86, 86, AccentFilter),
                RowKnob(Slot("Filter Drive"), "Filter drive", 664, 112, 86, 86, AccentFilter),
                RowKnob(Slot("Saturator Drive"), "Sat drive", 760, 112, 86, 86, AccentFilter),

                Panel(458, 256, 428, 200, PanelFill, AccentEnv, "Amp env  -  amplitude"),
                EnvelopeGraph(Slot("Amp Attack"), Slot("Amp Decay"), Slot("Amp Sustain"), Slot("Amp Release"),
                    472, 282, 400, 50, AccentEnv),
                RowKnob(Slot("Amp Attack"), "Attack", 472, 346, 86, 86, AccentEnv),
                RowKnob(Slot("Amp Decay"), "Decay", 568, 346, 86, 86, AccentEnv),
                RowKnob(Slot("Amp Sustain"), "Sustain", 664, 346, 86, 86, AccentEnv),
                RowKnob(Slot("Amp Release"), "Release", 760, 346, 86, 86, AccentEnv),

                // ---- section 3: mod --------------------------------------------------
                Panel(14, 466, 872, 140, PanelFill, AccentMod, "Mod  -  mod env -> cutoff/position, LFO -> cutoff/pitch wobble"),
                EnvelopeGraph(Slot("Mod Attack"), Slot("Mod Decay"), Slot("Mod Sustain"), Slot("Mod Release"),
                    28, 492, 250, 50, AccentMod),
                RowKnob(Slot("Mod Attack"), "Attack", 300, 492, 80, 80, AccentMod),
                RowKnob(Slot("Mod Decay"), "Decay", 388, 492, 80, 80, AccentMod),
                RowKnob(Slot("Mod Sustain"), "Sustain", 476, 492, 80, 80, AccentMod),
                RowKnob(Slot("Mod Release"), "Release", 564, 492, 80, 80, AccentMod),
                RowKnob(Slot("LFO Rate"), "LFO rate", 660, 492, 80, 80, AccentMod),
                RowKnob(Slot("Output Level"), "Output", 756, 492, 80, 80, AccentOut),
            },
        };
        // Performance strip below the content area.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight, PanelFill, AccentOut, KnobFace, BlurbText,
            "Glide slews pitch between notes — set the device to 1 voice for true mono portamento. " +
            "Velocity scales level with note velocity; at full velocity the sound is unchanged whatever this reads.",
            Slot("LFO Wave"), Slot("LFO Sync"), Slot("LFO Division"),
            Slot("Warp Mode"), Slot("Warp Amount"), Slot("Click Level"), Slot("Click Tone"),
            Slot("Noise Level"), Slot("Noise Type")));
        // Elements holds the inline header, section and control specs first, with the strip's
        // elements appended after them.
        return layout;
    }

    /// <summary>
    /// Creates a section background with an accent colour and a title label; the header band passes
    /// an empty label.
    /// </summary>
    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label) => new()
    {
        Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
        FillColor = fill, AccentColor = accent, Label = label,
    };

    /// <summary>
    /// Text labels keep their colour in AccentColor and their font size in TextSize, and they set
    /// no fill.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) => new()
    {
        Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
        Label = text, AccentColor = colour, TextSize = size,
    };

    /// <summary>
    /// Every knob binds the component's "value" parameter, the key NovaPresets.Dial writes, and
    /// uses the shared knob face as its fill.
    /// </summary>
    private static UiElementSpec RowKnob(string slot, string caption, float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.Knob, X = x, Y = y, Width = w, Height = h,
            Label = caption, ComponentSlot = slot, ParamId = "value",
            AccentColor = accent, FillColor = KnobFace,
        };

    /// <summary>
    /// Produces exactly the same spec as RowKnob for the same arguments.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption, float x, float y, float w, float h, string accent) =>
        RowKnob(slot, caption, x, y, w, h, accent);

    /// A labelled selector — the wavetable table picker. The value text is
    /// hidden (the selected option's name is the display).
    private static UiElementSpec Selector(string slot, string caption,
        float x, float y, float w, float h, string accent) => new()
        {
            Kind = UiElementKind.Selector, X = x, Y = y, Width = w, Height = h,
            Label = caption, ComponentSlot = slot, ParamId = "value",
            AccentColor = accent, FillColor = KnobFace,
            ShowValue = false,
        };

    /// The live ADSR graph, driven by a group of component dials.
    private static UiElementSpec EnvelopeGraph(string attackSlot, string decaySlot,
        string sustainSlot, string releaseSlot, float x, float y, float w, float h,
        string accent) => new()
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
