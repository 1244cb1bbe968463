/*
 * Builds the Capacitor panel layout from a freshly built Capacitor device, so every control is
 * bound to a real component of that device's graph. Each control finds its component by name,
 * turns that component's id into a ComponentSlot reference through PresetMath.ComponentSlots, and
 * binds to the component's "value" parameter. The panel has a header with sixteen exclusive pad
 * tabs, one hidden page per pad that its tab reveals, and two always-visible panels for the shared
 * effects and the output. Everything is plain element specs appended in drawing order to the
 * layout's element list.
 */
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Capacitor's panel design. Every slot reference names the live ids through
/// <see cref="PresetMath.ComponentSlots(System.Collections.Generic.IReadOnlyList{ModuleInstance})"/> —
/// the design is wallpaper and bindings are refs.
/// </summary>
public static class CapacitorUi
{
    /// <summary>
    /// Every element below is placed so that it fits inside these bounds: the widest panels run
    /// from x 12 to 708, and the lowest ones end at y 428.
    /// </summary>
    public const int PanelWidth = 720;

    public const int PanelHeight = 470;

    const string Backdrop = "#101319";
    const string BackdropLow = "#171b23";
    const string PanelFill = "#1a1f28";
    const string HeaderFill = "#0e1117";
    const string KnobFace = "#262c37";
    const string BlurbText = "#67748a";
    const string TitleText = "#eef4fb";
    const string AccentDrum = "#ffb03a";
    const string AccentFx = "#4fd6c0";
    const string AccentOut = "#9aa6b8";

    // One tab set drives the sixteen pad pages.
    const string TabSet = "drum";

