namespace Selbevex.Core;

/// <summary>
/// Place a pattern as a clip on a channel's timeline: adds the Pattern to the
/// song-wide table, appends its LoopClip to the channel and files the pattern
/// in the channel's pattern bank. Revert removes both by id and unfiles the pattern.
/// </summary>
public sealed class AddPatternClipEdit : IEdit
{
    public AddPatternClipEdit(Guid channelId, Pattern pattern, LoopClip clip)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(clip);
        // Apply files the pattern by Clip.PatternId, so a mismatch would leave the channel's bank
        // pointing at a pattern the song never received.
        if (clip.PatternId != pattern.Id)
            throw new ArgumentException("Clip must reference the pattern it is placed with.", nameof(clip));
        ChannelId = channelId;
        Pattern = pattern;
        Clip = clip;
    }

    public Guid ChannelId { get; }
    public Pattern Pattern { get; }
    public LoopClip Clip { get; }
    public string Description => "add pattern clip";

    public void Apply(Song song)
    {
        // The pattern is added before the channel lookup. If the channel is missing, the song
        // keeps the pattern even though the edit threw.
        song.Patterns.Add(Pattern);
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        channel.Clips.Add(Clip);
        // Only clips that carry a pattern id are filed.
        if (Clip.PatternId is { } pid) PatternBank.File(channel, pid, null);
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // Clip and pattern are removed by Id, so each lookup throws if it was already removed
        // elsewhere.
        channel.Clips.Remove(EditTargets.RequireClip(channel, Clip.Id));
        song.Patterns.Remove(EditTargets.RequirePattern(song, Pattern.Id));
        PatternBank.Unfile(channel, Pattern.Id);
    }
}
