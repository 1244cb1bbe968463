/*
 * Records an undoable change to one channel's ARGB colour. The channel is looked up by id on each
 * Apply and Revert, and the stored value is assigned.
 */
using System;

namespace Selbevex.Core;

/// <summary>Change a channel's display colour (ARGB) as an undoable song edit.</summary>
public sealed class SetChannelColorEdit : IEdit
{
    public SetChannelColorEdit(Guid channelId, uint oldColorArgb, uint newColorArgb)
    {
        ChannelId = channelId;
        OldColorArgb = oldColorArgb;
        NewColorArgb = newColorArgb;
    }

    public Guid ChannelId { get; }
    public uint OldColorArgb { get; }
    /// <summary>
    /// Settable only so that TryCoalesceWith can advance it.
    /// </summary>
    public uint NewColorArgb { get; private set; }

    public string Description => "set channel colour";

    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).ColorArgb = NewColorArgb;
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).ColorArgb = OldColorArgb;

    /// <summary>
    /// Merges a following colour edit on the same channel. The original old colour is kept and the
    /// latest new colour is taken, so A→B followed by B→C undoes straight back to A.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is SetChannelColorEdit s && s.ChannelId == ChannelId)
        {
            NewColorArgb = s.NewColorArgb;
            return true;
        }
        return false;
    }
}
