/*
 * Records an undoable solo change for one channel, which is looked up by id on each call.
 */
using System;

namespace Selbevex.Core;

/// <summary>Flip a channel's solo.</summary>
public sealed class SetChannelSoloEdit : IEdit
{
    public SetChannelSoloEdit(Guid channelId, bool oldSolo, bool newSolo)
    {
        ChannelId = channelId;
        OldSolo = oldSolo;
        NewSolo = newSolo;
    }

    public Guid ChannelId { get; }
    public bool OldSolo { get; }
    public bool NewSolo { get; }

    public string Description => NewSolo ? "solo channel" : "unsolo channel";

    /// <summary>
    /// Both directions write a stored value rather than flipping the current one, so repeating
    /// Apply is harmless. Description is chosen from the new value.
    /// </summary>
    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).IsSolo = NewSolo;
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).IsSolo = OldSolo;
}
