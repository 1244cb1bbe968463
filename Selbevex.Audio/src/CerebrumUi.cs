/*
 * Builds the fixed panel layout for the Cerebrum module and returns it as a flat list of element
 * specs on a 980x1090 canvas. Build first builds the device template and maps each component's id
 * to a slot string, so every control can be bound by component name. The left column (Osc A, Osc
 * B, mix) is never given a page tag. Each right-column element is wrapped in Page, which tags it
 * with a page id, and each tab button targets one of those ids. The private factories set the
 * element kind, position, size and colours, and bind controls to the "value" parameter of a slot.
 */
namespace Selbevex.Audio;

using Selbevex.Core;

/// <summary>
/// Cerebrum's panel (v2). Built against the <see cref="CerebrumModule.BuildDevice"/>
/// TEMPLATE -- dials address component SLOTS which are stable across builds,
/// because deterministic component ids mean a conforming build always lowers to
/// the same slot topology whatever modulations a patch adds.
///
/// Canvas is 980x1090. Tabbed pages share one region: two wavetable Osc blocks,
/// then Filter (the dual-filter heart) / Warp / Unison / Mod / FX / Macro / Matrix / Env.
/// </summary>
public static class CerebrumUi
{
    /// <summary>
    /// Canvas width. The title panel uses PanelWidth - 28 starting at x=14, so it spans 14..966 and
    /// leaves a 14 px margin on each side.
    /// </summary>
    public const int PanelWidth = 980;
    /// <summary>
    /// Canvas height. Both columns end at y=1072 (76+996 on the right, 812+260 for the mix panel),
    /// which leaves an 18 px bottom margin.
    /// </summary>
    public const int PanelHeight = 1090;

    /// <summary>
    /// Fixed id, so every call to Build returns a layout with the same Id.
    /// </summary>
    public static readonly Guid LayoutId = Guid.Parse("cafefeed-2000-4000-8000-000000000001");

