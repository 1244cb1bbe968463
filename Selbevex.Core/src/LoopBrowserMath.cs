/*
 * Maps pointer positions in the loop browser to slice counts, slice indices and grid cells, and
 * counts the free bars a drop can fill.
 */
using System;

namespace Selbevex.Core;

/// <summary>
/// Interaction math shared by Loop Browser's rendering code and headless coverage.
/// </summary>
public static class LoopBrowserMath
{
    /// <summary>
    /// Rounds to the nearest quarter: on a 200-pixel strip, x = 120 gives 120 / 50 = 2.4, so 2
    /// slices; results stay in 1..4, and a zero-width strip gives 4.
    /// </summary>
    public static int HandleSliceCount(float relativeX, float stripWidth)
    {
        if (stripWidth <= 0f) return 4;
        var sliceWidth = stripWidth / 4f;
        return Math.Clamp((int)Math.Round(relativeX / sliceWidth), 1, 4);
    }

    public static int SliceAtPixel(float relativeX, float stripWidth)
    {
        if (stripWidth <= 0f) return 0;
        return Math.Clamp((int)(relativeX / (stripWidth / 4f)), 0, 3);
    }

    /// <summary>Number of bars an edge drop can actually occupy. Existing cells are opaque.</summary>
    public static int PlacementLength(int startBar, int wantedBars, int totalBars,
        Func<int, bool> isOccupied)
    {
        // An occupied or out-of-range start gives 0; otherwise the count grows until the wanted
        // length, the grid end or an occupied bar.
        if (startBar < 0 || startBar >= totalBars || isOccupied(startBar)) return 0;
        int bars = 1;
        while (bars < wantedBars && startBar + bars < totalBars && !isOccupied(startBar + bars))
            bars++;
        return bars;
    }

    public static bool TryDropCell(float globalX, float globalY,
        float bodyX, float bodyY, float bodyWidth, float bodyHeight,
        float panPx, float barWidth, float rowHeight, int channelCount, int totalBars,
        out int channel, out int bar)
    {
        channel = 0;
        bar = 0;
        if (barWidth <= 0f || rowHeight <= 0f || channelCount < 1 || totalBars < 1) return false;
        float x = globalX - bodyX;
        float y = globalY - bodyY;
        if (x < 0f || x >= bodyWidth || y < 0f || y >= bodyHeight) return false;
        channel = Math.Clamp((int)(y / rowHeight), 0, channelCount - 1);
        // Adding panPx counts columns from the grid start, not the visible edge; channel is
        // clamped, but an out-of-range bar returns false.
        bar = (int)((x + panPx) / barWidth);
        return bar >= 0 && bar < totalBars;
    }
}
