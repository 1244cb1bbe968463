/*
 * Records an undoable change to one chain device's mix. The device is found by channel id and then
 * device id on each call, and both directions write an absolute value.
 */
using System;

namespace Selbevex.Core;

/// <summary>Change a chain device's mix.</summary>
public sealed class SetChainDeviceMixEdit : IEdit
{
    public SetChainDeviceMixEdit(Guid channelId, Guid deviceId, float oldMix, float newMix)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
        OldMix = oldMix;
        NewMix = newMix;
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }
    public float OldMix { get; }
    /// <summary>
    /// Settable only so that TryCoalesceWith can advance it.
    /// </summary>
    public float NewMix { get; private set; }

    public string Description => "set device mix";

    public void Apply(Song song)
    {
        var ch = EditTargets.RequireChannel(song, ChannelId);
        EditTargets.RequireDevice(ch, DeviceId).Mix = NewMix;
    }

    public void Revert(Song song)
    {
        var ch = EditTargets.RequireChannel(song, ChannelId);
        EditTargets.RequireDevice(ch, DeviceId).Mix = OldMix;
    }

    /// <summary>
    /// Folds a later mix edit on the same channel and device into this one. OldMix is kept and
    /// NewMix is replaced, so 0.2→0.5 followed by 0.5→0.8 becomes a single 0.2→0.8 step.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is SetChainDeviceMixEdit s && s.ChannelId == ChannelId && s.DeviceId == DeviceId)
        {
            NewMix = s.NewMix;
            return true;
        }
        return false;
    }
}
