/*
 * Builds the screen layout for the bank manager module. Build creates the module's device, maps
 * each component name to its UI slot, then fills one ModuleUiLayout: a header, four layer columns,
 * a global column and a performance strip along the bottom. The column methods get the
 * name-to-slot lookup as a delegate, and every control they add is bound through it. Component
 * names are looked up by exact string, so the names used here must match the components that
 * BankManagerModule.BuildDevice creates. The small static helpers fix the size, kind and colours
 * of each element type.
 */
namespace Selbevex.Audio;

using System;
using System.Linq;
using Selbevex.Core;

public static class BankManagerUi
{
    public const int PanelWidth = 1280;
    public const int ContentHeight = 760;
    /// <summary>
    /// PanelHeight leaves 236 units below ContentHeight (996 − 760); Build hands ContentHeight to
    /// the performance strip.
    /// </summary>
    public const int PanelHeight = 996;

    /// <summary>
    /// A fixed GUID, so every call to Build returns a layout with the same Id.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("a1a10000-2000-4000-8000-000000000001");
    /// <summary>
    /// Indexed by layer number in AddLayerColumn, so it must have at least as many entries as the
    /// four columns Build creates.
    /// </summary>
    private static readonly string[] LayerAccents = ["#4fd8e8", "#e86ec8", "#f0b44c", "#7de89a"];

    const string Backdrop = "#14100c", BackdropLow = "#080604", PanelFill = "#1e1913",
                 HeaderFill = "#2a231a", KnobFace = "#0d0a07", LegendText = "#93856c";
    const string TitleText = "#f4e6c4";
    const string AccentA = "#4fd8e8";
    const string AccentB = "#e86ec8";
    const string AccentC = "#f0b44c";
    const string AccentD = "#7de89a";
    const string AccentGlobal = "#b09a72";
    const string AccentMaster = "#e8c15c";

    const int ColumnX = 12;
    const int ColumnWidth = 244;
    const int ColumnPitch = 250;

