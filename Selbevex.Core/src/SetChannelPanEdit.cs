/*
 * Records an undoable change to one channel's mixer pan, which is looked up by id on each Apply
 * and Revert.
 */
using System;

namespace Selbevex.Core;

/// <summary>Change a channel's Mixer pan.</summary>
public sealed class SetChannelPanEdit : IEdit
{
    public SetChannelPanEdit(Guid channelId, float oldPan, float newPan)
    {
        ChannelId = channelId;
        OldPan = oldPan;
        NewPan = newPan;
    }

    public Guid ChannelId { get; }
    public float OldPan { get; }
    /// <summary>
    /// Settable only so that merging can advance it.
    /// </summary>
    public float NewPan { get; private set; }

    public string Description => "set channel pan";

    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).Pan = NewPan;
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).Pan = OldPan;

    /// <summary>
    /// Folds a following pan edit on the same channel into this one. -0.5→0 followed by 0→0.5
    /// becomes -0.5→0.5, so one undo returns to -0.5.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is SetChannelPanEdit s && s.ChannelId == ChannelId)
        {
            NewPan = s.NewPan;
            return true;
        }
        return false;
    }
}
