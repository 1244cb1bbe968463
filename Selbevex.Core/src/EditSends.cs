/*
 * Undoable edits for a channel's aux sends and its return flag, each an IEdit whose Apply and
 * Revert look up their targets by Guid on every call and throw InvalidOperationException when a
 * channel or send is missing. AddSendEdit.RequireSend is the shared send lookup that the remove,
 * level and pre-fader edits go through. RemoveSendEdit, SetSendPreFaderEdit and
 * SetChannelReturnEdit record prior state inside Apply, so Revert depends on Apply having run
 * first. Of these edits, only the level edit merges with a following edit.
 */
namespace Selbevex.Core;

/// <summary>Add a post-fader aux send from a source channel to a destination channel.</summary>
public sealed class AddSendEdit : IEdit
{
    public AddSendEdit(Guid channelId, ChannelSend send)
    {
        ArgumentNullException.ThrowIfNull(send);
        ChannelId = channelId;
        Send = send;
    }

    public Guid ChannelId { get; }
    public ChannelSend Send { get; }
    public string Description => "add send";

    public void Apply(Song song)
    {
        var channel = EditTargets.RequireChannel(song, ChannelId);
        // The cycle check runs before anything is added, so a rejected send leaves the channel
        // untouched. It runs on every Apply, redo included.
        if (SendMath.WouldCycle(song, ChannelId, Send.TargetChannelId))
            throw new InvalidOperationException("That send would feed the channel back into itself.");
        // The edit's own ChannelSend instance is added, so Revert can later find it again by its
        // Id.
        channel.Sends.Add(Send);
    }

    public void Revert(Song song)
    {
        var channel = EditTargets.RequireChannel(song, ChannelId);
        channel.Sends.Remove(RequireSend(song, ChannelId, Send.Id));
    }

    public bool TryCoalesceWith(IEdit next) => false;

    /// <summary>
    /// Returns the first send on the channel with a matching Id. It throws if the channel or the
    /// send is absent.
    /// </summary>
    internal static ChannelSend RequireSend(Song song, Guid channelId, Guid sendId)
    {
        foreach (var send in EditTargets.RequireChannel(song, channelId).Sends)
            if (send.Id == sendId) return send;
        throw new InvalidOperationException($"Edit target send {sendId} not found on channel {channelId}.");
    }
}

/// <summary>
/// Remove a send. A level automation lane driving that send (one whose
/// <see cref="AutomationLane.ModuleInstanceId"/> borrowed the send ID per the
/// documented send-level-automation offset) is removed alongside it and
/// restored -- at its original index -- when this is reverted, so undo is
/// exact. Other automation lanes that merely happen to target this channel
/// belong to its device chain's parameters and are left alone.
/// </summary>
public sealed class RemoveSendEdit : IEdit
{
    private int sendIndex;
    private ChannelSend? send;
    private readonly List<(int index, AutomationLane lane)> lanes = [];

    public RemoveSendEdit(Guid channelId, Guid sendId)
    {
        ChannelId = channelId;
        SendId = sendId;
    }

    public Guid ChannelId { get; }
    public Guid SendId { get; }
    public string Description => "remove send";

    public void Apply(Song song)
    {
        var channel = EditTargets.RequireChannel(song, ChannelId);
        send = AddSendEdit.RequireSend(song, ChannelId, SendId);
        // The index is kept so that Revert puts the send back in its old slot in the list.
        sendIndex = channel.Sends.IndexOf(send);
        channel.Sends.RemoveAt(sendIndex);
        // Cleared so that a redo does not pile up lanes recorded by an earlier Apply.
        lanes.Clear();
        // Walking backwards means each RemoveAt never shifts lanes that have not been visited yet,
        // so every recorded index is the lane's position in the unmodified list. For example,
        // matches at 3 and then 1 are recorded in that order, and the Reverse below turns them
        // into ascending order, 1 then 3.
        for (var i = channel.AutomationLanes.Count - 1; i >= 0; i--)
        {
            var lane = channel.AutomationLanes[i];
            if (SendMath.IsLevelLane(lane) && lane.ModuleInstanceId == SendId)
            {
                lanes.Add((i, lane));
                channel.AutomationLanes.RemoveAt(i);
            }
        }
        lanes.Reverse();
    }