    /// <summary>
    /// Builds a new layout on every call, from a new device.
    /// </summary>
    public static ModuleUiLayout Build()
    {
        // The slot map comes from this device's components, so slot strings and component ids come
        // from the same source.
        var device = BankManagerModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        // Resolves a component name to its slot string. First throws if no component has that
        // exact name, so a renamed component fails here and not later in the UI.
        string S(string componentName)
        {
            var id = device.Components.First(c => c.Name == componentName).Id;
            return slots[id];
        }

        var layout = new ModuleUiLayout
        {
            Id = LayoutId, Name = "Bank Manager",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = PanelHeight, Revision = 5,
            ThemeId = "lab", BackgroundColor = Backdrop, BackgroundColor2 = BackdropLow,
        };
        // The header runs from x 12 to 1268 (12 + 1256), the same outer edges as the row of
        // columns below it.
        layout.Elements.Add(Panel(12f, 10f, 1256f, 44f, HeaderFill, AccentMaster, ""));
        layout.Elements.Add(Label("BANK MANAGER", 26f, 15f, 300f, 30f, TitleText, 25f));
        layout.Elements.Add(Label("Rompler and SoundFont player  ·  four layers  ·  each with its own source, range and envelope",
                                    330f, 25f, 820f, 18f, LegendText, 13f));

        // Layer columns start at x = 12 + i × 250: 12, 262, 512 and 762. At width 244 the last one
        // ends at 1006, just left of the global column.
        for (int i = 0; i < 4; i++)
            AddLayerColumn(layout, S, i);

        AddGlobalColumn(layout, S);

        // The strip is positioned from PanelWidth and ContentHeight. The layer panels end at y 748
        // (62 + 686), above ContentHeight 760.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(S("Glide"), S("Velocity"), PanelWidth, ContentHeight,
                                    PanelFill, AccentMaster, KnobFace, LegendText,
                                    "Glide slews pitch between notes. Velocity scales how hard every layer is played.",
                                    null, null, null, null, null, null, null, null, null, false));
        return layout;
    }

    // One column per layer, each in its own accent: cyan, magenta, amber, green.
    private static void AddLayerColumn(ModuleUiLayout layout, Func<string, string> slot, int index)
    {
        // A layer's components are named after the layer followed by the dial.
        string layer = BankManagerModule.LayerNames[index];
        // Builds a component name from the layer name, a space and the dial, so dial "Low Key"
        // becomes "<layer> Low Key".
        string P(string dial) => layer + " " + dial;
        string accent = LayerAccents[index];
        // The 250 pitch leaves a 6-unit gap between 244-wide panels.
        float x = 12f + index * 250f;

        layout.Elements.Add(Panel(x, 62f, 244f, 686f, PanelFill, accent, $"Layer {BankManagerModule.LayerNames[index]}"));
        layout.Elements.Add(BigKnob(slot(P("Level")), "Level", x + 12f, 96f, accent));
        layout.Elements.Add(Knob(slot(P("Pan")), "Pan", x + 140f, 106f, accent));
        layout.Elements.Add(Knob(slot(P("Wave")), "Wave", x + 12f, 210f, accent));
        layout.Elements.Add(Knob(slot(P("Tone")), "Tone", x + 104f, 210f, accent));
        layout.Elements.Add(Knob(slot(P("Source")), "Synth/Smp", x + 12f, 300f, accent));
        layout.Elements.Add(Knob(slot(P("Tune")), "Tune", x + 104f, 300f, accent));
        layout.Elements.Add(Knob(slot(P("Detune")), "Detune", x + 12f, 390f, accent));

        // Where this layer is heard.
        layout.Elements.Add(Label("RANGE", x + 102f, 392f, 110f, 14f, LegendText, 11f));
        // The four range dials use ValueKnob, the only dial helper that shows the value as well as
        // the knob.
        layout.Elements.Add(ValueKnob(slot(P("Low Key")), "Low key", x + 98f, 410f, accent));
        layout.Elements.Add(ValueKnob(slot(P("High Key")), "High key", x + 170f, 410f, accent));
        layout.Elements.Add(ValueKnob(slot(P("Low Vel")), "Low vel", x + 98f, 480f, accent));
        layout.Elements.Add(ValueKnob(slot(P("High Vel")), "High vel", x + 170f, 480f, accent));

        // The graph is bound to the same four slots as the A/D/S/R knobs below it, so the graph
        // and the knobs control the same parameters.
        layout.Elements.Add(EnvelopeGraph(slot(P("Attack")), slot(P("Decay")),
                                            slot(P("Sustain")), slot(P("Release")),
                                            x + 12f, 480f, 84f, 52f, accent));
        layout.Elements.Add(SmallKnob(slot(P("Attack")), "A", x + 12f, 552f, accent));
        layout.Elements.Add(SmallKnob(slot(P("Decay")), "D", x + 68f, 552f, accent));
        layout.Elements.Add(SmallKnob(slot(P("Sustain")), "S", x + 124f, 552f, accent));
        layout.Elements.Add(SmallKnob(slot(P("Release")), "R", x + 180f, 552f, accent));

        // The hint has to say which state the column is in.
        string hint = index == 0
            ? "Up at rest."
            : "Silent, and free, until turned up.";
        // Only the first layer (index 0) gets the "up at rest" text. The other three columns all
        // get the silent text.
        layout.Elements.Add(Label(hint, x + 12f, 620f, 220f, 40f, LegendText, 11f));
        layout.Elements.Add(Label("FONT", x + 12f, 672f, 110f, 14f, LegendText, 11f));
        // The font picker is bound by slot alone. Unlike the dials it sets no ParamId, and it
        // shows neither label nor value.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.FilePicker, X = x + 12f, Y = 690f, Width = 220f, Height = 32f,
            ComponentSlot = slot(P("Font")), AccentColor = accent, FillColor = KnobFace, ShowLabel = false, ShowValue = false,
        });
    }

    private static void AddGlobalColumn(ModuleUiLayout layout, Func<string, string> slot)
    {
        // Placed 6 units right of the fourth layer column's edge at 1006. With width 256 it ends
        // at 1268, matching the header.
        const float x = 1012f;
        layout.Elements.Add(Panel(x, 62f, 256f, 128f, PanelFill, AccentGlobal, "Fades"));
        layout.Elements.Add(Knob(slot("Key Fade"), "Key", x + 12f, 96f, AccentGlobal));
        layout.Elements.Add(Knob(slot("Vel Fade"), "Velocity", x + 104f, 96f, AccentGlobal));
        layout.Elements.Add(Label("How far two layers overlap where their ranges meet. At zero a split is a hard edge.",
                                x + 12f, 178f, 232f, 4f, LegendText, 11f));

        layout.Elements.Add(Panel(x, 198f, 256f, 210f, PanelFill, AccentGlobal, "Filter"));
        layout.Elements.Add(SelectorRow(slot("Filter Kind"), "Kind", x + 12f, 232f, 160f, 34f, AccentGlobal));
        layout.Elements.Add(Knob(slot("Cutoff"), "Cutoff", x + 12f, 282f, AccentGlobal));
        layout.Elements.Add(Knob(slot("Resonance"), "Res", x + 104f, 282f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Key Track"), "Key trk", x + 196f, 282f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Filter Env"), "Env", x + 196f, 350f, AccentGlobal));
        layout.Elements.Add(Label("ONE filter, after all four layers — it voices the patch, not the layer.",
                                x + 12f, 360f, 176f, 40f, LegendText, 11f));

        layout.Elements.Add(Panel(x, 416f, 256f, 130f, PanelFill, AccentGlobal, "Mod envelope"));
        // Here the graph spans the full inner width (232) above its four knobs, whereas a layer
        // column puts its graph beside the range dials.
        layout.Elements.Add(EnvelopeGraph(slot("Mod Attack"), slot("Mod Decay"),
                                            slot("Mod Sustain"), slot("Mod Release"),
                                            x + 12f, 448f, 232f, 40f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Mod Attack"), "A", x + 12f, 494f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Mod Decay"), "D", x + 68f, 494f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Mod Sustain"), "S", x + 124f, 494f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Mod Release"), "R", x + 180f, 494f, AccentGlobal));

        layout.Elements.Add(Panel(x, 554f, 256f, 194f, PanelFill, AccentGlobal, "Tail"));
        layout.Elements.Add(SmallKnob(slot("Chorus Mix"), "Chorus", x + 12f, 588f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Delay Time"), "Dly", x + 68f, 588f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Delay Feedback"), "Fb", x + 124f, 588f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Delay Mix"), "Mix", x + 180f, 588f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Reverb Size"), "Rev sz", x + 12f, 648f, AccentGlobal));
        layout.Elements.Add(SmallKnob(slot("Reverb Mix"), "Rev mix", x + 68f, 648f, AccentGlobal));
        // The player's final gain, in the master accent.
        layout.Elements.Add(Knob(slot("Output Level"), "Level", x + 148f, 648f, AccentMaster));
    }

    /// <summary>
    /// The label is used as the panel's caption. The header panel passes an empty string to show
    /// none.
    /// </summary>
    static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label) => new()
    {
        Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
        FillColor = fill, AccentColor = accent, Label = label,
    };

    /// <summary>
    /// The text colour is stored in AccentColor, since the element spec has no separate text-colour
    /// field here.
    /// </summary>
    static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) => new()
    {
        Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
        Label = text, AccentColor = colour, TextSize = size,
    };

    /// <summary>
    /// Dial sizes: Knob is 80×80, BigKnob 116×104, SmallKnob 52×52 and ValueKnob 70×52. Only
    /// ValueKnob shows its value.
    /// </summary>
    static UiElementSpec Knob(string slot, string caption, float x, float y, string accent) => Dial(slot, caption, x, y, 80f, 80f, accent, false);
    static UiElementSpec BigKnob(string slot, string caption, float x, float y, string accent) => Dial(slot, caption, x, y, 116f, 104f, accent, false);
    static UiElementSpec SmallKnob(string slot, string caption, float x, float y, string accent) => Dial(slot, caption, x, y, 52f, 52f, accent, false);
    static UiElementSpec ValueKnob(string slot, string caption, float x, float y, string accent) => Dial(slot, caption, x, y, 70f, 52f, accent, true);

    /// <summary>
    /// Every dial binds the component's "value" parameter and draws on the KnobFace fill.
    /// </summary>
    static UiElementSpec Dial(string slot, string caption, float x, float y, float w, float h, string accent, bool showValue) => new()
    {
        Kind = UiElementKind.Knob, X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace, ShowValue = showValue,
    };

    // A drop-down for a choice a knob cannot express as "pick 1 of n".
    static UiElementSpec SelectorRow(string slot, string caption, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.ComboBox, X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace, ShowValue = false,
    };

    // One attack/decay/sustain/release graph drawn across the group of knobs.
    static UiElementSpec EnvelopeGraph(string attackSlot, string decaySlot, string sustainSlot, string releaseSlot,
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
