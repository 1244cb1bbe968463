namespace Selbevex.Core.Editing;

/// <summary>
/// Removes a pack from the song's content, by id. Remembering where it stood puts it back where it
/// was.
/// </summary>
public sealed class RemoveContentRefEdit : IEdit
{
    /// <summary>
    /// Null when Apply found no match; Revert then does nothing.
    /// </summary>
    private ContentRef? removed;
    private int index = -1;

    /// <summary>
    /// Removal is by id, not by handle.
    /// </summary>
    /// <param name="itemId">The pack entry's id, as on the <see cref="ContentRef"/>.</param>
    public RemoveContentRefEdit(Guid itemId)
    {
        ItemId = itemId;
    }

    /// <summary>The pack entry's id, as on the <see cref="ContentRef"/>.</summary>
    public Guid ItemId { get; }

    /// <inheritdoc />
    public string Description => "remove content";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        // Only the first reference with this id is removed; any later duplicates stay.
        index = song.Content.FindIndex(r => r.ItemId == ItemId);
        if (index >= 0)
        {
            // Keeps the removed instance so Revert restores that exact object at its old position.
            removed = song.Content[index];
            song.Content.RemoveAt(index);
        }
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        if (removed is null || index < 0) return;
        // Clamped, in case the list shrank after: the reference goes back, the position is best-effort.
        song.Content.Insert(Math.Min(index, song.Content.Count), removed);
    }
}
