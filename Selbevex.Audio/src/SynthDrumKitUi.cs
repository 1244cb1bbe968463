/*
 * Builds the editor layout for a drum-kit device: a backdrop, one panel card, a title and
 * subtitle, then one striped row per drum with a caption giving the drum name and note, plus three
 * rotary knobs. Each knob is bound to a component slot found by matching the component name
 * "<drum> <param>" on the device. The drum names passed in must therefore match the names the
 * device's components carry. All geometry and colours come from the constants at the end of the
 * class.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Synth Drum Kit's "rack faceplate" — one themed panel with a row per drum, each row
/// holding 3 captioned knobs (Level / Decay / Tune). Every component already carries its
/// captioned <see cref="ModuleInstance.Name"/> <c>"&lt;Drum&gt; &lt;Param&gt;"</c>, so the
/// knobs are bound by looking those names up.
/// </summary>
public static class SynthDrumKitUi
{
    /// <summary>
    /// Fixed width; the panel card and the row strips are inset from it by 8 and 12 pixels on each
    /// side.
    /// </summary>
    public const int PanelWidth = 680;

    /// <summary>Panel height for a kit with <paramref name="drumCount"/> drums.</summary>
    public static int PanelHeight(int drumCount) => HeaderHeight + drumCount * RowHeight + 16;

    /// <summary>
    /// drums sets the row order and the note shown in each caption; neither is read from the
    /// device.
    /// </summary>
    public static ModuleUiLayout Build(Guid layoutId, ChainDevice device, string title, (string Name, int Note)[] drums)
    {
        var slots = PresetMath.ComponentSlots(device.Components);
        // Turns a caption like "Kick Level" into the slot string of the first component with that
        // name; First throws if no component matches, so a drum listed here but absent from the
        // device fails the whole build.
        string Slot(string name) => slots[device.Components.First(c => c.Name == name).Id];

        // Worked example: 8 drums give 64 + 8 × 78 + 16 = 704 pixels.
        int height = PanelHeight(drums.Length);
        var layout = new ModuleUiLayout
        {
            Id = layoutId,
            Name = title,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = height,
            Revision = 2,                        // R1.2d.1: themed panel + per-drum captions
            ThemeId = "rack",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,
        };

        // One panel card wraps the whole kit.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Panel,
            X = 8, Y = 8, Width = PanelWidth - 16, Height = height - 16,
            FillColor = PanelFill,
            AccentColor = Accent,
            Label = "",
        });

        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Label,
            X = 24, Y = 16, Width = 320, Height = 26, Label = title, AccentColor = TitleText, TextSize = 20f,
        });
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Label,
            X = 24, Y = 40, Width = 420, Height = 18,
            Label = "Fully synthesized — one note per drum, zero sample content",
            AccentColor = "#4d5b70", TextSize = 12f,
        });

        for (int d = 0; d < drums.Length; d++)
        {
            var (drum, note) = drums[d];
            // Each row starts below the header band; with RowHeight 78, row 0 sits at y 64 and row
            // 1 at y 142.
            float y = HeaderHeight + d * RowHeight;

            // Alternating row fill — readable per-drum without borders everywhere.
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Panel,
                X = 12, Y = y, Width = PanelWidth - 24, Height = RowHeight - 4,
                FillColor = d % 2 == 0 ? RowFillA : RowFillB,
                AccentColor = "", Label = "",
            });
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Label,
                X = 24, Y = y + 22, Width = 150, Height = 24,
                Label = drum + "  (" + NoteName(note) + ")",
                AccentColor = TitleText, TextSize = 15f,
            });
            // Knobs sit at x 220, 360 and 500, each 68 pixels square, 3 pixels below the row top
            // so they fit inside the 74-pixel strip.
            layout.Elements.Add(Knob(Slot(drum + " Level"), "Level", 220, y + 3, Accent));
            layout.Elements.Add(Knob(Slot(drum + " Decay"), "Decay", 360, y + 3, Accent));
            layout.Elements.Add(Knob(Slot(drum + " Tune"), "Tune", 500, y + 3, Accent));
        }
        return layout;
    }

    /// <summary>
    /// Note 60 gives 60 / 12 − 1 = 4 and name index 0, so "C4"; note 36 gives "C2".
    /// </summary>
    private static string NoteName(int note)
    {
        string[] names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };
        int octave = note / 12 - 1;
        return names[note % 12] + octave;
    }

    private static UiElementSpec Knob(string slot, string caption, float x, float y, string accent) => new()
    {
        Kind = UiElementKind.Rotary, X = x, Y = y, Width = 68, Height = 68, Label = caption,
        ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = KnobFace,
    };

    private const string Backdrop = "#0c0e14";
    private const string BackdropLow = "#161a24";
    private const string PanelFill = "#181c26";
    /// <summary>
    /// RowFillA equals PanelFill, so even rows blend into the card and only odd rows show as
    /// stripes.
    /// </summary>
    private const string RowFillA = "#181c26";
    private const string RowFillB = "#1e2330";
    private const string KnobFace = "#242a36";
    private const string TitleText = "#e6f3fb";
    private const string Accent = "#5fe0c0";
    private const int RowHeight = 78;
    private const int HeaderHeight = 64;
}
