/*
 * Records an undoable change to one channel's custom name. The channel is found by id on each call
 * and the stored string is assigned.
 */
using System;

namespace Selbevex.Core;

/// <summary>Change a channel's custom display name. Empty/null means "clear it".</summary>
public sealed class SetChannelCustomNameEdit : IEdit
{
    /// <summary>
    /// Null becomes an empty string on both sides. Reverting a rename that started from null
    /// therefore writes an empty string, and Description reports a clear.
    /// </summary>
    public SetChannelCustomNameEdit(Guid channelId, string oldName, string newName)
    {
        ChannelId = channelId;
        OldName = oldName ?? "";
        NewName = newName ?? "";
    }

    public Guid ChannelId { get; }
    public string OldName { get; }
    public string NewName { get; }

    public string Description => string.IsNullOrEmpty(NewName) ? "clear channel name" : "rename channel";

    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).CustomName = NewName;
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).CustomName = OldName;
}
