/*
 * Records a loop clip's length and tempo ratio before and after a resize, so Apply writes the new
 * values and Revert writes the old ones onto the clip, which is found through its channel.
 */
using System.Text.Json.Serialization;

namespace Selbevex.Core;

/// <summary>
/// Change a loop clip's length (bars and ticks) and, optionally, its per-clip tempo ratio after
/// creation. A null tempo ratio leaves the clip's current ratio unchanged.
/// </summary>
public sealed class ResizeClipEdit : IEdit
{
    /// <summary>
    /// Ticks default to -1 and tempo ratios to null when omitted, and Set writes the tick value as
    /// given, so a defaulted -1 lands on the clip unchanged.
    /// </summary>
    public ResizeClipEdit(
        Guid clipId, Guid channelId,
        int fromLengthBars, int toLengthBars,
        int fromLengthTicks = -1, int toLengthTicks = -1,
        double? fromTempoRatio = null, double? toTempoRatio = null)
    {
        ClipId = clipId;
        ChannelId = channelId;
        FromLengthBars = fromLengthBars;
        FromLengthTicks = fromLengthTicks;
        ToLengthBars = toLengthBars;
        ToLengthTicks = toLengthTicks;
        FromTempoRatio = fromTempoRatio;
        ToTempoRatio = toTempoRatio;
    }

    public Guid ClipId { get; }
    public Guid ChannelId { get; }
    public int FromLengthBars { get; }
    public int FromLengthTicks { get; }
    public int ToLengthBars { get; }
    public int ToLengthTicks { get; }
    public double? FromTempoRatio { get; }
    public double? ToTempoRatio { get; }

    public string Description => "resize clip";

    public void Apply(Song song) => Set(song, ToLengthBars, ToLengthTicks, ToTempoRatio);
    public void Revert(Song song) => Set(song, FromLengthBars, FromLengthTicks, FromTempoRatio);

    private void Set(Song song, int lengthBars, int lengthTicks, double? tempoRatio)
    {
        var clip = EditTargets.RequireClip(EditTargets.RequireChannel(song, ChannelId), ClipId);
        clip.LengthBars = lengthBars;
        clip.LengthTicks = lengthTicks;
        // Because a null ratio skips this write, a resize with fromTempoRatio null and
        // toTempoRatio 1.5 leaves the clip at 1.5 after Revert.
        if (tempoRatio != null) clip.TempoRatio = tempoRatio.Value;
    }
}
