using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// Inserts a whole <see cref="PatternFolder"/> (with its filed patterns). Revert removes
/// exactly the folder added, by id.
/// </summary>
public sealed class AddPatternFolderEdit : IEdit
{
    /// <inheritdoc />
    public AddPatternFolderEdit(Guid channelId, PatternFolder folder)
    {
        // A null folder is refused here so Apply and Revert never dereference it; Revert matches
        // by Id, so a second folder sharing that id would be removed too.
        ArgumentNullException.ThrowIfNull(folder);
        ChannelId = channelId;
        Folder = folder;
    }

    /// <summary>The owning channel.</summary>
    public Guid ChannelId { get; }

    /// <summary>The inserted folder.</summary>
    public PatternFolder Folder { get; }

    /// <inheritdoc />
    public string Description => "add pattern folder";

    /// <inheritdoc />
    public void Apply(Song song) => EditTargets.RequireChannel(song, ChannelId)
        .PatternFolders.Add(Folder);

    /// <inheritdoc />
    public void Revert(Song song) => EditTargets.RequireChannel(song, ChannelId)
        .PatternFolders.RemoveAll(f => f.Id == Folder.Id);
}

/// <summary>
/// Renames a channel's pattern folder. Folder names are unit content and undoable.
/// </summary>
public sealed class RenamePatternFolderEdit : IEdit
{
    /// <summary>
    /// Captured by Apply; Revert before any Apply writes an empty name.
    /// </summary>
    private string previousName = "";

    /// <inheritdoc />
    public RenamePatternFolderEdit(Guid channelId, Guid folderId, string name)
    {
        ChannelId = channelId;
        FolderId = folderId;
        Name = name ?? "";
    }

    /// <summary>The owning channel.</summary>
    public Guid ChannelId { get; }

    /// <summary>The renamed folder.</summary>
    public Guid FolderId { get; }

    /// <summary>The new name.</summary>
    public string Name { get; }

    /// <inheritdoc />
    public string Description => "rename pattern folder";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        PatternFolder folder = RequireFolder(song, ChannelId, FolderId);
        // Read on every Apply, so a redo after an undo captures the name as it stands then.
        previousName = folder.Name;
        folder.Name = Name;
    }

    /// <inheritdoc />
    public void Revert(Song song) => RequireFolder(song, ChannelId, FolderId).Name = previousName;

    /// <summary>
    /// Shared lookup for the folder edits; throws when the channel holds no folder with that id, so
    /// a stale edit fails loudly instead of acting on the wrong folder.
    /// </summary>
    internal static PatternFolder RequireFolder(Song song, Guid channelId, Guid folderId) =>
        EditTargets.RequireChannel(song, channelId).PatternFolders
            .Find(f => f.Id == folderId)
            ?? throw new InvalidOperationException(
                $"Pattern folder {folderId} not found on channel {channelId}.");
}

/// <summary>
/// Deletes a channel's pattern folder, refusing the last folder. Its patterns are adopted
/// by the folder to the left (folder 1 when deleting folder 1) — new last, nothing copied,
/// nothing removed from the pool. Revert is exact: the folder back at its slot, its
/// adopted patterns back out of the adopter.
/// </summary>
public sealed class DeletePatternFolderEdit : IEdit
{
    private PatternFolder? removed;
    private int removedIndex;
    private Guid adoptedBy;
    private int adoptedFrom;

    /// <inheritdoc />
    public DeletePatternFolderEdit(Guid channelId, Guid folderId)
    {
        ChannelId = channelId;
        FolderId = folderId;
    }

    /// <summary>The owning channel.</summary>
    public Guid ChannelId { get; }

    /// <summary>The deleted folder.</summary>
    public Guid FolderId { get; }

    /// <inheritdoc />
    public string Description => "delete pattern folder";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        PatternFolder folder = RenamePatternFolderEdit.RequireFolder(song, ChannelId, FolderId);
        // Checked after the lookup, so an unknown folder reports "not found" before the count rule
        // applies.
        if (channel.PatternFolders.Count <= 1)
        {
            throw new InvalidOperationException("A channel must keep at least one pattern folder.");
        }
        // Stored for Revert, which puts the folder back at this slot.
        removedIndex = channel.PatternFolders.IndexOf(folder);
        removed = folder;
        // Removed before the adopter is picked, so index removedIndex - 1 is the left neighbour.
        // Example: deleting index 2 of [A,B,C,D] leaves [A,B,D] and B (index 1) adopts; deleting
        // index 0 makes the old B, now index 0, adopt.
        channel.PatternFolders.RemoveAt(removedIndex);
        // The adopter is the left neighbour, or the new first folder when the first is deleted.
        PatternFolder adopter = channel.PatternFolders[Math.Max(0, removedIndex - 1)];
        adoptedBy = adopter.Id;
        // Where the adopted run starts; Revert cuts exactly removed.PatternIds.Count entries from
        // here. Example: adopter holds 3 ids, deleted folder 2, so Revert removes the range at 3
        // of length 2.
        adoptedFrom = adopter.PatternIds.Count;
        // The folder object keeps its own PatternIds, so Revert reinserts it with its filings
        // intact.
        adopter.PatternIds.AddRange(folder.PatternIds);
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        // Revert without a prior Apply, or a second Revert, does nothing.
        if (removed is null)
        {
            return;
        }
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        PatternFolder adopter = RenamePatternFolderEdit.RequireFolder(song, ChannelId, adoptedBy);
        // Assumes the adopter's list is unchanged since Apply; any later edit to it must have been
        // undone first.
        adopter.PatternIds.RemoveRange(adoptedFrom, removed.PatternIds.Count);
        channel.PatternFolders.Insert(removedIndex, removed);
        removed = null;
    }
}

