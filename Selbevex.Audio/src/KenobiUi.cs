/*
 * Builds the synth's on-screen panel as a data description: a list of panels, labels, dials,
 * toggles, selector rows and envelope graphs, each placed in pixels and tied to one of the
 * device's components. Build first creates the device and maps its component Ids to slot strings,
 * and every control then resolves its slot from a component name through that map. The small
 * factory methods fill in the shared fields, so each control binds the parameter "value" of its
 * slot. The performance strip comes from SynthVoiceUi and is appended after the panel's own
 * elements.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The Kenobi panel: an analogue poly's faceplate. Two rows of oscillators and filter, a
/// voice row of detune, drift and unison, a modulation row, and the shared performance strip —
/// Glide, Velocity and the warp bank.</summary>
public static class KenobiUi
{
    /// <summary>
    /// A fixed identifier, so every call to Build returns a layout carrying the same Id.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("0be0be0b-2000-4000-8000-000000000001");

    /// <summary>
    /// PanelWidth and PanelHeight size the whole layout. The literals 1000 and 604 passed to the
    /// performance strip equal PanelWidth and ContentHeight but are not read from them, so changing
    /// these constants does not move the strip.
    /// </summary>
    public const int PanelWidth = 1000;
    public const int ContentHeight = 604;
    public const int PanelHeight = 840;

    /// <summary>
    /// This pair becomes BackgroundColor and BackgroundColor2 of the layout. The remaining colours
    /// fill panels, knob faces and text.
    /// </summary>
    private const string Backdrop = "#16131a";
    private const string BackdropLow = "#0b090e";
    private const string PanelFill = "#2b2b30";
    private const string HeaderFill = "#ece5d8";
    private const string KnobFace = "#1a191d";
    private const string TitleText = "#1d1a17";
    private const string BlurbText = "#7a7168";
    private const string LegendText = "#9d968c";

    /// <summary>
    /// One accent per section. AccentFilter also edges the header, and AccentOut is handed to the
    /// performance strip as well as the Output panel.
    /// </summary>
    private const string AccentOsc = "#e8622a";
    private const string AccentFilter = "#f07a35";
    private const string AccentEnv = "#ffb02e";
    private const string AccentVoice = "#4a90d9";
    private const string AccentMod = "#5a9fe0";
    private const string AccentOut = "#f0c060";

    /// <summary>
    /// Each call builds a fresh device and layout, so the slot strings always come from the current
    /// component list.
    /// </summary>
    public static ModuleUiLayout Build()
    {
        // The device is built here only to read its component names and Ids and to resolve the
        // target type.
        var device = KenobiModule.BuildDevice();
        // The map is keyed by component Id. Slot finds a component by its exact name and then
        // looks up that component's Id in the map.
        var slots = Selbevex.Core.PresetMath.ComponentSlots(device.Components);
        // First throws if no component has the given name, so a misspelt or renamed component
        // breaks Build outright instead of leaving a control unbound.
        string Slot(string componentName) =>
            slots[device.Components.First(c => c.Name == componentName).Id];

        // Sections are positioned by hand on a 12-pixel outer margin. For example, the Output
        // panel starts at 842 and is 146 wide, ending at 988, which leaves 12 pixels before
        // PanelWidth 1000. Within each section the controls follow the panel that frames them in
        // the list.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "Kenobi",
            TargetTypeId = Selbevex.Core.PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 4,
            ThemeId = "vintage",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,

            Elements =
            {
                Panel(12, 10, 976, 46, HeaderFill, AccentFilter),
                Label("KENOBI", 28, 15, 260, 32, TitleText, 27),
                Label("Analogue polysynth  ·  eight voices  ·  OB-X inspired", 300, 26, 460, 18,
                      BlurbText, 13),

                // Oscillators: two shapes with their own pulse width, coarse and fine, a level
                // each, and the cross-mod amount between them — the OB-X's XMOD.
                Panel(12, 64, 350, 300, PanelFill, AccentOsc, "Oscillators"),
                SelectorRow(Slot("Osc 1 Wave"), "Osc 1", 22, 96, 156, 34, AccentOsc),
                SelectorRow(Slot("Osc 2 Wave"), "Osc 2", 186, 96, 156, 34, AccentOsc),
                Knob(Slot("Osc 1 PW"), "Osc1 PW", 22, 140, AccentOsc),
                Knob(Slot("Osc 2 PW"), "Osc2 PW", 100, 140, AccentOsc),
                Knob(Slot("Osc 2 Coarse"), "Coarse", 186, 140, AccentOsc),
                Knob(Slot("Osc 2 Detune"), "Detune", 264, 140, AccentOsc),
                Knob(Slot("Cross Mod"), "X-mod", 22, 228, AccentOsc),
                Knob(Slot("Osc 1 Level"), "Osc1 lvl", 186, 228, AccentOsc),
                Knob(Slot("Osc 2 Level"), "Osc2 lvl", 264, 228, AccentOsc),
                Label("Osc 2 into Osc 1's phase — the OB-X XMOD.", 22, 306, 150, 36,
                      BlurbText, 11),
                Label("MIX", 186, 310, 74, 14, LegendText, 11),

                Panel(372, 64, 320, 300, PanelFill, AccentFilter, "Filter"),
                SelectorRow(Slot("Filter Kind"), "Kind", 382, 96, 178, 34, AccentFilter),
                SelectorRow(Slot("Filter Slope"), "Slope", 568, 96, 114, 34, AccentFilter),
                BigKnob(Slot("Cutoff"), "Cutoff", 388, 140, AccentFilter),
                BigKnob(Slot("Resonance"), "Resonance", 512, 140, AccentFilter),
                Knob(Slot("Drive"), "Drive", 388, 250, AccentFilter),
                Knob(Slot("Filter Env Amount"), "Env amt", 466, 250, AccentFilter),
                Knob(Slot("Key Track"), "Key track", 544, 250, AccentFilter),

                // Two envelopes, each its own A/D/S/R: the filter's and the amplifier's.
                Panel(702, 64, 286, 300, PanelFill, AccentEnv, "Envelopes"),
                EnvelopeGraph(Slot("Filter Attack"), Slot("Filter Decay"),
                              Slot("Filter Sustain"), Slot("Filter Release"),
                          714, 92, 262, 52, AccentEnv),
                Label("Filter env", 714, 148, 200, 14, LegendText, 11),
                SmallKnob(Slot("Filter Attack"), "A", 714, 164, AccentEnv),
                SmallKnob(Slot("Filter Decay"), "D", 780, 164, AccentEnv),
                SmallKnob(Slot("Filter Sustain"), "S", 846, 164, AccentEnv),
                SmallKnob(Slot("Filter Release"), "R", 912, 164, AccentEnv),
                EnvelopeGraph(Slot("Amp Attack"), Slot("Amp Decay"),
                              Slot("Amp Sustain"), Slot("Amp Release"),
                          714, 224, 262, 52, AccentEnv),
                Label("Amp env", 714, 280, 200, 14, LegendText, 11),
                SmallKnob(Slot("Amp Attack"), "A", 714, 296, AccentEnv),
                SmallKnob(Slot("Amp Decay"), "D", 780, 296, AccentEnv),
                SmallKnob(Slot("Amp Sustain"), "S", 846, 296, AccentEnv),
                SmallKnob(Slot("Amp Release"), "R", 912, 296, AccentEnv),

                // The voice row: detune spreads the eight voice cards apart, and drift is how
                // fast they wander while they disagree.
                Panel(12, 372, 340, 222, PanelFill, AccentVoice, "Voice"),
                Knob(Slot("Voice Detune"), "Detune", 22, 404, AccentVoice),
                Knob(Slot("Drift Rate"), "Drift", 100, 404, AccentVoice),
                Knob(Slot("Unison Voices"), "Unison", 186, 404, AccentVoice),
                Knob(Slot("Unison Detune"), "Uni det", 264, 404, AccentVoice),
                Knob(Slot("Unison Width"), "Uni width", 22, 494, AccentVoice),
                Label("Detune spreads the eight voice cards apart; Drift is how fast each one " +
                      "wanders.", 110, 494, 230, 60, BlurbText, 11),

                Panel(362, 372, 470, 222, PanelFill, AccentMod, "Modulation"),
                SelectorRow(Slot("LFO Wave"), "LFO wave", 372, 404, 200, 34, AccentMod),
                Knob(Slot("LFO Rate"), "Rate", 592, 396, AccentMod),
                Knob(Slot("LFO Division"), "Division", 670, 396, AccentMod),
                Toggle(Slot("LFO Sync"), "Sync", 752, 414, AccentMod),
                Label("DESTINATIONS", 372, 462, 200, 14, LegendText, 11),
                Knob(Slot("LFO to Pitch"), "Pitch", 372, 480, AccentMod),
                Knob(Slot("LFO to PW"), "Width", 450, 480, AccentMod),
                Knob(Slot("LFO to Filter"), "Filter", 528, 480, AccentMod),
                Label("All three at once, unlike the hardware's one-of-three switch.",
                      620, 480, 200, 60, BlurbText, 11),

                Panel(842, 372, 146, 222, PanelFill, AccentOut, "Output"),
                BigKnob(Slot("Output Level"), "Level", 858, 420, AccentOut),
            },
        };

        // AddRange appends the strip after the panel's elements. Glide, Velocity and the warp,
        // click and noise controls are bound through the same Slot lookup, so those components
        // must exist on the device as well.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"),
            1000, 604, PanelFill, AccentOut, KnobFace, BlurbText,
            legend: "Glide slews pitch between notes. On an eight-voice poly that is per voice, " +
                    "so a chord slides as a chord; set the device to one voice for classic mono " +
                    "portamento. Velocity sets how much note velocity scales level.",
            warpModeSlot: Slot("Warp Mode"),
            warpAmountSlot: Slot("Warp Amount"),
            clickLevelSlot: Slot("Click Level"),
            clickToneSlot: Slot("Click Tone"),
            noiseLevelSlot: Slot("Noise Level"),
            noiseTypeSlot: Slot("Noise Type")));

        // The returned layout holds the panel elements followed by the strip elements.
        return layout;
    }

    // ------------------------------------------------------------------ spec helpers

    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent,
                                       string label = "") => new()
    {
        Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
        FillColor = fill, AccentColor = accent, Label = label,
    };

    /// <summary>
    /// The text colour goes into AccentColor, and size sets TextSize.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h,
                                       string colour, float size) => new()
    {
        Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
        Label = text, AccentColor = colour, TextSize = size,
    };

    /// <summary>
    /// The standard dial is 74 by 74. Rows step by 78, so the knobs at x 22 and 100 leave a 4-pixel
    /// gap.
    /// </summary>
    private static UiElementSpec Knob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 74, 74, accent);

    /// <summary>
    /// The large dial is 112 wide and 100 tall. It is used for Cutoff, Resonance and Output Level.
    /// </summary>
    private static UiElementSpec BigKnob(string slot, string caption, float x, float y,
                                         string accent) =>
        Dial(slot, caption, x, y, 112, 100, accent);

    /// <summary>
    /// The envelope dial is 60 by 48. The A/D/S/R rows step by 66 from x 714, so the last one ends
    /// at 912 + 60 = 972, inside the envelope panel's right edge at 702 + 286 = 988.
    /// </summary>
    private static UiElementSpec SmallKnob(string slot, string caption, float x, float y,
                                           string accent) =>
        Dial(slot, caption, x, y, 60, 48, accent);

    /// <summary>
    /// Every dial binds parameter "value" of its slot and draws on the KnobFace fill, whatever its
    /// size.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption, float x, float y,
                                      float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Knob, X = x, Y = y, Width = w, Height = h, Label = caption,
        ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
    };

    /// <summary>
    /// Toggles have a fixed size of 70 by 38 and bind "value" in the same way as the dials.
    /// </summary>
    private static UiElementSpec Toggle(string slot, string caption, float x, float y, string accent) =>
        new()
    {
        Kind = UiElementKind.Toggle, X = x, Y = y, Width = 70, Height = 38, Label = caption,
        ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
    };

    /// <summary>
    /// ShowValue is turned off, so a selector row shows only its choices and caption.
    /// </summary>
    private static UiElementSpec SelectorRow(string slot, string caption, float x, float y,
                                             float w, float h, string accent) => new()
    {
        Kind = UiElementKind.SelectorRow, X = x, Y = y, Width = w, Height = h, Label = caption,
        ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
        ShowValue = false,
    };

    /// <summary>
    /// The graph binds four roles to the same slots as the four small A/D/S/R knobs beneath it. The
    /// graph and the knobs therefore read and write the same parameters, and a mismatched slot
    /// order here would draw one stage with another's value.
    /// </summary>
    private static UiElementSpec EnvelopeGraph(string attackSlot, string decaySlot, string sustainSlot,
                                               string releaseSlot, float x, float y, float w, float h,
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
