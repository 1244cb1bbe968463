/*
 * Builds the fixed panel layout for the Modyssey module as a flat list of UI element specs. Build
 * first builds the device and maps each component to a slot string through
 * PresetMath.ComponentSlots. The local Slot helper then turns component names into those slots.
 * Elements are added in order: the header, the six-row operator grid with its headings and
 * envelope graphs, the matrix panel, the master panel, and the shared performance strip. The
 * private factory methods fill in Kind, geometry and colours, and every dial binds ParamId "value"
 * on its slot.
 */
using Selbevex.Core;
using static Selbevex.Audio.SynthVoiceUi;

namespace Selbevex.Audio;

/// <summary>
/// Modyssey's panel layout.
/// </summary>
public static class ModysseyUi
{
    /// <summary>The module's one stable identifier.</summary>
    public static readonly Guid LayoutId = Guid.Parse("0d155e70-2000-4000-8000-000000000001");

    public const int PanelWidth = 1000;

    /// <summary>The content height the panel is designed against.</summary>
    public const int ContentHeight = 650;

    /// <summary>
    /// This is 236 more than ContentHeight. The layout gets PanelHeight, while the performance
    /// strip is given ContentHeight.
    /// </summary>
    public const int PanelHeight = 886;

    /// <summary>A dark blue-violet base.</summary>
    private const string Backdrop = "#080c16";

    private const string BackdropLow = "#03060d";
    private const string PanelFill = "#111a2b";
    private const string HeaderFill = "#0b1322";
    private const string KnobFace = "#0a1020";
    private const string TitleText = "#dceaff";
    private const string LegendText = "#7f93b5";
    private const string AccentOp = "#4fc3f7";
    private const string AccentMatrix = "#a06cf0";
    private const string AccentMaster = "#7fe6e0";

    /// <summary>
    /// EnvelopeX is the left edge of the Attack knob, and each later envelope knob sits
    /// EnvelopePitch further right. Release therefore starts at 358 + 3 × 56 = 526 and ends at 526
    /// + 52 = 578, clear of the envelope graph at 590.
    /// </summary>
    private const float EnvelopeX = 358f;
    private const float EnvelopePitch = 56f;
    private const float EnvelopeKnobWidth = 52f;

    public static ModuleUiLayout Build()
    {
        var device = ModysseyModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        // Names must match a component exactly. First throws if no component has the name, and the
        // dictionary indexer throws if that component's Id has no slot.
        string Slot(string componentName) => slots[device.Components.First(g => g.Name == componentName).Id];

        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "Modyssey",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = PanelHeight, Revision = 2, ThemeId = "lab",
            BackgroundColor = Backdrop, BackgroundColor2 = BackdropLow,
        };

        layout.Elements.Add(Panel(12, 10, 976, 44, HeaderFill, AccentOp));
        layout.Elements.Add(Label("MODYSSEY", 26, 15, 280, 30, TitleText, 25));
        layout.Elements.Add(Label("Six-operator FM  ·  eight voices  ·  nine-edge matrix",
            320, 25, 460, 18, LegendText, 13));

        // Operators.
        layout.Elements.Add(Panel(12, 62, 690, 574, PanelFill, AccentOp, "Operators"));

        // Per-operator column headings, so you don't have to count columns to know what
        // you're reading. The x positions mirror GridKnob / GridSmallKnob / EnvelopeGraph
        // below — keep them in step if those move.
        var headingY = 88.0f;
        // These x values equal the GridKnob x values in the operator loop. Moving one without the
        // other misaligns the heading.
        layout.Elements.Add(Label("WAVE", 62, headingY, 66, 12, LegendText, 10));
        layout.Elements.Add(Label("RATIO", 136, headingY, 66, 12, LegendText, 10));
        layout.Elements.Add(Label("FINE", 210, headingY, 66, 12, LegendText, 10));
        layout.Elements.Add(Label("LEVEL", 284, headingY, 66, 12, LegendText, 10));
        // The letters are placed 22 into each envelope knob's column. For example, "D" (i = 1)
        // lands at 358 + 56 + 22 = 436.
        for (var i = 0; i < EnvelopeKnobs.Length; i++)
            layout.Elements.Add(Label(EnvelopeKnobs[i],
                EnvelopeX + i * EnvelopePitch + 22, headingY,
                14, 12, LegendText, 10));

        for (var op = 1; op <= 6; op++)
        {
            // Rows are 86 apart, so op 1 starts at 104 and op 6 at 534. Its 74-high knobs end at
            // 608, inside the operator panel, which ends at 62 + 574 = 636.
            var top = 104.0f + (op - 1) * 86;
            layout.Elements.Add(Label($"OP {op}", 22, top + 26, 40, 16, AccentOp, 13));
            layout.Elements.Add(GridKnob(Slot($"Op {op} Wave"), 62, top, AccentOp));
            layout.Elements.Add(GridKnob(Slot($"Op {op} Ratio"), 136, top, AccentOp));
            layout.Elements.Add(GridKnob(Slot($"Op {op} Fine"), 210, top, AccentOp));
            layout.Elements.Add(GridKnob(Slot($"Op {op} Level"), 284, top, AccentOp));
            // Small knobs are 54 high, 20 less than the grid knobs, and are pushed 6 down within
            // the row.
            layout.Elements.Add(GridSmallKnob(Slot($"Op {op} Attack"), EnvelopeX, top + 6, AccentOp));
            layout.Elements.Add(GridSmallKnob(Slot($"Op {op} Decay"), EnvelopeX + EnvelopePitch, top + 6, AccentOp));
            layout.Elements.Add(GridSmallKnob(Slot($"Op {op} Sustain"), EnvelopeX + 2 * EnvelopePitch, top + 6, AccentOp));
            layout.Elements.Add(GridSmallKnob(Slot($"Op {op} Release"), EnvelopeX + 3 * EnvelopePitch, top + 6, AccentOp));
            // The graph binds the same four slots as the knobs beside it, so it is drawn from
            // those same values. Its height reuses EnvelopePitch, and its right edge (590 + 100)
            // meets the operator panel's edge at 702.
            layout.Elements.Add(EnvelopeGraph(
                Slot($"Op {op} Attack"), Slot($"Op {op} Decay"), Slot($"Op {op} Sustain"), Slot($"Op {op} Release"),
                590, top + 8, 100, EnvelopePitch, AccentOp));
        }

