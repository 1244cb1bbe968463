/*
 * Builds the fixed panel layout for the GenesisFm device. It first builds the device, maps each
 * component's Id to a slot string with PresetMath.ComponentSlots, and then binds every knob and
 * envelope graph to a slot looked up by component name. Elements go into the layout in drawing
 * order: the header, the FM operator panel, three envelope columns, the PSG and output row, and
 * finally the shared performance strip below ContentHeight. The private helpers only construct
 * UiElementSpec values and keep no state, so Build can be called repeatedly.
 */
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// YM2612 + SN76489 layout: FM operator knobs, three envelope columns grouped by
/// destination, a PSG + output row and the shared performance strip.
public static class GenesisFmUi
{
    /// <summary>
    /// A fixed value, so every Build call produces a layout with the same Id.
    /// </summary>
    public static readonly System.Guid LayoutId = System.Guid.Parse("9e6e5200-2000-4000-8000-000000000001");

    public const int PanelWidth = 940;
    public const int ContentHeight = 580;
    /// <summary>
    /// PerformanceStrip is handed ContentHeight, and the panel is 236 units taller than that, 816
    /// in all, to leave room for the strip.
    /// </summary>
    public const int PanelHeight = ContentHeight + 236;

    const string Backdrop = "#060a14", BackdropLow = "#0c1424";
    const string PanelFill = "#0e1728", HeaderFill = "#081020", KnobFace = "#16223a";
    const string BlurbText = "#5c76a8", TitleText = "#eaf4ff";
    const string AccentFm = "#3fa9ff", AccentEnv = "#7fd0ff", AccentPsg = "#ff5d73", AccentOut = "#5fe0a0";

