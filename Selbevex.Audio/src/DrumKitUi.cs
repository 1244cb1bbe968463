using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The shared drumkit faceplate — one row per drum (name, note, Tune and Level
/// knobs), stacked vertically. TrapKitModule / VintageKitModule are thin presets
/// over this; the content height scales with the drum count so any kit size
/// renders on one panel. Visual only — the knobs bind the tune and level
/// constants.
/// </summary>
public static class DrumKitUi
{
    /// <summary>
    /// Each row is 78pt tall, of which 74 is the row panel and 4 the gap to the next.
    /// </summary>
    private const int RowHeight = 78;
    private const int HeaderHeight = 64;

    /// <summary>Faceplate width.</summary>
    public const int PanelWidth = 560;

    /// <summary>Panel height for a given drum count: the header, one row per drum
    /// and 16pt of bottom padding.</summary>
    public static int PanelHeight(int drumCount) => HeaderHeight + drumCount * RowHeight + 16;

    private const string Backdrop = "#0c0e14", BackdropLow = "#161a24", PanelFill = "#181c26";
    private const string RowFillA = "#181c26", RowFillB = "#1e2330", KnobFace = "#242a36";
    private const string TitleText = "#e6f3fb", Accent = "#ff6f9c";

    /// <summary>
    /// The third drum field is ignored; rows use only the name and note.
    /// </summary>
    public static ModuleUiLayout Build(
        Guid layoutId, ChainDevice device, string title, string subtitle,
        (string Name, int Note, int _)[] drums)
    {
        var slots = PresetMath.ComponentSlots(device.Components);
        // Names must match DrumKitBuilder's "<drum> Tune" and "<drum> Level" components. First
        // throws if one is missing.
        string Slot(string name) => slots[device.Components.First(h => h.Name == name).Id];

        // Height sized to the drum count.
        var height = PanelHeight(drums.Length);
        var layout = new ModuleUiLayout
        {
            Id = layoutId,
            Name = title,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = height,
            Revision = 2,
            ThemeId = "rack",
            BackgroundColor = "#0c0e14", BackgroundColor2 = "#161a24",
        };

        // Outer panel inset 8pt on each side: 544 wide, and 766 tall for nine drums.
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Panel, X = 8, Y = 8, Width = PanelWidth - 16, Height = height - 16,
            FillColor = PanelFill, AccentColor = Accent, Label = "",
        });
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Label, X = 24, Y = 16, Width = 300, Height = 26,
            Label = title, AccentColor = TitleText, TextSize = 20,
        });

        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Label, X = 24, Y = 40, Width = 400, Height = 18,
            Label = subtitle, AccentColor = "#4d5b70", TextSize = 12,
        });

        for (var i = 0; i < drums.Length; i++)
        {
            // The first row starts at 64, just below the header. With nine drums the last row
            // starts at 688 and ends at 762, inside the 774 bottom of the outer panel.
            var y = HeaderHeight + i * RowHeight;
            // Even and odd rows alternate fills to separate adjacent drums.
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Panel, X = 12, Y = y, Width = PanelWidth - 24, Height = RowHeight - 4,
                FillColor = i % 2 == 0 ? RowFillA : RowFillB, AccentColor = "", Label = "",
            });
            // Reads, for example, "Kick  (C2)" for note 36.
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Label, X = 24, Y = y + 22, Width = 150, Height = 24,
                Label = drums[i].Name + "  (" + NoteName(drums[i].Note) + ")",
                AccentColor = TitleText, TextSize = 15,
            });
            // The 68pt knobs at y + 3 end at y + 71, inside the 74pt row panel.
            layout.Elements.Add(Knob(Slot(drums[i].Name + " Tune"), "Tune", 220, y + 3, Accent));
            layout.Elements.Add(Knob(Slot(drums[i].Name + " Level"), "Level", 380, y + 3, Accent));
        }

        return layout;
    }

    /// <summary>
    /// Note must be 0 or above. A negative note gives a negative remainder and an out-of-range
    /// index into names.
    /// </summary>
    private static string NoteName(int note)
    {
        string[] names = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
        // MIDI 0 is C-1: 60 -> C4, 36 -> C2, 44 -> G#2 — the Live/FL convention.
        var octave = note / 12 - 1;
        return names[note % 12] + octave;
    }

    private static UiElementSpec Knob(string slot, string caption, float x, float y, string accent) => new()
    {
        Kind = UiElementKind.Dial,
        X = x, Y = y, Width = 68, Height = 68,
        Label = caption,
        ComponentSlot = slot,
        ParamId = "value",
        AccentColor = accent, FillColor = KnobFace,
    };
}