/// <summary>
/// Moves a pattern folder one slot left (<c>Delta</c> = -1) or right (+1). Strip order
/// only — a folder carries no song position — and exactly invertible.
/// </summary>
public sealed class MovePatternFolderEdit : IEdit
{
    /// <summary>
    /// Revert only undoes a shift that really happened, so a no-op at an edge is not inverted into
    /// a real move.
    /// </summary>
    private bool moved;

    /// <inheritdoc />
    public MovePatternFolderEdit(Guid channelId, Guid folderId, int delta)
    {
        ChannelId = channelId;
        FolderId = folderId;
        Delta = delta;
    }

    /// <summary>The owning channel.</summary>
    public Guid ChannelId { get; }

    /// <summary>The moved folder.</summary>
    public Guid FolderId { get; }

    /// <summary>-1 = left, +1 = right.</summary>
    public int Delta { get; }

    /// <inheritdoc />
    public string Description => Delta >= 0 ? "move folder right" : "move folder left";

    /// <inheritdoc />
    public void Apply(Song song) => moved = Shift(song, Delta);

    /// <inheritdoc />
    public void Revert(Song song)
    {
        if (moved)
        {
            Shift(song, -Delta);
            moved = false;
        }
    }

    private bool Shift(Song song, int delta)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        PatternFolder folder = RenamePatternFolderEdit.RequireFolder(song, ChannelId, FolderId);
        int index = channel.PatternFolders.IndexOf(folder);
        // Delta is not clamped to ±1; any offset that lands inside the list is applied.
        int target = index + delta;
        if (target < 0 || target >= channel.PatternFolders.Count)
        {
            return false; // an edge is a quiet no-op, not an error
        }
        channel.PatternFolders.RemoveAt(index);
        channel.PatternFolders.Insert(target, folder);
        return true;
    }
}

/// <summary>
/// Files a pattern into another folder — the drag's resulting half, remove then insert
/// in one undo step, so the pool bound holds. The deleted-on-undo trap cannot hide here:
/// no pattern ever leaves the channel.
/// </summary>
public sealed class MovePatternToFolderEdit : IEdit
{
    private Guid fromFolderId;
    private int fromIndex;

    /// <inheritdoc />
    public MovePatternToFolderEdit(Guid channelId, Guid patternId, Guid toFolderId)
    {
        ChannelId = channelId;
        PatternId = patternId;
        ToFolderId = toFolderId;
    }

    /// <summary>The owning channel.</summary>
    public Guid ChannelId { get; }

    /// <summary>The moved pattern.</summary>
    public Guid PatternId { get; }

    /// <summary>The receiving folder.</summary>
    public Guid ToFolderId { get; }

    /// <inheritdoc />
    public string Description => "move pattern to folder";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // A pattern filed in no folder of this channel is an error here, not a silent skip.
        PatternFolder from = PatternBank.FolderOf(channel, PatternId)
            ?? throw new InvalidOperationException(
                $"Pattern {PatternId} is not in channel {ChannelId}'s bank.");
        fromFolderId = from.Id;
        // Recorded so Revert puts the pattern back in its old position, not at the end.
        fromIndex = from.PatternIds.IndexOf(PatternId);
        from.PatternIds.RemoveAt(fromIndex);
        // If the target folder is missing this throws after the removal, leaving the pattern out
        // of every folder.
        RenamePatternFolderEdit.RequireFolder(song, ChannelId, ToFolderId).PatternIds.Add(PatternId);
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        // Remove drops the first match; if the source and target folder are the same the pattern
        // is removed and reinserted at fromIndex, restoring the order.
        RenamePatternFolderEdit.RequireFolder(song, ChannelId, ToFolderId).PatternIds.Remove(PatternId);
        RenamePatternFolderEdit.RequireFolder(song, ChannelId, fromFolderId).PatternIds
            .Insert(fromIndex, PatternId);
    }
}
