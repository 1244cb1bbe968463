using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The panel strip every synth voice shares, below its own content: cards for Play (glide,
/// velocity and a legend), LFO (wave, sync, division), Warp (mode, amount), Click (level, tone)
/// and Noise (level, type), bound to the controls <see cref="SynthVoiceParts"/> adds. A card
/// whose slots are all null is left out.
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
}