    /// <summary>Builds the display definition. Pure; reference only.</summary>
    public static ModuleUiLayout Build()
    {
        // The template is rebuilt on each call, so slots are recomputed from its current component
        // list rather than cached.
        var device = CerebrumModule.BuildDevice();
        // The map is keyed by component Id, not by name, so the local Slot function below has to
        // resolve names to ids first.
        var slots = PresetMath.ComponentSlots(device.Components);

        // Resolves a component name to its slot. First throws InvalidOperationException when no
        // component has that name, so renaming a template component without updating this file
        // makes Build fail. If two components share a name, the first one wins.
        string Slot(string componentName)
        {
            // The lambda parameter c shadows nothing outside this expression. The outer c then
            // holds the matched component.
            var c = device.Components.First(c => c.Name == componentName);
            return slots[c.Id];
        }

        // TargetTypeId comes from the same device instance the slots were taken from, so the
        // bindings and the target type stay consistent. Element positions in the initialiser are
        // absolute canvas coordinates.
        return new ModuleUiLayout
        {
            Id = LayoutId, Name = "Cerebrum", TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = PanelHeight, Revision = 2, ThemeId = "modern",
            // Two-stop frame gradient, modern theme. Inner panels keep
            // their solid fills and read off this backdrop.
            BackgroundColor = Backdrop, BackgroundColor2 = BackdropLow,
            Elements =
            {
                // ---- title ----
                Panel(14, 12, PanelWidth - 28, 52, HeaderFill, AccentOsc),
                Label("Cerebrum", 34, 20, 240, 34, TitleText, 30),
                Label("wavetable synthesizer", 214, 33, 150, 20, "#4d5b70", 14),

                // ---- page tabs ----
                Tab("Filter", PageFilter, 502, 22, 54, 30, AccentFilter),
                Tab("Warp",   PageWarp,   560, 22, 54, 30, AccentOsc),
                Tab("Unison", PageUnison, 618, 22, 54, 30, AccentOsc),
                Tab("Mod",    PageMod,    676, 22, 54, 30, AccentMod),
                Tab("FX",     PageFx,     734, 22, 54, 30, AccentFx),
                Tab("Macro",  PageMacro,  792, 22, 54, 30, AccentMacro),
                Tab("Matrix", PageMatrix, 850, 22, 54, 30, AccentMod),
                Tab("Env",    PageEnv,    908, 22, 54, 30, AccentMod),

                // ==================== Osc A (always) ====================
                Panel(14, 76, 470, 358, PanelFill, AccentOsc, "Osc A"),
                WavetableDisplay(Slot("Osc A"), 26, 106, 446, 62, AccentOsc),
                Selector(Slot("Osc A Wave Bank Read"), "Wave bank read", 26, 174, 446, 34, AccentOsc),
                RowKnob(Slot("Osc A Table"), "Wavetable", 26, 214, AccentOsc),
                RowKnob(Slot("Osc A Position"), "Position", 138, 214, AccentOsc),
                RowKnob(Slot("Warp A Amount"), "Warp", 250, 214, AccentOsc),
                RowKnob(Slot("Osc A Transpose"), "Transpose", 362, 214, AccentOsc),
                RowKnob(Slot("Osc A Wave Bank Slot"), "Bank slot", 26, 322, AccentOsc),

                // ==================== Osc B — same ====================
                Panel(14, 444, 470, 358, PanelFill, AccentOsc, "Osc B"),
                WavetableDisplay(Slot("Osc B"), 26, 474, 446, 62, AccentOsc),
                Selector(Slot("Osc B Wave Bank Read"), "Wave bank read", 26, 542, 446, 34, AccentOsc),
                RowKnob(Slot("Osc B Table"), "Wavetable", 26, 582, AccentOsc),
                RowKnob(Slot("Osc B Position"), "Position", 138, 582, AccentOsc),
                RowKnob(Slot("Warp B Amount"), "Warp", 250, 582, AccentOsc),
                RowKnob(Slot("Osc B Transpose"), "Transpose", 362, 582, AccentOsc),
                RowKnob(Slot("Osc B Wave Bank Slot"), "Bank slot", 26, 690, AccentOsc),

                // ==================== mix / sub (always) ====================
                Panel(14, 812, 470, 260, PanelFill, AccentOsc, "Mix  /  sub  /  out"),
                RowKnob(Slot("Osc Mix"),      "Osc mix",  26, 846, AccentOsc),
                RowKnob(Slot("Sub Level"),    "Sub",      138, 846, AccentOsc),
                RowKnob(Slot("Sub Table"),    "Sub table", 362, 846, AccentOsc),
                RowKnob(Slot("Output Level"), "Master",   26, 954, AccentOsc),
                RowKnob(Slot("Sub Transpose"), "Sub trans", 250, 846, AccentOsc),

                // ==================== Filter (default page) ====================
                Page(Panel(496, 76, 470, 996, PanelFill, AccentFilter, "Filter  -  dual + routing"), PageFilter),
                // Dual-filter routing on its own row, then filter A controls and
                // filter B separately below.
                Page(Label("Routing", 516, 106, 200, 22, AccentFilter, 15), PageFilter),
                Page(Selector(Slot("Filter Routing"), "Serial / parallel / split", 514, 128, 436, 48, AccentFilter), PageFilter),
                // Filter A — kind selector on the left.
                Page(Label("Filter A", 514, 196, 200, 20, AccentFilter, 14), PageFilter),
                Page(Selector(Slot("Filter A Kind"), "Kind", 514, 218, 210, 40, AccentFilter), PageFilter),
                Page(Label("Filter B", 750, 196, 200, 20, AccentFilter, 14), PageFilter),
                Page(Selector(Slot("Filter B Kind"), "Kind", 740, 218, 210, 40, AccentFilter), PageFilter),

                // Filter A params: 4-up row at y=272.
                Page(RowKnob(Slot("Filter Cutoff"), "A cutoff", 511, 272, AccentFilter), PageFilter),
                Page(RowKnob(Slot("Filter Res"), "A res",       623, 272, AccentFilter), PageFilter),
                Page(RowKnob(Slot("Filter Drive"), "A drive",   735, 272, AccentFilter), PageFilter),
                Page(RowKnob(Slot("FM/Ring Amount"), "FM / ring", 847, 272, AccentFilter), PageFilter),

                // Filter B params: 3-up row, 136px tiles.
                Page(BigKnob(Slot("Filter B Cutoff"), "B cutoff", 511, 392, AccentFilter), PageFilter),
                Page(BigKnob(Slot("Filter B Res"), "B resonance", 663, 392, AccentFilter), PageFilter),
                Page(BigKnob(Slot("Filter B Drive"), "B drive", 815, 392, AccentFilter), PageFilter),

                // ==================== Warp ====================
                Page(Panel(496, 76, 470, 996, PanelFill, AccentOsc, "Warp  /  waveform shaping"), PageWarp),
                Page(Label("Osc A", 516, 116, 120, 18, AccentOsc, 14), PageWarp),
                Page(Selector(Slot("Warp A Mode"), "Mode", 514, 140, 436, 36, AccentOsc), PageWarp),
                Page(Label("Osc B", 516, 236, 120, 18, AccentOsc, 14), PageWarp),
                Page(Selector(Slot("Warp B Mode"), "Mode", 514, 260, 436, 36, AccentOsc), PageWarp),

                // ==================== Unison (merged, 3-up) ====================
                Page(Panel(496, 76, 470, 996, PanelFill, AccentOsc, "Unison  /  ensemble"), PageUnison),
                Page(BigKnob(Slot("Unison Voices"), "Voices", 511, 136, AccentOsc), PageUnison),
                Page(BigKnob(Slot("Unison Detune"), "Detune", 663, 136, AccentOsc), PageUnison),
                Page(BigKnob(Slot("Unison Width"), "Width", 815, 136, AccentOsc), PageUnison),

                // ==================== Mod ====================
                Page(Panel(496, 76, 470, 996, PanelFill, AccentMod, "Modulation"), PageMod),
                Page(BigKnob(Slot("Env Amount"), "Env amt", 511, 108, AccentMod), PageMod),
                Page(BigKnob(Slot("LFO Rate"), "LFO rate", 663, 108, AccentMod), PageMod),
                Page(BigKnob(Slot("LFO Depth"), "LFO depth", 815, 108, AccentMod), PageMod),

                // ==================== FX ====================
                Page(Panel(496, 76, 470, 996, PanelFill, AccentFx, "FX chain"), PageFx),
                Page(BigKnob(Slot("FX Mix"), "FX mix", 663, 116, AccentFx), PageFx),
                Page(Panel(514, 258, 434, 122, HeaderFill, AccentFx, "Stage enable"), PageFx),
                Page(Toggle(Slot("Comb On"), "Comb", 524, 292, AccentFx), PageFx),
                Page(Toggle(Slot("Saturator On"), "Sat", 608, 292, AccentFx), PageFx),
                Page(Toggle(Slot("Chorus On"), "Chorus", 692, 292, AccentFx), PageFx),
                Page(Toggle(Slot("Reverb On"), "Verb", 776, 292, AccentFx), PageFx),
                Page(Toggle(Slot("Comp On"), "Comp", 860, 292, AccentFx), PageFx),
                Page(Label("Comb  >  Saturator  >  Chorus  >  Reverb 2  >  Comp", 524, 392, 424, 24, AccentFx, 15), PageFx),

                // ==================== Macro ====================
                Page(Panel(496, 76, 470, 996, PanelFill, AccentMacro, "Macros"), PageMacro),
                Page(BigKnob(Slot("Macro 1"), "Macro 1", 511, 120, AccentMacro), PageMacro),
                Page(BigKnob(Slot("Macro 2"), "Macro 2", 663, 120, AccentMacro), PageMacro),
                Page(BigKnob(Slot("Macro 3"), "Macro 3", 511, 264, AccentMacro), PageMacro),
                Page(BigKnob(Slot("Macro 4"), "Macro 4", 663, 264, AccentMacro), PageMacro),

                // ==================== Mod matrix ====================
                Page(Panel(496, 76, 470, 996, PanelFill, AccentMod, "Mod matrix"), PageMatrix),
                Page(ModMatrixList("Active rows", 511, 108, 436, 320, AccentMod), PageMatrix),

                // ==================== Env (graph) ====================
                Page(Panel(496, 76, 470, 996, PanelFill, AccentMod, "Envelope  -  amp env shape"), PageEnv),
                Page(EnvelopeGraph(Slot("Amp Env Attack"), Slot("Amp Env Decay"), Slot("Amp Env Sustain"), Slot("Amp Env Release"), 511, 104, 428, 130, AccentMod), PageEnv),
                Page(Dial(Slot("Amp Env Attack"), "Attack", 511, 250, 100, 78, AccentMod), PageEnv),
                Page(Dial(Slot("Amp Env Decay"), "Decay", 619, 250, 100, 78, AccentMod), PageEnv),
                Page(Dial(Slot("Amp Env Sustain"), "Sustain", 727, 250, 100, 78, AccentMod), PageEnv),
                Page(Dial(Slot("Amp Env Release"), "Release", 835, 250, 100, 78, AccentMod), PageEnv),
                Page(Label("Envelope curve", 514, 348, 240, 20, AccentMod, 14), PageEnv),
                Page(RowKnob(Slot("Amp Env Curve"), "Amp", 511, 372, AccentMod), PageEnv),
                Page(RowKnob(Slot("Mod Env Curve"), "Mod", 623, 372, AccentMod), PageEnv),
                Page(RowKnob(Slot("Env 3 Curve"), "Env 3", 735, 372, AccentMod), PageEnv),
            },
        };
    }

