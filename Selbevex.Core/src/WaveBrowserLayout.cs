using System.Globalization;

namespace Selbevex.Core;

/// <summary>
/// The Wave Browser's pure arithmetic, kept testable: the tile grid's sizes, the split of a list row into preview button, info column and
/// waveform, the per-quarter progress of a measure, and the measure's bar count and text.
/// </summary>
public static class WaveBrowserLayout
{
    /// <summary>The fixed preview-button column's width.</summary>
    public const float PreviewButtonWidth = 26f;

    /// <summary>The info column's lower bound before narrow rows shrink it.</summary>
    public const float MinInfoWidth = 230f;

    /// <summary>The info column's upper bound.</summary>
    public const float MaxInfoWidth = 380f;

    /// <summary>The most horizontal room one waveform row can use.</summary>
    public const float MaxWaveWidth = 560f;

    /// <summary>The grid tile width.</summary>
    public const float TileWidth = 200f;

    /// <summary>The grid tile height.</summary>
    public const float TileHeight = 150f;

    /// <summary>The gap between grid tiles.</summary>
    public const float TileGap = 8f;

    /// <summary>
    /// The preview button's width (where the info column starts), the info column's width, and the waveform's x and width for a row of the given
    /// width. The info share is about 30 % of the row within its range, less on narrow rows but never under 60; the waveform follows an 8-pixel
    /// gap, keeps an 8-pixel margin and stays between 20 and <see cref="MaxWaveWidth"/>.
    /// </summary>
    public static (float ButtonX, float InfoWidth, float WaveX, float WaveWidth) Row(float width)
    {
        float buttonX = PreviewButtonWidth;
        // At width 1000, the 300 share stays within range, infoWidth is 274, waveX is 308 and the
        // wave is capped at 560.
        var infoShare = Math.Clamp(width * 0.30f, MinInfoWidth, MaxInfoWidth);
        // On narrow rows the share drops toward 42 % of the width, but never below 60 plus the
        // button. At width 400: 230 becomes min(230, 168) = 168.
        infoShare = Math.Min(infoShare, Math.Max(60f + buttonX, width * 0.42f));
        // At width 400 this gives infoWidth 142, waveX 176 and waveWidth 216.
        var infoWidth = Math.Max(60f, infoShare - buttonX);
        var waveX = buttonX + infoWidth + 8f;
        var waveWidth = Math.Clamp(width - waveX - 8f, 20f, MaxWaveWidth);
        return (buttonX, infoWidth, waveX, waveWidth);
    }

    /// <summary>
    /// How far <paramref name="whole"/> times <paramref name="quarters"/> runs past <paramref name="quarter"/>: 0 when it has not reached it,
    /// the fraction in between, 1 once past; -1 for a negative measure or no quarters.
    /// </summary>
    public static float QuarterProgress(float whole, int quarter, int quarters = 4)
    {
        if (whole < 0 || quarters <= 0) return -1f;
        // With whole 0.6 and 4 quarters, x is 2.4 minus the quarter: quarter 1 gives 1, quarter 2
        // gives 0.4, quarter 3 gives 0.
        var x = whole * quarters - quarter;
        return x < 0 ? 0f : Math.Min(1f, x);
    }

    /// <summary>
    /// The declared measure in bars: the tag's count when positive, otherwise the whole bars the duration spans at the bpm via
    /// <see cref="SampleTempo.WholeBars"/>, and 0 when there is neither.
    /// </summary>
    public static int DeclaredBars(int? bars, float? bpm, double durationSeconds)
        => bars is > 0 ? bars.Value : bpm is > 0f && durationSeconds > 0 ? SampleTempo.WholeBars(durationSeconds, bpm.Value) : 0;

    /// <summary>
    /// The measure's display text: empty when there is no positive measure, otherwise the count (whole, or to one decimal) followed by "bar"
    /// for exactly one and "bars" otherwise.
    /// </summary>
    public static string BarsText(double bars) => !(bars > 0) ? ""
        : (Math.Abs(bars - Math.Round(bars)) < 1e-6 ? ((int)Math.Round(bars)).ToString(CultureInfo.CurrentCulture)
            : bars.ToString("0.#", CultureInfo.CurrentCulture))
            + (Math.Abs(bars - 1) < 1e-6 ? " bar" : " bars");
}
