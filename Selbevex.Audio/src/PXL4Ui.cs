/*
 * Builds the PXL4 module's panel as a flat list of UiElementSpec entries on a 1216x730
 * ModuleUiLayout. Build() creates the device from PXL4Module and maps each component Id to its
 * slot string. A local lookup then resolves controls by component name, so every bound control
 * depends on the device exposing exactly those names. EngineCard lays out the four chip cards from
 * a letter prefix that forms each common control's component name, and CentreRow spaces the
 * central knob rows. Small factory helpers fill in the shared fields for each element kind, and
 * elements are appended in the order the calls run.
 */
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// PXL4's panel. A 1216x730 surface with a brushed header carrying the
/// MAD NINJA SKILLZ blurb, black engine cards, the blend knob and
/// three rows of four centre knobs.
///
/// Four-engine layout: ROW ONE is [N PULSE | CENTRE | M FM + PSG];
/// ROW TWO is [A TONE + POLY | C OSC + FILTER]. Equal panel widths
/// keep every card table-aligned. The cards carry componentSlot cells
/// on EVERY component — toggles, levels, pans, transposes, envelopes,
/// and each chip's unique controls — so the panel is fully
/// automatable with no global knobs.
///
/// Build() is the canonical definition of the layout (Revision 3).
/// </summary>
public static class PXL4Ui
{
    /// <summary>
    /// Fixed identity assigned to the layout's Id, so every Build() call yields the same Id.
    /// </summary>
    public static readonly System.Guid LayoutId
        = System.Guid.Parse("9c4b4000-0004-4000-8000-000000000002");

    public const int PanelWidth = 1216;
    public const int PanelHeight = 730;

    const string Backdrop = "#05070A";
    const string BackdropLow = "#0B1018";
    const string CardFill = "#090D13";
    const string HeaderFill = "#070A0F";
    const string KnobFace = "#111823";
    const string TitleText = "#FFFFFF";
    const string BlurbText = "#6E7D8C";
    const string Chrome = "#C6D4E2";

    // The four-colour engine code.
    public const string AccentN = "#FF2EC4"; // magenta — NES
    public const string AccentM = "#29E7FF"; // aqua — Mega Drive
    public const string AccentA = "#FFB329"; // amber — Atari / POKEY
    public const string AccentC = "#4CE86B"; // green — C64 / SID
    const string AccentMaster = "#E6EDF5";   // neutral — output, macros, blend

    /// <summary>
    /// Card geometry: left cards span x 16–436, the centre block 448–768 and right cards 780–1200,
    /// leaving 16 px at the panel's right edge. Row one spans y 74–386 and row two y 394–706.
    /// </summary>
    const float Margin = 16f;
    const float CardWidth = 420f;
    const float CardHeight = 312f;
    const float CentreX = 448f;           // 16+420+12
    const float CentreWidth = 320f;
    const float RightCardX = 780f;        // 448+320+12
    const float RowOneY = 74f;
    const float RowTwoY = 394f;           // 16+62+316

    public static ModuleUiLayout Build()
    {
        // Dev finds a component by its Name, then returns the slot string for that component's Id.
        // First throws if no component carries the name, so a renamed component makes Build()
        // fail.
        ChainDevice device = PXL4Module.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        string Dev(string componentName) =>
            slots[device.Components.First(c => c.Name == componentName).Id];

        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "PXL4",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 3,
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,
            ThemeId = "pixel"
        };

        // Brushed header — chrome rule; engine colour is voice-unit only.
        layout.Elements.Add(Panel(Margin, 12f, 1184f, 50f,
            HeaderFill, AccentMaster, ""));
        // Header texts sit inside the header strip, which spans x 16–1200 and y 12–62: the title
        // starts at x 32, the subtitle at 176, and the blurb ends at 1186.
        layout.Elements.Add(Label("PXL4", 32f, 18f, 150f, 36f,
            Chrome, 28f));
        layout.Elements.Add(Label("QUAD CHIP SYNTHESIZER",
            176f, 28f, CentreWidth, 20f, BlurbText, 14f));
        layout.Elements.Add(Label("MAD NINJA SKILLZ", 966f, 28f, 220f, 20f,
            BlurbText, 13f));

        // --- Row one: N left, M right ----------------------------------
        EngineCard(layout, Dev, Margin, RowOneY, "N", "PULSE — NES",
            AccentN,
            new[] { ("N Duty", "Duty", 56f),
                    ("N Pulse 2 Detune", "P2 tune", 62f),
                    ("N Pulse 2 Level", "P2 lvl", 56f),
                    ("N Triangle Level", "Triangle", 62f),
                    ("N Noise Level", "Noise", 56f),
                    ("N Noise Decay", "Nz decay", 62f) });
        EngineCard(layout, Dev, RightCardX, RowOneY, "M", "FM + PSG — MEGA DRIVE",
            AccentM,
            new[] { ("M FM Depth", "Depth", 64f),
                    ("M FM Ratio", "Ratio", 64f),
                    ("M Feedback", "Feedback", 64f),
                    ("M PSG Mix", "PSG mix", 64f) });