    // ---- element helpers ----

    // Palette: panel slate, header midnight, page backdrop, numerals
    // mint-white over anthracite knob faces.
    private const string Backdrop = "#0c0e14";
    /// <summary>
    /// Second stop of the frame gradient, paired with Backdrop in BackgroundColor2.
    /// </summary>
    private const string BackdropLow = "#161a24";
    /// <summary>
    /// Fill shared by every section panel and by the mod matrix list.
    /// </summary>
    private const string PanelFill = "#181c26";
    /// <summary>
    /// Darker fill used by the title bar and the FX "Stage enable" sub-panel.
    /// </summary>
    private const string HeaderFill = "#0f131b";
    /// <summary>
    /// Face colour given to every dial, selector, toggle, wavetable display and envelope graph.
    /// </summary>
    private const string KnobFace = "#242a36";

    private const string BlurbText = "#68758c";
    /// <summary>
    /// Used only by the "Cerebrum" title label. The subtitle passes its colour inline.
    /// </summary>
    private const string TitleText = "#e6f3fb";
    /// <summary>
    /// Accent for the oscillator, warp, unison and mix areas. It is also used for the title bar
    /// outline.
    /// </summary>
    private const string AccentOsc = "#35c7e8";
    private const string AccentFilter = "#ffb648";
    private const string AccentMod = "#b07cff";
    private const string AccentFx = "#5fe0a0";
    private const string AccentMacro = "#ff6f9c";

