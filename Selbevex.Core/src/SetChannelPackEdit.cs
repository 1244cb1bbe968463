using System;

namespace Selbevex.Core;

/// <summary>
/// Undoable song edit that sets or clears a channel's pack binding.
/// Clearing the binding is the <c>binding == null</c> form, not
/// a separate edit type, mirroring <see cref="SetChannelKeySourceEdit"/>.
/// </summary>
public sealed class SetChannelPackEdit : IEdit
{
    private readonly string? _description;

    public SetChannelPackEdit(
        Guid channelId,
        PackBinding? oldBinding,
        PackBinding? newBinding,
        string? description = null)
    {
        ChannelId = channelId;
        // The bindings are copied here, so later changes to the caller's objects do not alter what
        // this edit restores.
        OldBinding = oldBinding?.Copy();
        NewBinding = newBinding?.Copy();
        _description = description;
    }

    public Guid ChannelId { get; }
    public PackBinding? OldBinding { get; }
    public PackBinding? NewBinding { get; }
    /// <summary>
    /// A caller-supplied description wins. Otherwise a null binding reads as clearing, and a
    /// non-null one is labelled by its Locked flag.
    /// </summary>
    public string Description => _description
        ?? (NewBinding == null ? "clear pack binding"
            : (NewBinding.Locked ? "lock channel to pack" : "unlock channel"));

    /// <summary>
    /// A fresh copy goes into the song on each call, so edits to the channel's binding cannot reach
    /// the stored one used by a later Apply or Revert.
    /// </summary>
    public void Apply(Song song)
        => EditTargets.RequireChannel(song, ChannelId).Pack = NewBinding?.Copy();

    public void Revert(Song song)
        => EditTargets.RequireChannel(song, ChannelId).Pack = OldBinding?.Copy();
}