    public static ModuleUiLayout Build()
    {
        var device = GenesisFmModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        // This fails loudly on a name mismatch. First throws if no component has that name, and
        // the dictionary indexer throws if slots has no entry for the Id. Renaming a component in
        // GenesisFmModule without updating the strings here breaks Build.
        string Slot(string componentName) => slots[device.Components.First(c => c.Name == componentName).Id];

        // Elements is filled with a collection initializer, so these entries are added to the
        // existing collection and later Add calls append after them.
        var ui = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "GenesisFm",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 2,
            ThemeId = "rack",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,
            Elements =
            {
                Panel(14, 12, PanelWidth - 28, 52, HeaderFill, AccentFm),
                Label("GenesisFm", 34, 20, 260, 34, TitleText, 30),
                Label("YM2612 FM + SN76489 PSG", 300, 33, 280, 20, "#3c5a80", 14),
                Label("Op3 -> Op2 -> Op1(carrier)  +  PSG square", 570, 33, 340, 20, "#2c4568", 13),
                // FM operator panel.
                Panel(14, 76, 300, 320, PanelFill, AccentFm, "FM operators"),
                RowKnob(Slot("Op2 Depth"), "Op2 depth", 24, 112, AccentFm),
                RowKnob(Slot("Op3 Depth"), "Op3 depth", 162, 112, AccentFm),
                RowKnob(Slot("Op2 Coarse"), "Op2 coarse", 24, 228, AccentFm),
                RowKnob(Slot("Op3 Coarse"), "Op3 coarse", 162, 228, AccentFm),
                // Envelope panel: three ADSR columns.
                Panel(328, 76, PanelWidth - 342, 320, PanelFill, AccentEnv, "Envelopes"),
            },
        };
        // Column x positions are 340, 536 and 732, 196 apart. The last column's graph ends at 732
        // + 176 = 908, inside the envelope panel, which runs from 328 to 328 + 598 = 926.
        AddEnvelopeColumn(ui, "Carrier  (amplitude)", AccentEnv, 340,
            Slot("Carrier Attack"), Slot("Carrier Decay"), Slot("Carrier Sustain"), Slot("Carrier Release"));
        AddEnvelopeColumn(ui, "Mod  (FM brightness)", AccentEnv, 536,
            Slot("Mod Attack"), Slot("Mod Decay"), Slot("Mod Sustain"), Slot("Mod Release"));
        AddEnvelopeColumn(ui, "PSG  (square layer)", AccentPsg, 732,
            Slot("PSG Attack"), Slot("PSG Decay"), Slot("PSG Sustain"), Slot("PSG Release"));
        // PSG + output performance row.
        ui.Elements.Add(Panel(14, 410, PanelWidth - 28, 156, PanelFill, AccentPsg, "PSG + output"));
        // Big knobs are 108 wide. The PSG pair at 40 and 190 and the output trio at 420, 580 and
        // 740 keep gaps between all five.
        ui.Elements.Add(RowKnob(Slot("PSG Mix"), "PSG mix", 40, 444, AccentPsg));
        ui.Elements.Add(RowKnob(Slot("PSG Coarse"), "PSG coarse", 190, 444, AccentPsg));
        // The output knobs use AccentOut rather than the panel's AccentPsg, which sets them apart
        // within the same row.
        ui.Elements.Add(RowKnob(Slot("Output Level"), "Level", 420, 444, AccentOut));
        ui.Elements.Add(RowKnob(Slot("Chorus Mix"), "Chorus", 580, 444, AccentOut));
        ui.Elements.Add(RowKnob(Slot("Reverb Mix"), "Reverb", 740, 444, AccentOut));
        // Performance strip.
        ui.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight,
            PanelFill, AccentOut, KnobFace, BlurbText,
            "FM level and perceived brightness move together, so Velocity is high by default. Glide slews pitch between notes.",
            null, null, null,
            Slot("Warp Mode"), Slot("Warp Amount"), Slot("Click Level"), Slot("Click Tone")));
        // Every element binds to a component of the freshly built device, through slot strings
        // that depend on its component Ids.
        return ui;
    }

    /// <summary>
    /// The same four slot strings feed both the graph's targets and the four knobs, so the graph
    /// and the knobs edit the same parameters. Rows sit at y 158 and 240, and each second knob is
    /// offset 90 to the right of a 74-wide knob.
    /// </summary>
    static void AddEnvelopeColumn(ModuleUiLayout layout, string title, string accent, float x,
        string attackSlot, string decaySlot, string sustainSlot, string releaseSlot)
    {
        layout.Elements.Add(Label(title, x, 92, 180, 14, accent, 12));
        layout.Elements.Add(EnvelopeGraph(
            attackSlot, decaySlot, sustainSlot, releaseSlot,
            x, 108, 176, 44, accent));
        layout.Elements.Add(RowSmallKnob(attackSlot, "Atk", x, 158, accent));
        layout.Elements.Add(RowSmallKnob(decaySlot, "Dec", x + 90, 158, accent));
        layout.Elements.Add(RowSmallKnob(sustainSlot, "Sus", x, 240, accent));
        layout.Elements.Add(RowSmallKnob(releaseSlot, "Rel", x + 90, 240, accent));
    }

    // ---- element builders ----

    static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label = "") =>
        new() { Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h, FillColor = fill, AccentColor = accent, Label = label };

    /// <summary>
    /// The text colour travels in AccentColor, and size goes in TextSize.
    /// </summary>
    static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) =>
        new() { Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h, Label = text, AccentColor = colour, TextSize = size };

    /// <summary>
    /// Large dial, 108 by 108.
    /// </summary>
    static UiElementSpec RowKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 108, 108, accent);

    /// <summary>
    /// Small dial, 74 wide and 78 tall, so a pair fits in a 176-wide envelope column.
    /// </summary>
    static UiElementSpec RowSmallKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 74, 78, accent);

    /// <summary>
    /// Every knob binds to the component parameter named "value", the same key the device builders
    /// use for control values.
    /// </summary>
    static UiElementSpec Dial(string slot, string caption, float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.Knob, X = x, Y = y, Width = w, Height = h, Label = caption,
            ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
        };

    /// <summary>
    /// Bundles four targets, one per envelope stage, each tagged with a role name and bound to that
    /// slot's "value" parameter.
    /// </summary>
    static UiElementSpec EnvelopeGraph(string attackSlot, string decaySlot, string sustainSlot, string releaseSlot,
        float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.EnvelopeGraph, X = x, Y = y, Width = w, Height = h, AccentColor = accent, FillColor = KnobFace,
            Targets =
            {
                new UiTarget { Role = "attack", ComponentSlot = attackSlot, ParamId = "value" },
                new UiTarget { Role = "decay", ComponentSlot = decaySlot, ParamId = "value" },
                new UiTarget { Role = "sustain", ComponentSlot = sustainSlot, ParamId = "value" },
                new UiTarget { Role = "release", ComponentSlot = releaseSlot, ParamId = "value" },
            },
        };
}
