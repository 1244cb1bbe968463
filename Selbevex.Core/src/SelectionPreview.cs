namespace Selbevex.Core;

/// <summary>
/// Plays a slice of one channel — the one holding the device made from the selected source — soloed,
/// positioned as it sits in the song, for comparing.
/// </summary>
public static class SelectionPreview
{
    /// <summary>The longest slice that is played whole. Above it, only the first this-many seconds are
    /// played.</summary>
    public const int MaxSeconds = 60;

    public const double TailSeconds = 4;

    public static SelectionPreviewSource Match(Song song, Guid? selectedChannelId, TimeSelection selection,
        Guid definitionId, int sampleRate)
    {
        // Null means there is nothing to preview: no song, no selected channel, or an empty
        // selection.
        if (song is null || selectedChannelId is not Guid channelId || selection.IsEmpty)
        {
            return null;
        }
        var channel = song.Channels.Find(c => c.Id == channelId);
        // The master channel is never previewed.
        if (channel is null || channel.IsMaster)
        {
            return null;
        }
        // A null here means the selected source made no device on this channel.
        var device = channel.Chain.Find(d => d.SourceDefinitionId == definitionId);
        if (device is null)
        {
            return null;
        }
        // The value here is seconds per tick, not per bar; BarRange counts 192 ticks to a bar. If
        // BarFrames gives 96000 at 48000 Hz, a tick lasts about 0.0104 s.
        var bar = Math.Max(1, SongTiming.BarFrames(song, sampleRate)) / 192d / sampleRate;
        // The most ticks that fit in MaxSeconds, at least one. With a tick of about 0.0104 s that
        // is 5760 ticks, or 30 bars.
        var wanted = Math.Max(1, (int)Math.Floor(MaxSeconds / bar));
        var start = selection.StartTick;
        // Only the played end is clamped. The selection's own EndTick is still passed along, and
        // the duration is the played ticks times seconds per tick.
        var end = Math.Min(selection.EndTick, start + wanted);
        return new SelectionPreviewSource(channel.Id, ChannelName(channel), device.Id,
            device.Kind == ChainDeviceKind.Effect,
            start, end, selection.EndTick, (end - start) * bar);
    }

    /// <summary>Solo this channel, unmute it and the folders above it, and cut every channel's clips to the
    /// slice. The other channels stay in the song, silenced by the solo.</summary>
    public static void Prepare(Song copy, SelectionPreviewSource source)
    {
        ArgumentNullException.ThrowIfNull(copy);
        ArgumentNullException.ThrowIfNull(source);
        var channel = copy.Channels.Find(c => c.Id == source.ChannelId)
            ?? throw new ArgumentException("That channel is not in this song.", nameof(source));
        // Every other solo is cleared first, so this channel is the only one soloed.
        foreach (var other in copy.Channels)
        {
            other.IsSolo = false;
        }
        channel.IsSolo = true;
        // The seen set ends the walk if ParentId links ever loop back on themselves.
        var seen = new HashSet<Guid>();
        for (var up = channel; up is not null && seen.Add(up.Id); up = up.ParentId is { } parent
            ? copy.Channels.Find(c => c.Id == parent) : null)
        {
            up.IsMuted = false;
        }
        // Every channel is cut, not only the soloed one.
        foreach (var other in copy.Channels)
        {
            CutClips(other, source.StartTick, source.EndTick);
        }
    }

    /// <summary>Removes the clips that lie wholly outside the window, and shortens those that run past its
    /// end so that they stop where it does.</summary>
    public static void CutClips(Channel channel, int startTick, int endTick)
    {
        ArgumentNullException.ThrowIfNull(channel);
        // A clip that only touches the window's edge counts as outside. One ending exactly at
        // startTick goes, and so does one starting exactly at endTick.
        channel.Clips.RemoveAll(clip => ClipPlacementMath.EffectiveStartTick(clip) >= endTick
            || ClipPlacementMath.EffectiveEndTick(clip) <= startTick);
        foreach (var clip in channel.Clips)
        {
            var start = ClipPlacementMath.EffectiveStartTick(clip);
            // Only the end is trimmed. A clip that starts before startTick keeps its start.
            if (ClipPlacementMath.EffectiveEndTick(clip) > endTick)
            {
                var bars = TimeSelectionMath.WholeBarFootprint(start, endTick).Item2;
                var ticks = Math.Max(1, endTick - start);
                clip.LengthBars = bars;
                // -1 is stored only when both start and length fall on whole 192-tick bars. A
                // start of 384 with end 960 gives -1; a start of 400 gives 560.
                clip.LengthTicks = ticks % 192 == 0 && start % 192 == 0
                    ? -1 : ticks;
            }
        }
    }

    /// <summary>What is playing, worded for the status line — the sound, and where it came from.</summary>
    public static string Describe(SelectionPreviewSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return BarRange(source) + " of your song, " + source.ChannelName + " soloed, as it sounds in your song";
    }

    public static string BarRange(SelectionPreviewSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var first = source.StartTick / 192;
        // The end is exclusive, so last is ceil(EndTick / 192) - 1. Ticks 384 to 960 give "bars
        // 2-4", and ending at 970 gives "bars 2-5". Max keeps last from falling below first.
        var last = Math.Max(first, (source.EndTick + 192 - 1) / 192 - 1);
        return first == last ? "bar " + first : "bars " + first + "-" + last;
    }

    /// <summary>
    /// CustomName wins, then Name, then "the channel" when both are blank.
    /// </summary>
    private static string ChannelName(Channel channel) =>
        string.IsNullOrWhiteSpace(channel.CustomName)
            ? string.IsNullOrWhiteSpace(channel.Name) ? "the channel" : channel.Name
            : channel.CustomName;
}
