using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// Severs every instance of one pattern from a channel, in one Ctrl+Z step, keeping
/// nothing — the pool-honouring "Delete (from arrangement)", and the inverse used to fold
/// a pattern's placements back when its pass ends. Clips reference patterns, so removing
/// an instance removes nothing from the pool; one step per single instance is what
/// Unity's select-instances-by-usage lets you undo after, which is why this is one edit.
/// Revert restores the instances to their original slots — counting up, where an insert
/// shifts what a later index held — so pairing survives the batch.
/// </summary>
public sealed class RemovePatternInstancesEdit : IEdit
{
    private readonly List<(LoopClip Clip, int Index)> removed = new List<(LoopClip Clip, int Index)>();

    /// <inheritdoc />
    public RemovePatternInstancesEdit(Guid channelId, Guid patternId)
    {
        ChannelId = channelId;
        PatternId = patternId;
    }

    /// <summary>The owning channel.</summary>
    public Guid ChannelId { get; }

    /// <summary>The pattern whose instances are removed.</summary>
    public Guid PatternId { get; }

    /// <inheritdoc />
    public string Description => "remove pattern instances";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // Cleared so a redo records only the clips removed in this Apply.
        removed.Clear();
        // Walking down keeps earlier indices valid while removing. The list is then reversed so
        // Revert inserts in ascending order: each stored index was taken after the higher ones
        // were gone, so inserting low to high rebuilds the original. Example: clips at 1 and 3 are
        // stored as (3),(1), reversed to (1),(3); inserting 1 then 3 lands both back.
        for (int i = channel.Clips.Count - 1; i >= 0; i--)
        {
            if (channel.Clips[i].PatternId == PatternId)
            {
                removed.Add((channel.Clips[i], i));
                channel.Clips.RemoveAt(i);
            }
        }
        removed.Reverse();
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        foreach ((LoopClip clip, int index) in removed)
        {
            channel.Clips.Insert(index, clip);
        }
        removed.Clear();
    }
}
