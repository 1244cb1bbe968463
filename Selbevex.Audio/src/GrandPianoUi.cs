/*
 * Builds the piano's fixed panel layout as a list of element specs: a header, a decorative
 * keyboard drawn from panels, two section panels of three knobs each, and a text panel. Knobs bind
 * to the piano's dials by component slot and the "value" param. The slot strings come from a
 * freshly built device, so they line up with the components GrandPianoModule creates. Positions
 * and sizes are in units of the 760 by 520 panel.
 */
using System;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// The shipped layout: a title header with a faint three-octave key strip, the six
/// controls grouped under section panels - Voice (volume, velocity sensitivity, tune)
/// beside Character (tone, width, release) - and a samples and license panel.
public static class GrandPianoUi
{
    public static readonly Guid LayoutId = Guid.Parse("50f2b000-2000-4000-8000-000000000001");
    public const int PanelWidth = 760, PanelHeight = 520;

    // The "soft" theme: deep plum-black backdrop, ivory and ebony for the keys,
    // warm brass and felt accents.
    private const string Backdrop = "#0e0c11";
    private const string BackdropLow = "#191420";
    private const string HeaderFill = "#15121a";
    private const string PanelFill = "#1b1721";
    private const string KnobFace = "#2a2430";
    private const string KeyboardBed = "#0a090c";
    private const string IvoryKey = "#ece5d6";
    private const string EbonyKey = "#141118";
    private const string TitleText = "#f6efe2";
    private const string BlurbText = "#8a8090";
    private const string DimText = "#6a6274";
    private const string AccentBrass = "#d4a862";
    private const string AccentFelt = "#b96b62";

    public static ModuleUiLayout Build()
    {
        ChainDevice device = GrandPianoModule.BuildDevice();
        // Slots maps each component id to the slot string a knob binds to. Slot finds the
        // component by name first, so a renamed dial makes First throw before the lookup.
        var slots = PresetMath.ComponentSlots(device.Components);
        string Slot(string componentName)
        {
            ModuleInstance instance = device.Components.First(k => k.Name == componentName);
            return slots[instance.Id];
        }

        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "YDP Grand",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 2,
            ThemeId = "soft",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow
        };
        // The header spans x 14..746, the same 14-unit side margin the other sections keep.
        layout.Elements.Add(Panel(14, 12, 732, 46, HeaderFill, AccentBrass, ""));
        layout.Elements.Add(Label("YDP Grand", 34, 20, 220, 30, TitleText, 26));
        layout.Elements.Add(Label("Sampled Yamaha Disklavier Pro concert grand", 250, 26, 360, 18, DimText, 13));
        layout.Elements.Add(Label("88 keys · 5 velocity layers", 606, 26, 136, 18, "#57506b", 12));

        // Decorative key strip: white keys with ebony pips on a 33 px grid.
        layout.Elements.Add(Panel(14, 70, 732, 60, KeyboardBed, AccentBrass, ""));
        // The keys are 33 apart and 32 wide, leaving a 1-unit seam. The last key ends at 18 + 21 ×
        // 33 + 32 = 743, inside the bed that ends at 746.
        for (int key = 0; key < 22; key++)
            layout.Elements.Add(Panel(18 + key * 33, 74, 32, 52, IvoryKey, "", ""));
        // There are 21 seams over three octaves. The check skips the seams after E and B, so 15
        // ebony keys are drawn. Each is 20 wide and starts 11 before its seam, so key 0 gives 18 +
        // 33 - 11 = 40. The 22nd white key is a top C with no seam after it.
        for (int key = 0; key < 21; key++)
        {
            int pitchClass = key % 7; // C D E F G A B -> ebony after C, D, F, G, A
            if (pitchClass is 0 or 1 or 3 or 4 or 5)
                layout.Elements.Add(Panel(18 + (key + 1) * 33 - 11, 74, 20, 32, EbonyKey, "", ""));
        }

        // -- Section A: the voice -------------------------------------------------
        layout.Elements.Add(Panel(14, 142, 364, 212, PanelFill, AccentBrass, "Voice"));
        // Knobs sit 112 apart; the third ends at 264 + 86 = 350, inside the panel edge at 378.
        layout.Elements.Add(RowKnob(Slot("Volume"), "Volume", 40, 178, AccentBrass));
        layout.Elements.Add(RowKnob(Slot("Velocity Sens"), "Vel sens", 152, 178, AccentBrass));
        layout.Elements.Add(RowKnob(Slot("Tune"), "Tune", 264, 178, AccentBrass));

        // -- Section B: character -------------------------------------------------
        layout.Elements.Add(Panel(390, 142, 356, 212, PanelFill, AccentFelt, "Character"));
        // Same spacing: the last knob ends at 722, inside the panel edge at 746.
        layout.Elements.Add(RowKnob(Slot("Tone"), "Tone", 412, 178, AccentFelt));
        layout.Elements.Add(RowKnob(Slot("Width"), "Width", 524, 178, AccentFelt));
        layout.Elements.Add(RowKnob(Slot("Release"), "Release", 636, 178, AccentFelt));

        // -- Section C: provenance ------------------------------------------------
        layout.Elements.Add(Panel(14, 366, 732, 140, PanelFill, AccentFelt, "Samples & license"));
        // The two labels start at y 398 and 448 and are each 46 tall, so they end at 494, inside
        // the panel that ends at 506.
        layout.Elements.Add(Label(
            "Grand piano multisamples performed by a Yamaha Disklavier Pro and recorded by Zenph Studios " +
            "for the OLPC sound sample library; assembled as the free YDP SoundFont by Jordan Vale " +
            "(jordan@samples.example) for the FreePats project.",
            30, 398, 700, 46, BlurbText, 12));
        layout.Elements.Add(Label(
            "License: Creative Commons Attribution 3.0 — creativecommons.org/licenses/by/3.0. Embedded with " +
            "all five velocity layers at 44.1 kHz (tails trimmed, WavPack-compressed); the original is free " +
            "at freepats.samples.example.",
            30, 448, 700, 46, DimText, 11));
        return layout;
    }

    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label) =>
        new() { Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h, FillColor = fill,
            AccentColor = accent, Label = label };

    /// <summary>
    /// A label's text colour travels in AccentColor, and FillColor is left unset.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) =>
        new() { Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h, Label = text, AccentColor = colour,
            TextSize = size };

    /// <summary>
    /// Each knob is 86 by 86 and edits the "value" param, the same one the dial defaults set and
    /// the preset helpers write.
    /// </summary>
    private static UiElementSpec RowKnob(string slot, string caption, float x, float y, string accent) => new()
    {
        Kind = UiElementKind.Knob,
        X = x,
        Y = y,
        Width = 86,
        Height = 86,
        Label = caption,
        ComponentSlot = slot,
        ParamId = "value",
        AccentColor = accent,
        FillColor = KnobFace
    };
}