        // --- Row two: A left, C right ---------------------------------
        EngineCard(layout, Dev, Margin, RowTwoY, "A", "TONE + POLY — POKEY",
            AccentA,
            new[] { ("A Detune", "Detune", 60f),
                    ("A Tone 2 Level", "Tone 2", 60f),
                    ("A Distortion", "Distort", 60f),
                    ("A Clock", "Clock", 60f),
                    ("A Noise Mix", "Noise", 60f) });
        // Only the C card passes filterModeSlot, so only it gets a filter Selector in its header;
        // the slot is resolved here, before EngineCard runs.
        EngineCard(layout, Dev, RightCardX, RowTwoY, "C", "OSC + FILTER — SID",
            AccentC,
            new[] { ("C Pulse Width", "PW", 48f),
                    ("C Detune", "Detune", 60f),
                    ("C Saw Mix", "Saw", 52f),
                    ("C Ring Amount", "Ring", 48f),
                    ("C Cutoff", "Cutoff", 62f),
                    ("C Resonance", "Reso", 48f),
                    ("C Filter Env", "Env", 52f) },
            filterModeSlot: Dev("C Filter Mode"));

        // --- Centre block: blend knob + three rows of four knobs ------
        layout.Elements.Add(Panel(CentreX, 74f, CentreWidth, 644f,
            CardFill, AccentMaster, ""));
        // The centre panel added just above runs from y 74 to 718, past the bottom of the card
        // rows at 706.
        layout.Elements.Add(Label("CHIP BLEND", 468f, 82f, 200f, 18f,
            TitleText, 15f));

        // Engine letters mark the four blend directions at the knob's
        // corners.
        const float BlendX = 490f;
        // With the 236 px knob at x 490, N and A sit at its left edge and M and C at x 714
        // (490+236−12). N and M are at y 104, above the knob's 124–360 span, and A and C at y 364,
        // below it.
        layout.Elements.Add(Label("N", BlendX, 104f, 18f, 16f, AccentN, 13f));
        layout.Elements.Add(Label("M", BlendX + 236f - 12f, 104f, 18f, 16f,
            AccentM, 13f));
        layout.Elements.Add(Label("A", BlendX, 364f, 18f, 16f, AccentA, 13f));
        layout.Elements.Add(Label("C", BlendX + 236f - 12f, 364f, 18f, 16f,
            AccentC, 13f));

