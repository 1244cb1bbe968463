namespace Selbevex.Core;

/// Delete a clip. It is removed from its channel's clip list; revert puts it back at its
/// original position so the order of the clips is untouched. The removed clip is exposed once
/// the edit has been applied.
public sealed class DeleteClipEdit : IEdit
{
    private LoopClip? removed;
    private int removedIndex;

    public DeleteClipEdit(Guid clipId, Guid channelId)
    {
        ClipId = clipId;
        ChannelId = channelId;
    }

    public Guid ClipId { get; }
    public Guid ChannelId { get; }

    public LoopClip? Removed => removed;

    public string Description => "delete clip";

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        LoopClip clip = EditTargets.RequireClip(channel, ClipId);
        removed = clip;
        // The index is taken before removal so that Revert can put the clip back in place. Revert
        // clamps it with Math.Min in case the list has shrunk since.
        removedIndex = channel.Clips.IndexOf(clip);
        channel.Clips.RemoveAt(removedIndex);
    }

    public void Revert(Song song)
    {
        if (removed is null)
        {
            throw new InvalidOperationException("DeleteClipEdit reverted before it was applied.");
        }
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        channel.Clips.Insert(Math.Min(removedIndex, channel.Clips.Count), removed);
    }
}
