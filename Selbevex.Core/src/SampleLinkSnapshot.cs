namespace Selbevex.Core;

/// <summary>
/// Owns the one value-level snapshot contract for definition-linked sample edits. Undo can affect
/// several lanes and a persistent definition, so reference capture is deliberately not a history
/// snapshot.
/// </summary>
internal sealed class SampleLinkSnapshot
{
    private readonly Guid? definitionId;
    private readonly SampleClipSource definitionBefore;
    private readonly List<(Guid ChannelId, Guid ClipId, SampleClipSource Source)> clips = [];

    private SampleLinkSnapshot(Guid? definitionId, SampleClipSource definitionBefore)
    {
        this.definitionId = definitionId;
        this.definitionBefore = definitionBefore;
    }

    public IEnumerable<(Guid ChannelId, Guid ClipId)> Clips =>
        clips.Select(clip => (clip.ChannelId, clip.ClipId));

    public Guid? DefinitionId => definitionId;

    public static SampleLinkSnapshot Take(Song song, Channel channel, LoopClip target)
    {
        var definition = target.Sample is null
            ? null
            : SampleClipLinks.Find(song, target.SampleDefinitionId);
        // The definition's spec is cloned so that later edits to the live definition cannot change
        // what Restore puts back.
        SampleLinkSnapshot snapshot = new(definition?.Id, definition?.Source.Clone());
        // The addressed clip is always recorded first, even when it is not a sample clip. Its
        // source is then null.
        snapshot.clips.Add((channel.Id, target.Id, target.Sample?.Clone()));
        if (definition is not null)
        {
            foreach (var (siblingChannel, sibling) in SampleClipLinks.InstancesOf(song, definition.Id))
            {
                // InstancesOf includes the addressed clip, which is already recorded.
                if (ReferenceEquals(sibling, target)) continue;
                snapshot.clips.Add((
                    siblingChannel.Id,
                    sibling.Id,
                    sibling.Sample?.Clone()));
            }
        }

        return snapshot;
    }

    /// <param name="target">The spec the user's command produced for the addressed clip. The
    /// addressed clip gets a copy of it. Its siblings get its shared part, with their own fades
    /// kept.</param>
    public void Apply(Song song, Guid targetClipId, SampleClipSource target)
    {
        var definition = SampleClipLinks.Find(song, definitionId);
        // When the definition no longer exists, nothing is assigned.
        definition?.Source = SampleClipLinks.SharedOf(target);
        foreach (var (channelId, clipId, source) in clips)
        {
            var clip = FindClip(song, channelId, clipId);
            if (clip is null) continue;

            // If the definition is gone, siblings take the target's shared part directly, so they
            // still match the addressed clip.
            clip.Sample = clipId == targetClipId
                ? target.Clone()
                : SampleClipLinks.Resolve(
                    definition?.Source ?? SampleClipLinks.SharedOf(target),
                    clip.Sample);
        }
    }

    public void Restore(Song song)
    {
        var definition = SampleClipLinks.Find(song, definitionId);
        if (definition is not null && definitionBefore is not null)
            definition.Source = definitionBefore.Clone();
        foreach (var (channelId, clipId, source) in clips)
        {
            var clip = FindClip(song, channelId, clipId);
            // A null recorded source turns the clip back into a non-sample clip. Clips deleted
            // since the snapshot are skipped.
            if (clip is not null) clip.Sample = source?.Clone();
        }
    }

    /// <summary>
    /// Clips are found by id rather than reference, so a snapshot still applies after its lanes or
    /// clips are replaced by equal-id copies.
    /// </summary>
    private static LoopClip FindClip(Song song, Guid channelId, Guid clipId)
    {
        var channel = song.Channels.Find(candidate => candidate.Id == channelId);
        return channel?.Clips.Find(candidate => candidate.Id == clipId);
    }
}