        // The knob's centre, 490+118 = 608, matches the centre panel's centre (448+160). It is
        // built inline rather than through Knob, so it sets no ParamId and hides both caption and
        // value.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Knob,
            X = BlendX, Y = 124f, Width = 236f, Height = 236f,
            Label = "Chip blend",
            ComponentSlot = Dev("Chip Blend"),
            AccentColor = AccentMaster,
            FillColor = KnobFace,
            ShowLabel = false, ShowValue = false
        });

        layout.Elements.Add(Label("MACROS", 468f, 390f, 160f, 16f,
            BlurbText, 12f));
        // Each CentreRow call covers y to y+86; the rows start at 410, 522 and 614, with section
        // labels 20 px above the first two.
        CentreRow(layout, 410f, 86f, AccentMaster, new[]
        {
            (Dev("Tone"), "Tone"), (Dev("Motion"), "Motion"),
            (Dev("Bite"), "Bite"), (Dev("Age"), "Age")
        });

        layout.Elements.Add(Label("OUTPUT", 468f, 502f, 160f, 16f,
            BlurbText, 12f));
        CentreRow(layout, 522f, 86f, AccentMaster, new[]
        {
            (Dev("Drive"), "Drive"), (Dev("Chorus"), "Chorus"),
            (Dev("Delay"), "Delay"), (Dev("Reverb"), "Reverb")
        });
        // Expressive set: delay time, glide, velocity, and the master level.
        CentreRow(layout, 614f, 86f, AccentMaster, new[]
        {
            (Dev("Delay Time"), "Dly time"), (Dev("Glide"), "Glide"),
            (Dev("Velocity"), "Velocity"),
            (Dev("Output Level"), "Level")
        });

        return layout;
    }

    /// <summary>One engine card: header strip, level card with the
    /// common controls (all slot-bound), and a centred specifics row
    /// (max 14px gaps). Optional filterModeSlot puts a Selector for the
    /// chip's filter topology in the header.</summary>
    static void EngineCard(
        ModuleUiLayout layout, System.Func<string, string?> slot,
        float x, float y, string letter, string subtitle, string accent,
        (string Component, string Caption, float W)[] specifics,
        string? filterModeSlot = null)
    {
        // The card's Panel is appended before its controls, so it precedes them in Elements.
        layout.Elements.Add(Panel(x, y, CardWidth, CardHeight,
            CardFill, accent, ""));
        layout.Elements.Add(Label(letter, x + Margin, y + 8f, 24f, 24f,
            accent, 19f));
        layout.Elements.Add(Label("· " + subtitle, x + 42f, y + 13f, 330f, 18f,
            BlurbText, 12f));
        // Common controls are bound by name as the letter plus a fixed suffix, e.g. "N" gives "N
        // Enable", "N Level" and "N Attack". Every engine must therefore expose these eight
        // suffixed components.
        layout.Elements.Add(Toggle(slot(letter + " Enable"), "On",
            x + Margin, y + 34f, 84f, 24f, accent));
        if (filterModeSlot != null)
        {
            // Placed right of the 84 px toggle, spanning x+112 to x+400 in the same 24 px strip.
            layout.Elements.Add(Selector(filterModeSlot, "Filter",
                x + 112f, y + 34f, 288f, 24f, accent));
        }

        // The Level/Pan/Transpose row sits at y+66 with 130 px steps; the ADSR row below sits at
        // y+152 with 100 px steps.
        layout.Elements.Add(Knob(slot(letter + " Level"), "Level",
            x + 40f, y + 66f, 80f, 82f, accent));
        layout.Elements.Add(Knob(slot(letter + " Pan"), "Pan",
            x + 170f, y + 66f, 80f, 82f, accent));
        layout.Elements.Add(Knob(slot(letter + " Transpose"), "Transpose",
            x + 300f, y + 66f, 80f, 82f, accent));

        layout.Elements.Add(Knob(slot(letter + " Attack"), "Attack",
            x + 30f, y + 152f, 68f, 78f, accent));
        layout.Elements.Add(Knob(slot(letter + " Decay"), "Decay",
            x + 130f, y + 152f, 68f, 78f, accent));
        layout.Elements.Add(Knob(slot(letter + " Sustain"), "Sustain",
            x + 230f, y + 152f, 68f, 78f, accent));
        layout.Elements.Add(Knob(slot(letter + " Release"), "Release",
            x + 330f, y + 152f, 68f, 78f, accent));

        // The specifics row sums the knob widths, picks a gap capped at 14 px that shrinks so the
        // row fits 404 px, then centres it in the 420 px card. For N: widths total 354, gap
        // min(14, 50/5) = 10, span 404, start x+8. For M: widths total 256, gap 14, span 298,
        // start x+61. A single knob gets no gap and is simply centred.
        float width = 0f;
        foreach (var item in specifics) width += item.W;
        float gap = specifics.Length > 1
            ? System.Math.Min(14f, (404f - width) / (specifics.Length - 1))
            : 0f;
        float cursor = x + (CardWidth - (width + gap * (specifics.Length - 1))) / 2f;
        foreach (var item in specifics)
        {
            // The row sits at y+234 and, with height RowOneY (74), ends at y+308, inside the 312
            // px card.
            layout.Elements.Add(Knob(slot(item.Component), item.Caption,
                cursor, y + 234f, item.W, RowOneY, accent));
            cursor += item.W + gap;
        }
    }

    /// <summary>A macro/output row with its knob axes spread over 224px.</summary>
    static void CentreRow(ModuleUiLayout layout, float y, float height,
        string accent, (string Component, string Caption)[] entries)
    {
        // first is each knob's width, and spacing spreads the left edges evenly from 460 to 684.
        // Four entries give 74.67 px steps at 460, 534.67, 609.33 and 684, so the last knob ends
        // at 756, inside the centre panel's edge at 768.
        float first = 72f, spacing = 224f / (entries.Length - 1);
        for (int i = 0; i < entries.Length; i++)
        {
            layout.Elements.Add(Knob(entries[i].Component, entries[i].Caption,
                460f + i * spacing, y, first, height, accent));
        }
    }

    /// <summary>
    /// Panels carry fill and accent only; every call here passes an empty label.
    /// </summary>
    static UiElementSpec Panel(float x, float y, float w, float h,
        string fill, string accent, string label) => new()
    {
        Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
        FillColor = fill, AccentColor = accent, Label = label
    };

    /// <summary>
    /// Labels reuse AccentColor as the text colour and set TextSize; they bind no slot.
    /// </summary>
    static UiElementSpec Label(string text, float x, float y, float w, float h,
        string colour, float size) => new()
    {
        Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
        Label = text, AccentColor = colour, TextSize = size
    };

    /// <summary>
    /// Knob, Toggle and Selector all bind to the slot's "value" parameter and share the KnobFace
    /// fill.
    /// </summary>
    static UiElementSpec Knob(string slot, string caption, float x, float y,
        float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Knob, X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace
    };

    /// <summary>
    /// Toggles hide the value readout.
    /// </summary>
    static UiElementSpec Toggle(string slot, string caption, float x, float y,
        float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Toggle, X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace, ShowValue = false
    };

    /// <summary>
    /// Selectors hide both label and value, so the caption is stored but not shown.
    /// </summary>
    static UiElementSpec Selector(string slot, string caption, float x, float y,
        float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Selector, X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace, ShowValue = false,
        ShowLabel = false
    };
}