        layout.Elements.Add(Panel(712, 62, 276, 392, PanelFill, AccentMatrix, "Matrix"));
        layout.Elements.Add(Label("How much of each operator reaches another one. Off is off; anywhere between is a routing the hardware could not reach.",
            724, 90, 252, 46, LegendText, 11));

        // Matrix knobs fill a three-column grid, 84 apart across and 98 down. For example, i = 4
        // gives column 1, row 1, so x = 726 + 84 = 810 and y = 146 + 98 = 244.
        for (var i = 0; i < ModysseyModule.Matrix.Length; i++)
        {
            var (s, t) = ModysseyModule.Matrix[i];
            var x = 726 + (i % 3) * 84;
            var y = 146 + (i / 3) * 98;
            // MatrixName(s, t) must produce the exact component name, or Slot throws. The caption
            // shows the source and target joined by an arrow.
            layout.Elements.Add(Knob(Slot(ModysseyModule.MatrixName(s, t)), $"{s} → {t}", x, y, AccentMatrix));
        }

        layout.Elements.Add(Panel(712, 464, 276, 172, PanelFill, AccentMaster, "Master"));
        // The two big knobs are 104 wide: 736–840 and 858–962, inside the master panel's 712–988
        // span.
        layout.Elements.Add(BigKnob(Slot("Spread"), "Spread", 736, 496, AccentMaster));
        layout.Elements.Add(BigKnob(Slot("Output Level"), "Level", 858, 496, AccentMaster));
        layout.Elements.Add(Label("Spread pans odd operators against even ones.",
            724, 604, 252, 26, LegendText, 11));

        // The shared performance strip, with Glide, Velocity and the key click.
        layout.Elements.AddRange(PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight, PanelFill, AccentMaster, KnobFace, LegendText,
            legend: "Glide slews pitch between notes, per voice. Velocity scales level; on FM the brightness half of a hard note comes from the operator envelopes rather than from here.",
            clickLevelSlot: Slot("Click Level"), clickToneSlot: Slot("Click Tone")));
        // The caller receives a new layout on each Build call, since the device, slots and element
        // list are all created fresh.
        return layout;
    }

    /// <summary>
    /// The label defaults to empty, so the untitled header panel needs no caption argument.
    /// </summary>
    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label = "") =>
        new()
        {
            Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
            FillColor = fill, AccentColor = accent, Label = label,
        };

    /// <summary>
    /// The text colour is carried in AccentColor, and the text itself in Label, with TextSize set
    /// from size.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) =>
        new()
        {
            Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
            Label = text, AccentColor = colour, TextSize = size,
        };

    /// <summary>
    /// The array's length drives the heading loop. Its letters label the four envelope knob columns
    /// in attack, decay, sustain, release order.
    /// </summary>
    private static readonly string[] EnvelopeKnobs = ["A", "D", "S", "R"];

    /// <summary>
    /// This knob has the same 66 × 74 size as GridKnob but keeps its caption.
    /// </summary>
    private static UiElementSpec Knob(string? slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 66, 74, accent);

    /// <summary>
    /// The operator-grid knob, no caption: the column headings and row labels say what
    /// it is. The matrix knobs keep captions — there the label is load-bearing.
    /// </summary>
    private static UiElementSpec GridKnob(string? slot, float x, float y, string accent)
    {
        // The caption is empty and ShowLabel is cleared, because row and column labels identify
        // the knob.
        var dial = Dial(slot, "", x, y, 66, 74, accent);
        dial.ShowLabel = false;
        return dial;
    }

    private static UiElementSpec GridSmallKnob(string? slot, float x, float y, string accent)
    {
        // With a width of 52 against a pitch of 56, adjacent envelope knobs sit 4 apart.
        var dial = Dial(slot, "", x, y, EnvelopeKnobWidth, 54, accent);
        dial.ShowLabel = false;
        return dial;
    }

    private static UiElementSpec BigKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 104, 96, accent);

    private static UiElementSpec SmallKnob(string? slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 46, 54, accent);

    /// <summary>
    /// Every dial is created through this method, so all of them bind ParamId "value" and share the
    /// KnobFace fill. The slot may be null.
    /// </summary>
    private static UiElementSpec Dial(string? slot, string caption, float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.Dial, X = x, Y = y, Width = w, Height = h,
            Label = caption, ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
        };

    /// <summary>
    /// The attack -> decay -> sustain -> release shape, drawn from the four envelope
    /// knobs' values.
    /// </summary>
    private static UiElementSpec EnvelopeGraph(
        string? attackSlot, string? decaySlot, string? sustainSlot, string? releaseSlot,
        float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.Envelope, X = x, Y = y, Width = w, Height = h,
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
