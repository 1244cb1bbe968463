namespace Selbevex.Core;

/// <summary>
/// The clipboard's "area": <see cref="CopyFrom"/>'s detached copy of the clips a
/// time selection covered. Each clip's position is recorded relative to the
/// selection rather than the song. <see cref="TargetArea"/> re-derives where a
/// paste would land, and <see cref="PlacementsFor"/> turns that into the clips
/// themselves.
/// </summary>
public sealed class ClipboardArea
{
    /// <summary>One clip, positioned within the selection it was copied from.</summary>
    public sealed class Entry
    {
        /// <summary>Lane offset from the selection's first track; 0 for the first lane.</summary>
        public required int RowOffset { get; init; }

        /// <summary>Tick offset from the selection's first tick.</summary>
        public required int StartTick { get; init; }

        /// <summary>
        /// How far into the copied clip's body the selection starts. The part of
        /// the clip left of the selection is not copied, so every place this area
        /// pastes has to start further into the pattern or sample by that much
        /// too. <see cref="PlacementsFor"/> applies it.
        /// </summary>
        public int SourceTrimTicks { get; init; }

        /// <summary>Length of the piece of the clip that falls inside the selection.</summary>
        public required int LengthTicks { get; init; }

        /// <summary>The copied clip itself — re-cloned at every place it pastes, never pasted twice.</summary>
        public required LoopClip Source { get; init; }
    }

    /// <summary>Nothing copied.</summary>
    public static readonly ClipboardArea Empty = new(0, 0, Array.Empty<Entry>());

    private ClipboardArea(int lengthTicks, int rowCount, IReadOnlyList<Entry> entries)
    {
        LengthTicks = lengthTicks;
        RowCount = rowCount;
        Entries = entries;
    }

    /// <summary>The selection's length in ticks, carried over.</summary>
    public int LengthTicks { get; }

    /// <summary>The selection's row count, carried over.</summary>
    public int RowCount { get; }

    /// <summary>
    /// One <see cref="Entry"/> per clip overlapping the selection, in channel
    /// order and then in each channel's clip order.
    /// </summary>
    public IReadOnlyList<Entry> Entries { get; }

    /// <summary>Whether there is nothing to paste anywhere.</summary>
    public bool IsEmpty => LengthTicks <= 0 || RowCount <= 0;

    /// <summary>Convenience for the status line — how many clips were copied.</summary>
    public int ClipCount => Entries.Count;

    /// <summary>
    /// Copies <paramref name="selection"/>'s clips off <paramref name="song"/>:
    /// every clip overlapping its bounds, each shortened to the part inside it.
    /// </summary>
    public static ClipboardArea CopyFrom(Song song, TimeSelection selection)
    {
        ArgumentNullException.ThrowIfNull(song);
        if (selection.IsEmpty)
        {
            return Empty;
        }

        var entries = new List<Entry>();
        // Rows past the song's last channel or before its first are dropped, but RowOffset below
        // still counts from selection.FirstRow, so offsets stay relative to the selection and not
        // to the clamped range.
        var lastRow = Math.Min(selection.LastRow, song.Channels.Count - 1);
        var firstRow = Math.Max(0, selection.FirstRow);
        for (var row = firstRow; row <= lastRow; row++)
        {
            foreach (var clip in song.Channels[row].Clips)
            {
                // The clip's tick span is intersected with the selection, so a clip hanging over
                // either edge is copied only in its overlapping part.
                var clipStart = ClipPlacementMath.EffectiveStartTick(clip);
                var clipEnd = ClipPlacementMath.EffectiveEndTick(clip);
                var start = Math.Max(clipStart, selection.StartTick);
                var end = Math.Min(clipEnd, selection.EndTick);
                // Zero overlap, such as a clip ending exactly where the selection starts, yields
                // no entry.
                if (end <= start)
                {
                    continue;
                }

                // Example: clip at ticks 96..480 and selection 192..384 give StartTick 0,
                // LengthTicks 192 and SourceTrimTicks 96.
                entries.Add(new Entry
                {
                    RowOffset = row - selection.FirstRow,
                    StartTick = start - selection.StartTick,
                    LengthTicks = end - start,
                    SourceTrimTicks = start - clipStart,
                    Source = clip,
                });
            }
        }

        // The selection's full size is kept even where no clip reaches, so a paste covers the same
        // empty margins the copy had.
        return new ClipboardArea(selection.LengthTicks, selection.RowCount, entries);
    }

