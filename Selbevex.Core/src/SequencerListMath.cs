namespace Selbevex.Core;

/// <summary>
/// Layout shared by the channel rack and list controls: the trailing Add
/// Channel row is real scrollable content, bounded so its button stays in
/// proportion with the rows above it.
/// </summary>
public static class SequencerListMath
{
    public const int MinAddChannelRowHeight = 28;
    public const int MaxAddChannelRowHeight = 48;

    /// <summary>
    /// Clamps the row height into 28..48, so 20 gives 28 and 60 gives 48.
    /// </summary>
    public static int AddChannelRowHeight(int rowHeight) =>
        Math.Max(MinAddChannelRowHeight, Math.Min(rowHeight, MaxAddChannelRowHeight));

    /// <summary>
    /// Negative inputs count as zero.
    /// </summary>
    public static float ContentHeight(float rowsHeight, int addChannelRowHeight) =>
        Math.Max(0f, rowsHeight) + Math.Max(0, addChannelRowHeight);

    /// <summary>
    /// Zero when all the content fits in the viewport.
    /// </summary>
    public static float MaxScroll(float rowsHeight, int addChannelRowHeight, float viewportHeight) =>
        Math.Max(0f, ContentHeight(rowsHeight, addChannelRowHeight) - viewportHeight);

    /// <summary>The height left for fitting rows once the Add Channel row is
    /// reserved at its tallest.</summary>
    public static float RowFitSpace(float viewportHeight) =>
        Math.Max(0f, viewportHeight - MaxAddChannelRowHeight);
}
