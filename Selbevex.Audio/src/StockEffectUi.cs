using Selbevex.Core;

namespace Selbevex.Audio;

/// A UI per stock effect: a header with the effect's name and a blurb, and its controls on a small panel.
public static class StockEffectUi
{
    /// <summary>
    /// Panel geometry is in layout units. Margin, KnobSize and RowGap together set the column
    /// pitch.
    /// </summary>
    const int Margin = 14;
    const int HeaderHeight = 46;
    const int KnobSize = 84;
    const int SelectorWidth = 150;
    const int SelectorHeight = 38;
    const int RowGap = 12;
    const int PerRow = 4;

    const string Backdrop = "#14161b", BackdropLow = "#1b1e25", PanelFill = "#1e222a", HeaderFill = "#12151a";
    const string KnobFace = "#2a2f39", BlurbText = "#6a7484", TitleText = "#eef3f9", Accent = "#4fd6c0";

    public const int PanelWidth = 400;

    /// Lays out an effect's controls one per column (PerRow across, wrapping down), each with its label, over a
    /// flat panel. The core and the connecting wires are not drawn — they are the chain's business.
    public static ModuleUiLayout Build(string effectName, Guid layoutId)
    {
        var controls = StockEffects.ControlsOf(effectName);
        // First throws for a name missing from All. Only a stock effect name can be laid out.
        var device = StockEffects.All.First(e => e.name == effectName).device();
        // Slots are keyed by component id. Slot looks them up through the component that bears
        // each control's name.
        var slots = PresetMath.ComponentSlots(device.Components);

        // Rows round up and are at least one. Six controls give (6 + 3) / 4 = 2 rows; an effect
        // with no controls still gets one.
        int rows = Math.Max(1, (controls.Count + PerRow - 1) / PerRow);
        // A cell is 84 + 12 + 38 = 134 high, which leaves room below the knob for its label.
        int cellHeight = KnobSize + RowGap + 38;
        // For two rows: 46 + 14 + 2 * 134 + 14 = 342.
        int height = HeaderHeight + 14 + rows * cellHeight + 14;

        var layout = new ModuleUiLayout
        {
            Id = layoutId,
            Name = effectName,
            // Derived, not hardcoded, so renaming the plugin cannot strand the layout.
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = height,
            Revision = 2,
            ThemeId = "lab",
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,
        };

        // Header bar: name, and a one-line blurb that says what the effect is without a manual.
        layout.Elements.Add(Panel(14, 10, 372, 42, HeaderFill, Accent));
        // The title box ends at x 156 and the blurb starts at 164.
        layout.Elements.Add(Label(effectName, 28, 18, 128, 28, TitleText, 24));
        layout.Elements.Add(Label(Blurb(effectName), 164, 24, 216, 18, BlurbText, 12));

        // The controls, in a grid: PerRow across, the rest wrapping onto a further row high enough for a knob and
        // its label. A selector is a rotary, set a little lower in its cell.
        for (int i = 0; i < controls.Count; i++)
        {
            var control = controls[i];
            var col = i % PerRow;
            var row = i / PerRow;

            // The column pitch is 96. Column 3 starts at 14 + 288 = 302 and its knob ends at 386,
            // inside the 400-wide panel.
            var x = Margin + col * (KnobSize + RowGap);
            var y = HeaderHeight + 14 + row * cellHeight;

            if (control.Choices is null)
            {
                layout.Elements.Add(new UiElementSpec
                {
                    Kind = UiElementKind.Dial,
                    X = x,
                    Y = y,
                    Width = KnobSize,
                    Height = KnobSize,
                    Label = control.Name,
                    ComponentSlot = Slot(control.Name),
                    ParamId = "value",
                    AccentColor = Accent,
                    FillColor = KnobFace,
                });
            }
            else
            {
                // The width is capped at 96 so a selector never runs into the next column. It sits
                // 23 lower so it lines up against a knob's middle.
                layout.Elements.Add(new UiElementSpec
                {
                    Kind = UiElementKind.Selector,
                    X = x,
                    Y = y + 23,
                    Width = Math.Min(SelectorWidth, KnobSize + RowGap),
                    Height = SelectorHeight,
                    Label = control.Name,
                    ComponentSlot = Slot(control.Name),
                    ParamId = "value",
                    AccentColor = Accent,
                    FillColor = KnobFace,
                });
            }
        }

        return layout;

        // Control names must equal the instance names Build gives them, or First throws here.
        string Slot(string componentName) => slots[
            device.Components.First(c => c.Name == componentName).Id];
    }

    /// <summary>
    /// The limiters, Stereo and Gain have no blurb and get an empty label.
    /// </summary>
    static string Blurb(string effectName) => effectName switch
    {
        "Filter" => "State-variable filter — low/high/band/notch, 12 or 24 dB/oct, with drive into the resonant core.",
        "Reverb" => "Algorithmic room. Size sets the tail, Damping how fast its highs die away.",
        "Delay" => "Stereo delay with filtered feedback. Ping-pong alternates the repeats across the image.",
        "Chorus" => "Two-stage ensemble — thickens and widens without smearing the transient.",
        "Compressor" => "Feed-forward compressor: dB-domain follower, hard or soft knee, makeup gain.",
        "Saturator" => "Waveshaper — Tube, Tape or Diode character, blended against the dry signal.",
        _ => "",
    };

    static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent,
        string? label = null) => new()
        {
            Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
            FillColor = fill, AccentColor = accent, Label = label ?? "",
        };

    static UiElementSpec Label(string text, float x, float y, float w, float h,
        string colour, float size) => new()
        {
            Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
            Label = text, AccentColor = colour, TextSize = size,
        };
}
