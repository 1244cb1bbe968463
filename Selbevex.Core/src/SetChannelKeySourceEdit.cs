/*
 * Records an undoable change of the channel a channel takes its key source from. Old and new ids
 * are nullable, so either side may be none.
 */
using System;

namespace Selbevex.Core;

/// <summary>
/// Set a channel's key source channel (<see cref="Channel.KeySourceChannelId"/>).
/// <paramref name="newKeySourceChannelId"/> null → clear.
/// </summary>
public sealed class SetChannelKeySourceEdit : IEdit
{
    public SetChannelKeySourceEdit(Guid channelId, Guid? oldKeySourceChannelId, Guid? newKeySourceChannelId)
    {
        ChannelId = channelId;
        OldKeySourceChannelId = oldKeySourceChannelId;
        NewKeySourceChannelId = newKeySourceChannelId;
    }

    public Guid ChannelId { get; }
    public Guid? OldKeySourceChannelId { get; }
    public Guid? NewKeySourceChannelId { get; }

    public string Description => "set channel key source";

    /// <summary>
    /// Null is assigned directly, so Apply with a null new id clears the link, and Revert with a
    /// null old id clears it again.
    /// </summary>
    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).KeySourceChannelId = NewKeySourceChannelId;
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).KeySourceChannelId = OldKeySourceChannelId;

    /// <summary>
    /// Never merges, so every key source change stays a separate undo step, even for the same
    /// channel.
    /// </summary>
    public bool TryCoalesceWith(IEdit next) => false;
}
