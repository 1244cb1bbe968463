/*
 * Records an undoable change to one channel's MixerVolume, which is written as an absolute value
 * on Apply and Revert.
 */
using System;

namespace Selbevex.Core;

/// <summary>Change a channel's Mixer volume.</summary>
public sealed class SetChannelVolumeEdit : IEdit
{
    public SetChannelVolumeEdit(Guid channelId, float oldVolume, float newVolume)
    {
        ChannelId = channelId;
        OldVolume = oldVolume;
        NewVolume = newVolume;
    }

    public Guid ChannelId { get; }
    public float OldVolume { get; }
    /// <summary>
    /// Settable only so that TryCoalesceWith can advance it.
    /// </summary>
    public float NewVolume { get; private set; }

    public string Description => "set channel volume";

    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).MixerVolume = NewVolume;
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).MixerVolume = OldVolume;

    /// <summary>
    /// Merges a later volume edit for the same channel. OldVolume stays and NewVolume is replaced,
    /// so 0.5→0.6 followed by 0.6→0.7 becomes 0.5→0.7, and one Revert restores 0.5.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is SetChannelVolumeEdit s && s.ChannelId == ChannelId)
        {
            NewVolume = s.NewVolume;
            return true;
        }
        return false;
    }
}