    public void Revert(Song song)
    {
        var channel = EditTargets.RequireChannel(song, ChannelId);
        // The index is clamped, so if the list has shrunk since removal the send is appended at
        // the end instead of throwing.
        channel.Sends.Insert(Math.Min(sendIndex, channel.Sends.Count), send!);
        // Re-insert ascending so each lands at its original, now-free index.
        foreach (var (index, lane) in lanes)
        {
            channel.AutomationLanes.Insert(Math.Min(index, channel.AutomationLanes.Count), lane);
        }
    }

    public bool TryCoalesceWith(IEdit next) => false;
}

/// <summary>Linear gain change for one send (0..2). Streaming slider changes coalesce; undo/redo are exact.</summary>
public sealed class SetSendLevelEdit : IEdit
{
    public SetSendLevelEdit(Guid channelId, Guid sendId, float oldLevel, float newLevel)
    {
        ChannelId = channelId;
        SendId = sendId;
        OldLevel = oldLevel;
        NewLevel = newLevel;
    }

    public Guid ChannelId { get; }
    public Guid SendId { get; }
    public float OldLevel { get; }
    public float NewLevel { get; private set; }
    public string Description => "set send level";

    /// <summary>
    /// Only Apply clamps the level. For example, a NewLevel of 2.5 is stored as 2. Revert writes
    /// OldLevel back as given.
    /// </summary>
    public void Apply(Song song) => AddSendEdit.RequireSend(song, ChannelId, SendId).Level = Math.Clamp(NewLevel, 0f, 2f);

    public void Revert(Song song) => AddSendEdit.RequireSend(song, ChannelId, SendId).Level = OldLevel;

    public bool TryCoalesceWith(IEdit next)
    {
        // A merge keeps this edit's OldLevel and takes the later target. So slider steps
        // 0.5→0.8→1.1 become one edit that undoes straight to 0.5.
        if (next is SetSendLevelEdit n && n.ChannelId == ChannelId && n.SendId == SendId)
        {
            NewLevel = n.NewLevel;
            return true;
        }
        return false;
    }
}

public sealed class SetSendPreFaderEdit : IEdit
{
    private bool was;
    public SetSendPreFaderEdit(Guid channelId, Guid sendId, bool preFader) { ChannelId = channelId; SendId = sendId; PreFader = preFader; }
    public Guid ChannelId { get; }
    public Guid SendId { get; }
    public bool PreFader { get; }
    public string Description => PreFader ? "make send pre-fader" : "make send post-fader";
    /// <summary>
    /// The previous value is re-read on each Apply, so Revert restores whatever held at the most
    /// recent Apply.
    /// </summary>
    public void Apply(Song song) { var s = AddSendEdit.RequireSend(song, ChannelId, SendId); was = s.PreFader; s.PreFader = PreFader; }
    public void Revert(Song song) => AddSendEdit.RequireSend(song, ChannelId, SendId).PreFader = was;
    public bool TryCoalesceWith(IEdit next) => false;
}

public sealed class SetChannelReturnEdit : IEdit
{
    private bool was;
    public SetChannelReturnEdit(Guid channelId, bool isReturn) { ChannelId = channelId; IsReturn = isReturn; }
    public Guid ChannelId { get; }
    public bool IsReturn { get; }
    public string Description => IsReturn ? "make return channel" : "make ordinary channel";
    /// <summary>
    /// The master check comes before anything is captured or written, so a rejected call leaves the
    /// channel unchanged.
    /// </summary>
    public void Apply(Song song) { var c = EditTargets.RequireChannel(song, ChannelId); if (c.IsMaster) throw new InvalidOperationException("The master channel cannot be a return."); was = c.IsReturn; c.IsReturn = IsReturn; }
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).IsReturn = was;
    public bool TryCoalesceWith(IEdit next) => false;
}
