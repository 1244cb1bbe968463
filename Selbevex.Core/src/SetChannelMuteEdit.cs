/*
 * Records an undoable mute change for one channel, which is looked up by id on each call.
 */
using System;

namespace Selbevex.Core;

/// <summary>Flip a channel's mute.</summary>
public sealed class SetChannelMuteEdit : IEdit
{
    public SetChannelMuteEdit(Guid channelId, bool oldMuted, bool newMuted)
    {
        ChannelId = channelId;
        OldMuted = oldMuted;
        NewMuted = newMuted;
    }

    public Guid ChannelId { get; }
    public bool OldMuted { get; }
    public bool NewMuted { get; }

    public string Description => NewMuted ? "mute channel" : "unmute channel";

    /// <summary>
    /// Both directions assign a stored value rather than toggling, so applying twice leaves the
    /// same state. Description follows the new value.
    /// </summary>
    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).IsMuted = NewMuted;
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).IsMuted = OldMuted;
}
