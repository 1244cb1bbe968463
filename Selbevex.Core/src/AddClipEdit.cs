namespace Selbevex.Core;

/// <summary>
/// Add a clip to a channel's timeline; the inverse of <see cref="DeleteClipEdit"/>. Revert
/// removes it by id.
/// </summary>
public sealed class AddClipEdit : IEdit
{
    public AddClipEdit(Guid channelId, LoopClip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        ChannelId = channelId;
        Clip = clip;
    }

    public Guid ChannelId { get; }
    public LoopClip Clip { get; }
    public string Description => "add clip";

    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).Clips.Add(Clip);

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        channel.Clips.Remove(EditTargets.RequireClip(channel, Clip.Id));
    }
}
