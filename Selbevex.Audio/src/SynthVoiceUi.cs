using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The panel strip every synth voice shares, below its own content: cards for Play (glide,
/// velocity and a legend), LFO (wave, sync, division), Warp (mode, amount), Click (level, tone)
/// and Noise (level, type), bound to the controls <see cref="SynthVoiceParts"/> adds. A card
/// whose slots are all null is left out. It also lays out the cards of a panel's own content.
/// </summary>
public static class SynthVoiceUi
{
    /// <summary>Height of the strip below the content.</summary>
    public const float StripHeight = 236f;

    private const float Margin = 14f, Gap = 10f, Cell = 84f, Knob = 62f, HeaderHeight = 26f;

    /// <summary>
    /// The strip's elements, laid across <paramref name="panelWidth"/> from
    /// <paramref name="panelHeight"/> (the content's height) down. With
    /// <paramref name="wovenWarp"/> the warp pair shares the LFO's card rather than having its own.
    /// </summary>
    public static IEnumerable<UiElementSpec> PerformanceStrip(
        string? glideSlot, string? velocitySlot, float panelWidth, float panelHeight,
        string panelFill, string accent, string knobFace, string textColour, string legend = "",
        string? lfoWaveSlot = null, string? lfoSyncSlot = null, string? lfoDivisionSlot = null,
        string? warpModeSlot = null, string? warpAmountSlot = null,
        string? clickLevelSlot = null, string? clickToneSlot = null,
        string? noiseLevelSlot = null, string? noiseTypeSlot = null, bool wovenWarp = false)
    {
        var lfo = new List<(string? Slot, string Caption, UiElementKind Kind)>
        {
            (lfoWaveSlot, "Wave", UiElementKind.Selector), (lfoSyncSlot, "Sync", UiElementKind.Toggle),
            (lfoDivisionSlot, "Division", UiElementKind.Knob),
        };
        var warp = new List<(string? Slot, string Caption, UiElementKind Kind)>
            { (warpModeSlot, "Warp", UiElementKind.Selector), (warpAmountSlot, "Amount", UiElementKind.Knob) };
        if (wovenWarp) lfo.AddRange(warp);
        var cards = new List<(string Title, List<(string? Slot, string Caption, UiElementKind Kind)> Controls)>
        {
            ("PLAY", [(glideSlot, "Glide", UiElementKind.Knob), (velocitySlot, "Velocity", UiElementKind.Knob)]),
            (wovenWarp ? "LFO · WARP" : "LFO", lfo),
        };
        if (!wovenWarp) cards.Add(("WARP", warp));
        cards.Add(("CLICK", [(clickLevelSlot, "Level", UiElementKind.Knob), (clickToneSlot, "Tone", UiElementKind.Knob)]));
        cards.Add(("NOISE", [(noiseLevelSlot, "Level", UiElementKind.Knob), (noiseTypeSlot, "Type", UiElementKind.Selector)]));
        cards = cards.Select(c => (c.Title, c.Controls.Where(k => k.Slot is not null).ToList())).Where(c => c.Item2.Count > 0).ToList();

        var elements = new List<UiElementSpec>();
        var top = panelHeight + Gap;
        var cardHeight = StripHeight - 2f * Gap;
        // Cells shrink evenly when the cards would not fit across the panel.
        var cells = cards.Sum(c => c.Controls.Count);
        var room = panelWidth - 2f * Margin - Gap * Math.Max(0, cards.Count - 1);
        var cell = cells > 0 ? Math.Min(Cell, room / cells) : Cell;
        var x = Margin;
        foreach (var (title, controls) in cards)
        {
            var width = cell * controls.Count;
            elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Panel, X = x, Y = top, Width = width, Height = cardHeight,
                FillColor = panelFill, AccentColor = accent, Label = title,
            });
            for (var i = 0; i < controls.Count; i++)
            {
                var (slot, caption, kind) = controls[i];
                var size = Math.Min(Knob, cell - 8f);
                elements.Add(new UiElementSpec
                {
                    Kind = kind, X = x + i * cell + (cell - size) / 2f, Y = top + HeaderHeight + 8f,
                    Width = size, Height = kind == UiElementKind.Knob ? size : size * 0.6f,
                    Label = caption, ComponentSlot = slot!, ParamId = "value", AccentColor = accent, FillColor = knobFace,
                    Dropdown = kind == UiElementKind.Selector,
                });
            }
            if (title == "PLAY" && legend.Length > 0)
                elements.Add(new UiElementSpec
                {
                    Kind = UiElementKind.Label, X = x, Y = top + HeaderHeight + Knob + 30f, Width = width,
                    Height = cardHeight - HeaderHeight - Knob - 36f, Label = legend, AccentColor = textColour, TextSize = 11f,
                });
            x += width + Gap;
        }
        return elements;
    }

    /// <summary>
    /// A panel's cards: each a panel at its place holding its controls in a grid, as many across
    /// as fit (selectors as rows of choices, switches as toggles, the rest as knobs), each bound to
    /// the device's component of that name.
    /// </summary>
    public static IEnumerable<UiElementSpec> ControlCards(ChainDevice device,
        IEnumerable<(string Title, string Accent, float X, float Y, float W, float H, string[] Controls)> cards,
        string panelFill, string knobFace)
    {
        var slots = PresetMath.ComponentSlots(device.Components);
        foreach (var (title, accent, x, y, w, h, controls) in cards)
        {
            yield return new UiElementSpec { Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h, FillColor = panelFill, AccentColor = accent, Label = title };
            // Cells 66 apart from a 10 margin; the last needs 62 of its 66.
            var across = (int)((w - 6) / 66);
            for (var i = 0; i < controls.Length; i++)
            {
                var component = device.Components.First(c => c.Name == controls[i]);
                var kind = component.ModuleTypeId switch
                {
                    GraphPrimitives.SelectorTypeId => UiElementKind.SelectorRow,
                    GraphPrimitives.ToggleTypeId => UiElementKind.Toggle,
                    _ => UiElementKind.Knob,
                };
                yield return new UiElementSpec
                {
                    Kind = kind, X = x + 10 + i % across * 66, Y = y + 34 + i / across * 84, Width = kind == UiElementKind.SelectorRow ? 62 : 54,
                    Height = kind == UiElementKind.Knob ? 54 : 34, Label = controls[i], ComponentSlot = slots[component.Id], ParamId = "value",
                    AccentColor = accent, FillColor = knobFace, ShowValue = kind == UiElementKind.Knob,
                };
            }
        }
    }
}
