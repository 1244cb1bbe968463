/*
 * Records an undoable change to one chain device's MaxVoices. The device is found by channel id
 * and then device id on each Apply or Revert, and both directions write an absolute value.
 */
using System;

namespace Selbevex.Core;

/// <summary>Change a chain device's MaxVoices.</summary>
public sealed class SetChainDeviceMaxVoicesEdit : IEdit
{
    public SetChainDeviceMaxVoicesEdit(Guid channelId, Guid deviceId, int oldMaxVoices, int newMaxVoices)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
        OldMaxVoices = oldMaxVoices;
        NewMaxVoices = newMaxVoices;
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }
    public int OldMaxVoices { get; }
    /// <summary>
    /// Settable only so that TryCoalesceWith can move the target value forward.
    /// </summary>
    public int NewMaxVoices { get; private set; }

    public string Description => "set device voices";

    public void Apply(Song song)
    {
        var ch = EditTargets.RequireChannel(song, ChannelId);
        EditTargets.RequireDevice(ch, DeviceId).MaxVoices = NewMaxVoices;
    }

    public void Revert(Song song)
    {
        var ch = EditTargets.RequireChannel(song, ChannelId);
        EditTargets.RequireDevice(ch, DeviceId).MaxVoices = OldMaxVoices;
    }

    /// <summary>
    /// Merges a following edit for the same channel and device. This edit keeps OldMaxVoices and
    /// takes the next edit's new value, so 8→12 followed by 12→16 becomes 8→16, and one Revert
    /// returns to 8.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is SetChainDeviceMaxVoicesEdit s && s.ChannelId == ChannelId && s.DeviceId == DeviceId)
        {
            NewMaxVoices = s.NewMaxVoices;
            return true;
        }
        return false;
    }
}