    public static ModuleUiLayout Build()
    {
        // The device is the one source of the live component ids: building it
        // here keeps drum numbering, slot names and their ComponentSlot refs
        // from drifting apart.
        var device = CapacitorModule.BuildDevice();
        // Slot references come from this device's own component list, so they line up with the
        // component ids that CapacitorModule.Build generated for this build.
        var slots = PresetMath.ComponentSlots(device.Components);
        // Names must match CapacitorModule.Build exactly, for example "Drum 3 Tune". First throws
        // InvalidOperationException when no component has that name, so renaming a dial there
        // without changing it here makes Build fail.
        string Slot(string name) => slots[device.Components.First(h => h.Name == name).Id];
        var layout = new ModuleUiLayout
        {
            Id = CapacitorModule.LayoutId,
            Name = "Capacitor",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 2,
            ThemeId = "vintage",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow
        };

        // Header strip + one tab per pad.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Panel, X = 12f, Y = 10f, Width = 696f, Height = 44f,
            FillColor = HeaderFill, AccentColor = AccentDrum, Label = ""
        });
        layout.Elements.Add(Label("Capacitor", 26f, 16f, 200f, 28f, TitleText, 24f));
        layout.Elements.Add(Label("16 pads — your samples, your kit", 190f, 24f, 320f, 16f,
            BlurbText, 12f));
        // The sixteen tabs fill two rows. For example, i = 9 gives column 9 % 8 = 1 and row 9 / 8
        // = 1, so X = 14 + 43 = 57 and Y = 64 + 33 = 97. The second row ends at y 127, above the
        // pad pages, which start at y 140.
        for (var i = 0; i < 16; i++)
        {
            // 8 per row: 40 wide, 3 px apart.
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Tab, X = 14f + (i % 8) * 43f, Y = 64f + (i / 8) * 33f,
                Width = 40f, Height = 30f, Label = (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture),
                GroupId = TabSet, TargetGroupId = DrumGroup(i), Exclusive = true,
                AccentColor = AccentDrum, FillColor = KnobFace
            });
        }

        // One page per pad: the sample name and picker plus the four
        // parameter dials.
        for (var i = 0; i < 16; i++)
        {
            // Every element on pad i's page shares this group id, which is the one its tab
            // targets, so selecting a tab switches the whole page at once.
            var group = DrumGroup(i);
            layout.Elements.Add(Grouped(Panel(12f, 140f, 696f, 150f, PanelFill, AccentDrum,
                $"Pad {i + 1}"), group));
            layout.Elements.Add(Grouped(Label("Sample", 26f, 168f, 90f, 16f, BlurbText,
                12f), group));
            layout.Elements.Add(Grouped(SampleName(Slot($"Drum {i + 1} Sample"), 26f, 188f,
                180f, 20f), group));
            layout.Elements.Add(Grouped(SamplePicker(Slot($"Drum {i + 1} Sample"),
                "Choose sample...", 26f, 214f, 180f, 30f), group));
            layout.Elements.Add(Grouped(Knob(Slot($"Drum {i + 1} Tune"), "Tune", 240f, 172f,
                AccentDrum), group));
            layout.Elements.Add(Grouped(Knob(Slot($"Drum {i + 1} Level"), "Level", 344f, 172f,
                AccentDrum), group));
            layout.Elements.Add(Grouped(Knob(Slot($"Drum {i + 1} Reverb"), "Reverb", 448f,
                172f, AccentDrum), group));
            layout.Elements.Add(Grouped(Knob(Slot($"Drum {i + 1} Echo"), "Echo", 552f, 172f,
                AccentDrum), group));
        }

        // These dials sit outside any pad group, so they stay visible whichever pad tab is
        // selected.
        layout.Elements.Add(Panel(12f, 300f, 470f, 128f, PanelFill, AccentFx,
            "Reverb / echo (shared)"));
        layout.Elements.Add(Knob(Slot("Reverb Size"), "Size", 26f, 330f, AccentFx));
        layout.Elements.Add(Knob(Slot("Reverb Damping"), "Damping", 130f, 330f, AccentFx));
        layout.Elements.Add(Knob(Slot("Echo Time"), "Time", 246f, 330f, AccentFx));
        layout.Elements.Add(Knob(Slot("Echo Feedback"), "Feedback", 350f, 330f, AccentFx));

        // Output Level and Velocity are kit-wide controls: the knob at x 604 ends at 692, inside
        // this panel's right edge at 708.
        layout.Elements.Add(Panel(492f, 300f, 216f, 128f, PanelFill, AccentOut, "Output"));
        layout.Elements.Add(Knob(Slot("Output Level"), "Level", 500f, 330f, AccentOut));
        layout.Elements.Add(Knob(Slot("Velocity"), "Velocity", 604f, 330f, AccentOut));

        return layout;
    }

    /// <summary>
    /// Joins the tab set name with the zero-based pad index, so pad 1 is "drum0" and pad 16 is
    /// "drum15".
    /// </summary>
    static string DrumGroup(int i) => TabSet + i;

    /// <summary>
    /// Overwrites any group id the spec already had and returns the same instance it was given,
    /// which lets the calls above wrap the builders inline.
    /// </summary>
    static UiElementSpec Grouped(UiElementSpec spec, string group)
    {
        spec.GroupId = group;
        // The first tab's page is on screen initially; every other page
        // waits for a tab.
        spec.StartsHidden = group != DrumGroup(0);
        return spec;
    }

    static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label) =>
        new()
        {
            Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
            FillColor = fill, AccentColor = accent, Label = label
        };

    static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) =>
        new()
        {
            Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
            Label = text, AccentColor = colour, TextSize = size
        };

    /// <summary>
    /// The select list writes the chosen sample position into the pad's Sample dial, which the
    /// kit's sample switch reads.
    /// </summary>
    static UiElementSpec SamplePicker(string slot, string caption, float x, float y, float w, float h) =>
        new()
        {
            Kind = UiElementKind.SelectList, X = x, Y = y, Width = w, Height = h,
            Label = caption, ComponentSlot = slot, ParamId = "value",
            AccentColor = AccentDrum, FillColor = KnobFace,
            ShowLabel = false, ShowValue = false
        };

    // The selected sample's name, live from the dial's own positions.
    static UiElementSpec SampleName(string slot, float x, float y, float w, float h) =>
        new()
        {
            Kind = UiElementKind.SampleName, X = x, Y = y, Width = w, Height = h,
            ComponentSlot = slot, ParamId = "value", AccentColor = TitleText,
            TextSize = 15f, ShowLabel = false, ShowValue = false
        };

    /// <summary>
    /// 88 by 88 knobs spaced about 104 apart, as at x 240, 344, 448 and 552, leave a gap of about
    /// 16 between neighbours. Every call passes its accent explicitly, so the default is never
    /// used.
    /// </summary>
    static UiElementSpec Knob(string slot, string caption, float x, float y,
        string accent = "#ffb03a") => new()
    {
        Kind = UiElementKind.Knob, X = x, Y = y, Width = 88f, Height = 88f,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = KnobFace
    };
}
