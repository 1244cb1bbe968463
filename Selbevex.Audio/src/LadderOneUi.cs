/*
 * Assembles LadderOne's editor layout as a flat list of absolutely positioned element specs. It
 * builds a throwaway default device so that every control can be bound to a slot key. Build
 * resolves each component name to its slot through a local helper and fills the header,
 * oscillator, filter, envelope and output sections. It then appends the shared performance strip.
 * The small factories at the end set kind, geometry and colours. Dials, selectors and envelope
 * targets all bind the "value" parameter, the same key the preset helpers write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// LadderOne's panel: a flat element list placed by absolute coordinates, one device module
/// driving it. The content height is 530, giving a 766 px panel.
///
/// Binding: PresetMath.ComponentSlots supplies the slot keys, never the component's own Id.
/// Envelope graphs read all four ADSR components through Targets in attack, decay, sustain,
/// release order.
/// </summary>
public static class LadderOneUi
{
    /// <summary>
    /// The header (12..838) and the three sections (12..272, 282..596, 612..838) leave a 12 px
    /// margin at each side of this width.
    /// </summary>
    public const int PanelWidth = 850;
    /// <summary>
    /// The three sections run from y 64 to 404 and the output strip from 412 to 518, which is 12 px
    /// above this height.
    /// </summary>
    public const int ContentHeight = 530;
    public const int PanelHeight = 766;

    private const string Backdrop = "#2a1e14";
    private const string BackdropLow = "#1c140d";
    private const string PanelFill = "#3a2a1a";
    private const string HeaderFill = "#241a10";
    private const string KnobFace = "#4a3624";
    private const string BlurbText = "#b89a78";
    private const string TitleText = "#fff2df";

    /// <summary>
    /// Each accent tints one section and its controls. AccentFilter also outlines the header.
    /// </summary>
    private const string AccentOsc = "#e8b04d";
    private const string AccentFilter = "#ff7a2e";
    private const string AccentEnv = "#d98a3d";
    private const string AccentOut = "#f0c060";

    /// <summary>
    /// A fixed Id, so every Build call returns a layout with the same Id.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("1adde100-2000-4000-8000-000000000001");

    public static ModuleUiLayout Build()
    {
        // Only this device's component names, Ids and target type id are read. The device itself
        // is neither returned nor kept.
        ChainDevice device = LadderOneModule.BuildDevice();
        // The layout stores only these slot keys, never a component Id. The dictionary is keyed by
        // Id, which is why Slot first finds the component by name.
        Dictionary<Guid, string> slots = PresetMath.ComponentSlots(device.Components);

        string Slot(string componentName)
        {
            // First throws when the name is missing, and the indexer throws KeyNotFoundException
            // when ComponentSlots has no entry for the Id. So a renamed component makes Build
            // throw rather than produce an unbound control.
            ModuleInstance component = device.Components.First(c => c.Name == componentName);
            return slots[component.Id];
        }

        // The Elements initializer has no new, so it adds to the collection the layout object
        // already holds.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "LadderOne",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 5,
            ThemeId = "amp",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,

            Elements =
            {
                // ---- header strip ----
                Panel(12, 10, 826, 46, HeaderFill, AccentFilter, ""),
                Label("LadderOne", 28, 16, 220, 30, TitleText, 26),
                Label("Moog-style monophonic analog synth", 250, 26, 320, 18, "#8a7256", 13),

                Panel(12, 64, 260, 340, PanelFill, AccentOsc, "Oscillators"),
                RowKnob(Slot("Unison Voices"), "Voices",   22, 98, 74, 74, AccentOsc),
                RowKnob(Slot("Unison Detune"), "Detune",  100, 98, 74, 74, AccentOsc),
                RowKnob(Slot("Unison Width"),  "Width",   178, 98, 74, 74, AccentOsc),
                SelectorRow(Slot("Osc 2 Table"), "Osc2 wave", 22, 182, 230, 40, AccentOsc),
                RowKnob(Slot("Osc 2 Coarse"), "Osc2 tune",  22, 232, 74, 74, AccentOsc),
                RowKnob(Slot("Osc 1 Level"),  "Osc1 lvl",  100, 232, 74, 74, AccentOsc),
                RowKnob(Slot("Osc 2 Level"),  "Osc2 lvl",  178, 232, 74, 74, AccentOsc),

                Panel(282, 64, 314, 340, PanelFill, AccentFilter, "Ladder filter"),
                SelectorRow(Slot("Filter Kind"),  "Kind",  296,  96, 286, 36, AccentFilter),
                SelectorRow(Slot("Filter Slope"), "Slope", 296, 146, 160, 34, AccentFilter),
                BigKnob(Slot("Cutoff"),    "Cutoff",   296, 196, AccentFilter),
                BigKnob(Slot("Resonance"), "Resonance", 414, 196, AccentFilter),
                BigKnob(Slot("Drive"),     "Drive",    296, 300, AccentFilter),
                BigKnob(Slot("Filter Env Amount"), "Env amt", 414, 300, AccentFilter),

                Panel(612, 64, 226, 340, PanelFill, AccentEnv, "Envelopes"),
                EnvelopeGraph(
                    Slot("Filter Attack"), Slot("Filter Decay"),
                    Slot("Filter Sustain"), Slot("Filter Release"),
                    624, 92, 202, 50, AccentEnv),
                Label("Filter env", 624, 146, 200, 14, BlurbText, 11),
                SmallKnob(Slot("Filter Attack"),  "A", 624, 162, AccentEnv),
                SmallKnob(Slot("Filter Decay"),   "D", 676, 162, AccentEnv),
                SmallKnob(Slot("Filter Sustain"), "S", 728, 162, AccentEnv),
                SmallKnob(Slot("Filter Release"), "R", 780, 162, AccentEnv),

                EnvelopeGraph(
                    Slot("Amp Attack"), Slot("Amp Decay"),
                    Slot("Amp Sustain"), Slot("Amp Release"),
                    624, 226, 202, 50, AccentEnv),
                Label("Amp env", 624, 280, 200, 14, BlurbText, 11),
                SmallKnob(Slot("Amp Attack"),  "A", 624, 296, AccentEnv),
                SmallKnob(Slot("Amp Decay"),   "D", 676, 296, AccentEnv),
                SmallKnob(Slot("Amp Sustain"), "S", 728, 296, AccentEnv),
                SmallKnob(Slot("Amp Release"), "R", 780, 296, AccentEnv),

                // ---- output strip ----
                Panel(12, 412, 826, 106, PanelFill, AccentOut, "Output"),
                RowKnob(Slot("Output Level"), "Level", 30, 438, 74, 74, AccentOut),
            },
        };

        // These are appended after the initializer, so the strip's elements follow the section
        // elements in list order. 850f and 530f repeat PanelWidth and ContentHeight as literals,
        // so changing either constant means changing these too. The slot lookups here fail the
        // same way as the ones above if a component is missing.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"),
            Slot("Velocity"),
            850f,
            530f,
            PanelFill,
            AccentOut,
            KnobFace,
            BlurbText,
            "Glide slews pitch between notes — the classic mono portamento (set the device "
                + "to 1 voice for it). Velocity sets how much note velocity scales level; at "
                + "full velocity the sound is unchanged whatever this reads.",
            null,
            null,
            null,
            Slot("Warp Mode"),
            Slot("Warp Amount"),
            Slot("Click Level"),
            Slot("Click Tone"),
            Slot("Noise Level"),
            Slot("Noise Type"),
            false));

        return layout;
    }

    // ----- element factories ------------------------------------------------------------

    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label)
        => new()
        {
            Kind = UiElementKind.Panel,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            FillColor = fill,
            AccentColor = accent,
            Label = label,
        };

    /// <summary>
    /// The text colour travels in AccentColor and the font size in TextSize. No fill is set.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size)
        => new()
        {
            Kind = UiElementKind.Label,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Label = text,
            AccentColor = colour,
            TextSize = size,
        };

    /// <summary>Full-size knob at a given size.</summary>
    private static UiElementSpec RowKnob(string slot, string caption, float x, float y, float w, float h, string accent)
        => Dial(slot, caption, x, y, w, h, accent);

    /// <summary>Big central knob: cutoff / resonance / drive / env amount.</summary>
    private static UiElementSpec BigKnob(string slot, string caption, float x, float y, string accent)
        => Dial(slot, caption, x, y, 112, 100, accent);

    /// <summary>ADSR dial: small and captioned by its stage letter.</summary>
    private static UiElementSpec SmallKnob(string slot, string caption, float x, float y, string accent)
        => Dial(slot, caption, x, y, 52, 58, accent);

    /// <summary>
    /// Every knob factory funnels here. ParamId "value" matches the Params["value"] key that
    /// LadderOnePresets writes, so presets and knobs address the same parameter. BigKnob fixes the
    /// size at 112 × 100 and SmallKnob at 52 × 58. Four small knobs at 52 px steps from x 624 end
    /// at 832, inside the envelope panel's 838 edge.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption, float x, float y, float w, float h, string accent)
        => new()
        {
            Kind = UiElementKind.Dial,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Label = caption,
            ComponentSlot = slot, // portable slot key, never the component's id
            ParamId = "value",
            AccentColor = accent,
            FillColor = KnobFace,
        };

    /// <summary>A component's Selector (discrete list) as a row.</summary>
    private static UiElementSpec SelectorRow(
        string slot, string caption, float x, float y, float w, float h, string accent)
        => new()
        {
            Kind = UiElementKind.Selector,
            X = x,
            Y = y,
            Width = w,
            Height = h,
            Label = caption,
            ComponentSlot = slot,
            ParamId = "value",
            AccentColor = accent,
            FillColor = KnobFace,
            ShowValue = false,
        };

    /// <summary>
    /// One ADSR envelope, drawn from all four segments. Targets listed in attack, decay,
    /// sustain, release order.
    /// </summary>
    private static UiElementSpec EnvelopeGraph(
        string attackSlot, string decaySlot, string sustainSlot, string releaseSlot,
        float x, float y, float w, float h, string accent)
        => new()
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