    // Page group ids (tab sets are exclusive; pages match by id).
    private const string TabSet = "tabs";
    /// <summary>
    /// Each page id below is used twice: as a tab's TargetGroupId and as the GroupId that Page
    /// writes into that page's elements. The two strings must match for a tab to reach its page.
    /// </summary>
    private const string PageFilter = "filter";
    private const string PageWarp = "warp";
    private const string PageUnison = "unison";
    private const string PageMod = "mod";
    private const string PageFx = "fx";
    private const string PageMacro = "macro";
    private const string PageMatrix = "matrix";
    private const string PageEnv = "env";

    /// <summary>
    /// An empty label is the default, so panels created without a caption (the title bar) have no
    /// heading text.
    /// </summary>
    private static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label = "") => new()
    {
        Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
        FillColor = fill, AccentColor = accent, Label = label,
    };

    /// <summary>
    /// The text colour travels in AccentColor, and size sets TextSize. Labels bind to no slot.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) => new()
    {
        Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
        Label = text, AccentColor = colour, TextSize = size,
    };

    // Named aliases kept for call-site readability: Knob = 124x108,
    // RowKnob = primary row knob (108x108), BigKnob = secondary (136x124);
    // use Dial directly where the tile needs a different size again.
    private static UiElementSpec Knob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 124, 108, accent);

    /// <summary>
    /// Primary tile, 108x108. Rows step x by 112 (26, 138, 250, 362 in a column, or 511, 623, 735,
    /// 847 on a page). That leaves a 4 px gap, and the last tile ends at 470 or 955, inside panels
    /// that end at 484 or 966.
    /// </summary>
    private static UiElementSpec RowKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 108, 108, accent);

    /// <summary>
    /// Secondary tile, 136x124. Three-up rows step x by 152 (511, 663, 815), so the last tile ends
    /// at 951, inside the right panel's edge at 966.
    /// </summary>
    private static UiElementSpec BigKnob(string slot, string caption, float x, float y, string accent) =>
        Dial(slot, caption, x, y, 136, 124, accent);

    /// <summary>
    /// Common constructor behind every knob alias. It binds the control to the slot's "value"
    /// parameter and leaves ShowValue at its default, whereas Selector and Toggle set it to false
    /// explicitly.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Dial, X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace,
    };

    /// <summary>
    /// Same binding as Dial but rendered as a selector. ShowValue is turned off, so the caption is
    /// the only text the spec asks for.
    /// </summary>
    private static UiElementSpec Selector(string slot, string caption, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Selector, X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace, ShowValue = false,
    };

    /// <summary>
    /// Fixed 78x58 size. The FX stage toggles step x by 84 from 524, so the fifth ends at 938,
    /// inside the 514..948 "Stage enable" panel.
    /// </summary>
    private static UiElementSpec Toggle(string slot, string caption, float x, float y, string accent) => new()
    {
        Kind = UiElementKind.Toggle, X = x, Y = y, Width = 78, Height = 58,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace, ShowValue = false,
    };

    /// <summary>
    /// Every tab shares GroupId "tabs" with Exclusive set, and names its page through
    /// TargetGroupId. The tabs step x by 58 from 502 (54 wide plus a 4 px gap), so the last one
    /// spans 908..962, inside the title bar.
    /// </summary>
    private static UiElementSpec Tab(string caption, string page, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.TabButton, X = x, Y = y, Width = w, Height = h,
        Label = caption, GroupId = TabSet, TargetGroupId = page, Exclusive = true,
        AccentColor = accent, TextSize = 15,
    };

    // Applies a page tag to a spec (fluent helper for the page body elements).
    private static UiElementSpec Page(UiElementSpec spec, string page)
    {
        // Overwrites any GroupId already on the spec. Wrapping a Tab in Page would replace its
        // "tabs" group, so Page is applied only to page body elements.
        spec.GroupId = page;
        // Returns the same instance it was given, so Page(...) can sit inline inside the Elements
        // initialiser.
        return spec;
    }

    /// <summary>
    /// Bound to the oscillator component's slot itself, with no ParamId. This differs from the
    /// Dial, Selector and Toggle helpers, which target the "value" parameter.
    /// </summary>
    private static UiElementSpec WavetableDisplay(string oscillatorSlot, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.WavetableDisplay, X = x, Y = y, Width = w, Height = h,
        ComponentSlot = oscillatorSlot, AccentColor = accent, FillColor = KnobFace,
    };

    /// <summary>
    /// One element bound to four slots through Targets, each labelled by a role string. In Build it
    /// receives the same four amp envelope slots as the Attack, Decay, Sustain and Release dials
    /// beneath it, so the graph and the dials address the same values.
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

    /// <summary>
    /// Carries only a title and geometry, with no slot or targets. It uses PanelFill rather than
    /// KnobFace, so it matches the panel it sits on.
    /// </summary>
    private static UiElementSpec ModMatrixList(string title, float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.ModMatrixList, X = x, Y = y, Width = w, Height = h,
        Label = title, AccentColor = accent, FillColor = PanelFill,
    };
}