    /// <summary>
    /// Where a paste anchored at (<paramref name="anchorTick"/>,
    /// <paramref name="anchorRow"/>) would cover.
    /// </summary>
    /// <remarks>
    /// Negative anchors are clamped to 0, and the band is trimmed to the last of
    /// <paramref name="channelCount"/> lanes. Returns
    /// <see cref="TimeSelection.None"/> when there is nothing to copy or no lane
    /// to paste into.
    /// </remarks>
    public TimeSelection TargetArea(int anchorTick, int anchorRow, int channelCount)
    {
        if (IsEmpty || channelCount <= 0)
        {
            return TimeSelection.None;
        }

        var firstRow = Math.Max(0, anchorRow);
        // Example: RowCount 3, anchorRow 5 and channelCount 6 give rows 5..5, so only the first
        // copied lane fits.
        var lastRow = Math.Min(firstRow + RowCount - 1, channelCount - 1);
        if (lastRow < firstRow)
        {
            // The anchor lies past the last channel: nothing to paste into.
            return TimeSelection.None;
        }

        // The band always keeps the full copied length; only its start is clamped.
        var startTick = Math.Max(0, anchorTick);
        return TimeSelection.FromDrag(startTick, startTick + LengthTicks, firstRow, lastRow);
    }

    /// <summary>
    /// The clips a paste at (<paramref name="anchorTick"/>,
    /// <paramref name="anchorRow"/>) would lay, each a fresh clone of its source.
    /// </summary>
    /// <remarks>
    /// Rows the song does not have are skipped rather than clamped.
    /// </remarks>
    public IReadOnlyList<(int Row, LoopClip Clip)> PlacementsFor(int anchorTick, int anchorRow, int channelCount)
    {
        if (IsEmpty)
        {
            return Array.Empty<(int Row, LoopClip Clip)>();
        }

        var startTick = Math.Max(0, anchorTick);
        var placements = new List<(int Row, LoopClip Clip)>();
        foreach (var entry in Entries)
        {
            // The row comes from the unclamped anchor, so a negative anchor row drops the leading
            // lanes instead of shifting them down.
            var row = anchorRow + entry.RowOffset;
            if (row < 0 || row >= channelCount)
            {
                continue;
            }

            // Each paste gets its own clone with a new id, so the same area can be pasted any
            // number of times.
            var pasted = LoopClipCopy.CloneWithNewId(entry.Source);
            if (pasted.PatternId.HasValue || pasted.Sample != null)
            {
                // The cut-off left half of the source clip is not part of the
                // range this area copied, so the paste has to start reading the
                // same distance into its own pattern or sample.
                if (entry.SourceTrimTicks > 0)
                {
                    // The trim is applied as a left-edge resize from 0 to SourceTrimTicks at the
                    // clip's tempo ratio, so the paste starts as far into its content as the
                    // copied piece did.
                    pasted.ContentOffsetTicks = ClipPlacementMath.ShiftContentForLeftResize(
                        pasted.ContentOffsetTicks, 0, entry.SourceTrimTicks,
                        ClipPlacementMath.TempoRatio(pasted));
                }
            }

            if (pasted.Sample != null)
            {
                // Only on the cut-off side: a trimmed start drops its fade-in and
                // a trimmed end drops its fade-out.
                if (entry.SourceTrimTicks > 0)
                {
                    pasted.Sample.FadeInTicks = 0;
                }

                // Trim plus copied length falling short of the source's full length means the
                // selection cut off the clip's right end.
                if (entry.SourceTrimTicks + entry.LengthTicks
                    < ClipPlacementMath.EffectiveLengthTicks(entry.Source))
                {
                    pasted.Sample.FadeOutTicks = 0;
                }
            }

            // Example: anchor tick 384 and entry StartTick 96 paste at tick 480.
            var paste = startTick + entry.StartTick;
            var pasteEnd = paste + entry.LengthTicks;
            // Bar and LengthBars are derived from the exact ticks, so the bar fields cover every
            // bar the tick span touches.
            var (bar, bars) = TimeSelectionMath.WholeBarFootprint(paste, pasteEnd);
            pasted.Bar = bar;
            pasted.LengthBars = bars;
            pasted.StartTick = paste;
            pasted.LengthTicks = pasteEnd - paste;
            placements.Add((row, pasted));
        }

        return placements;
    }

    /// <summary>Dump format.</summary>
    public override string ToString() => IsEmpty
        ? "ClipboardArea(empty)"
        : $"ClipboardArea({LengthTicks} ticks, {RowCount} rows, {ClipCount} clips)";
}
