using System;

namespace Selbevex.Core;

/// <summary>Flip a channel's <see cref="Channel.HoistsDescendantClips"/> flag — whether
/// it folds its children's clips onto its own row, or gives each child its own row.
/// Undoable like any other song-structure edit.</summary>
public sealed class SetChannelHoistEdit : IEdit
{
    public SetChannelHoistEdit(Guid channelId, bool oldHoists, bool newHoists)
    {
        ChannelId = channelId;
        OldHoists = oldHoists;
        NewHoists = newHoists;
    }

    public Guid ChannelId { get; }
    public bool OldHoists { get; }
    /// <summary>
    /// Both flag values are stored rather than toggled, so Apply and Revert give the same result
    /// however many times they run.
    /// </summary>
    public bool NewHoists { get; }

    /// <summary>
    /// The label follows the target state: true folds children onto this row, false gives each
    /// child its own row.
    /// </summary>
    public string Description => NewHoists ? "fold children onto this row" : "give children their own rows";

    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId).HoistsDescendantClips = NewHoists;
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId).HoistsDescendantClips = OldHoists;
}
