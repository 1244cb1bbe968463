/*
 * Records an undoable change to one clip's start position and length as a full before-and-after
 * snapshot. Apply writes the "to" values and Revert writes the "from" values, both through Set.
 * Set looks up the channel and then the clip inside it on every call, rather than holding a
 * reference to either. Bar, start tick and both lengths are written on each call, while slice,
 * content offset and tempo ratio are written only when supplied.
 */
using System;

namespace Selbevex.Core;

/// <summary>
/// Undoable start/length resize for song clips. Captures pre/post
/// values so Undo restores <c>Bar</c>, length and (when provided) slice,
/// content offset and tempo ratio.
/// </summary>
public sealed class ResizeClipStartEdit : IEdit
{
    /// <summary>
    /// Tick arguments default to -1 and the three optional pairs default to null. Each from/to pair
    /// is independent, so a caller can supply a value on one side only.
    /// </summary>
    public ResizeClipStartEdit(
        Guid clipId,
        Guid channelId,
        int fromBar,
        int fromLengthBars,
        int toBar,
        int toLengthBars,
        int fromStartTick = -1,
        int fromLengthTicks = -1,
        int toStartTick = -1,
        int toLengthTicks = -1,
        int? fromSlice = null,
        int? toSlice = null,
        int? fromContentOffsetTicks = null,
        int? toContentOffsetTicks = null,
        double? fromTempoRatio = null,
        double? toTempoRatio = null)
    {
        ClipId = clipId;
        ChannelId = channelId;
        FromBar = fromBar;
        FromStartTick = fromStartTick;
        FromLengthBars = fromLengthBars;
        FromLengthTicks = fromLengthTicks;
        FromSlice = fromSlice;
        FromContentOffsetTicks = fromContentOffsetTicks;
        ToBar = toBar;
        ToStartTick = toStartTick;
        ToLengthBars = toLengthBars;
        ToLengthTicks = toLengthTicks;
        ToSlice = toSlice;
        ToContentOffsetTicks = toContentOffsetTicks;
        FromTempoRatio = fromTempoRatio;
        ToTempoRatio = toTempoRatio;
    }

    public Guid ClipId { get; }
    public Guid ChannelId { get; }
    public int FromBar { get; }
    public int FromStartTick { get; }
    public int FromLengthBars { get; }
    public int FromLengthTicks { get; }
    public int? FromSlice { get; }
    public int? FromContentOffsetTicks { get; }
    public int ToBar { get; }
    public int ToStartTick { get; }
    public int ToLengthBars { get; }
    public int ToLengthTicks { get; }
    public int? ToSlice { get; }
    public int? ToContentOffsetTicks { get; }
    public double? FromTempoRatio { get; }
    public double? ToTempoRatio { get; }

    public string Description => "resize clip start";

    public void Apply(Song song) => Set(song, ToBar, ToStartTick, ToLengthBars, ToLengthTicks, ToSlice, ToContentOffsetTicks, ToTempoRatio);
    public void Revert(Song song) => Set(song, FromBar, FromStartTick, FromLengthBars, FromLengthTicks, FromSlice, FromContentOffsetTicks, FromTempoRatio);

    private void Set(
        Song song,
        int bar,
        int startTick,
        int lengthBars,
        int lengthTicks,
        int? slice,
        int? contentOffsetTicks,
        double? tempoRatio)
    {
        var ch = EditTargets.RequireChannel(song, ChannelId);
        var clip = EditTargets.RequireClip(ch, ClipId);
        clip.Bar = bar;
        // Start tick and length ticks are assigned on every call, so a -1 default is stored on the
        // clip as it is.
        clip.StartTick = startTick;
        clip.LengthBars = lengthBars;
        clip.LengthTicks = lengthTicks;
        // A null here leaves the clip's current value in place. For example, fromSlice null with
        // toSlice 3 makes Apply set Slice to 3 and Revert keep it at 3, so undo restores the slice
        // only when both sides were captured.
        if (slice.HasValue)
            clip.Slice = slice.Value;
        if (contentOffsetTicks.HasValue)
            clip.ContentOffsetTicks = contentOffsetTicks.Value;
        if (tempoRatio.HasValue)
            clip.TempoRatio = tempoRatio.Value;
    }
}
