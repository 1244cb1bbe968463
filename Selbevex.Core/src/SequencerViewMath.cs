namespace Selbevex.Core;

/// <summary>
/// Headless geometry for the sequencer's clip layer, so the page-scroll and
/// playhead-follow contracts are covered by tests without a GPU canvas.
/// </summary>
public static class SequencerViewMath
{
    public const int MinHeadroomBars = 16;

    /// <summary>
    /// Whether a block already bound to a row can simply slide with the pan
    /// instead of being rebuilt: only for a pan-only rebind with no gesture
    /// going on, the same block, row and width, and a current generation.
    /// </summary>
    public static bool CanSlideBoundBlock(bool panOnlyRebind, bool gestureIdle, int boundGeneration,
        int currentGeneration, bool sameBlock, int boundRow, int row, float boundWidth, float width) =>
        panOnlyRebind && gestureIdle && sameBlock && boundGeneration >= 0
        && boundGeneration == currentGeneration && boundRow == row && boundWidth == width;

    /// <summary>
    /// The playhead pans the editable region while the transport runs: the
    /// seam rests at 50% of the viewport and holds until the region's right
    /// edge arrives, after which the pan pins and the playhead runs off. Pure.
    /// </summary>
    public static double ComputeFollowPan(double playheadPx, double viewportPx, double maxPan)
    {
        // With a 1000 px viewport the pan stays 0 until the playhead passes 500 px. At 800 px the
        // pan is 300.
        var marchPan = playheadPx - viewportPx * 0.5;
        // A region that fits (maxPan of zero or less) never pans.
        if (marchPan <= 0 || maxPan <= 0) return 0;
        // Past maxPan the pan pins, and the playhead moves on across the screen.
        return marchPan > maxPan ? maxPan : marchPan;
    }

    /// <summary>The playhead's on-screen x under the pure pan contract.</summary>
    public static double FollowPlayheadScreenX(double playheadPx, double viewportPx, double maxPan) =>
        playheadPx - ComputeFollowPan(playheadPx, viewportPx, maxPan);

    /// <summary>
    /// How many bars the editable region spans: the song region, padded with
    /// empty headroom bars wide enough to cover the visible body, and never
    /// fewer than <see cref="MinHeadroomBars"/>. Pure.
    /// </summary>
    public static int EditableBars(int songBars, double bodyWidth, double barWidth)
    {
        // A song of fewer than one bar counts as one.
        var bars = songBars < 1 ? 1 : songBars;
        // Without usable widths, only the minimum headroom is added.
        if (barWidth <= 0 || bodyWidth <= 0) return bars + MinHeadroomBars;
        // A body of 1200 px with 100 px bars needs 12 bars, so 16 are used. A body of 2000 px uses
        // 20.
        var headroom = (int)Math.Ceiling(bodyWidth / barWidth);
        return bars + (headroom > MinHeadroomBars ? headroom : MinHeadroomBars);
    }

    /// <summary>
    /// Which bar a pixel falls on, clamped to the editable bars. Pure.
    /// </summary>
    public static int BarAtPixel(double relativeX, double panPx, double barWidth, int bars)
    {
        if (bars < 1 || barWidth <= 0) return 0;
        // The pan is added so x is measured from the region's start. Floor sends slightly negative
        // positions to -1, which is clamped to 0.
        var bar = (int)Math.Floor((relativeX + panPx) / barWidth);
        return bar < 0 ? 0 : bar < bars ? bar : bars - 1;
    }

    /// <summary>
    /// How many loop seams to draw across a tiled block: one between each pair
    /// of adjacent tiles, capped at a fixed number and held back where tiles
    /// would crowd each other. Pure.
    /// </summary>
    public static int LoopSeamCount(int tileCount, float blockWidthPx, int maxSeams, float minTileWidthPx)
    {
        if (tileCount < 2 || maxSeams < 1) return 0;
        // If tiles are narrower than the minimum, all seams are dropped, not just some. Four tiles
        // over 100 px with a 30 px minimum give 0.
        return blockWidthPx / tileCount < minTileWidthPx ? 0 : Math.Min(tileCount - 1, maxSeams);
    }

    /// <summary>
    /// How many times a block tiles end to end: ceil, clamped to at least one.
    /// </summary>
    public static int TileCount(double lengthBars, double? tileLengthBars)
    {
        if (tileLengthBars is not { } tile || tile <= 0) return 1;
        // Length 4 with tile 1 gives 4. The 1e-9 stops rounding noise from adding a fifth tile,
        // and length 4.5 gives 5. A zero length still makes one tile.
        return Math.Max(1, (int)Math.Ceiling(Math.Max(0.0001, lengthBars) / tile - 1e-9));
    }

    /// <summary>
    /// Where the last tile ends, as a fraction of an ordinary tile's length.
    /// A whole-tile length ends exactly on its edge; anything else leaves a
    /// partial tile the width math must account for.
    /// </summary>
    public static float LastTileFraction(double lengthBars, double? tileLengthBars)
    {
        if (tileLengthBars is not { } tile || tile <= 0) return 1f;
        // Length 4.5 with tile 2 leaves 0.5, so the fraction is 0.25.
        var partial = Math.Max(0.0001, lengthBars) % tile;
        // An exact multiple returns 1, not 0, so the last tile is drawn whole.
        return partial < 1e-9 ? 1f : (float)(partial / tile);
    }

    /// <summary>
    /// The width one ordinary tile is drawn at. A partial last tile is drawn
    /// at its proportional width (<see cref="LastTileFraction"/>) so its edge
    /// sits exactly at the block's end; the block is sized so that every tile
    /// keeps this width.
    /// </summary>
    public static float TileWidthPx(int tileCount, float lastTileFraction, float blockWidthPx)
    {
        // Three tiles with a half last tile span 2.5 tiles, so a 250 px block gives 100 px tiles.
        // The floor avoids a division by zero.
        var full = Math.Max(0.0001f, tileCount - 1 + Math.Clamp(lastTileFraction, 0f, 1f));
        return blockWidthPx / full;
    }
}
