namespace Selbevex.Core.Editing;

/// <summary>
/// Adds a <see cref="ContentRef"/> outside a timeline arrangement. Revert removes the reference only
/// when it added a new one; an existing reference for the same item is left as it was.
/// </summary>
public sealed class AddContentRefEdit : IEdit
{
    /// <summary>
    /// True only when the last Apply inserted the reference, so Revert never removes a reference
    /// that was already there.
    /// </summary>
    private bool added;

    /// <summary>Add-if-absent, not a straight insert: a reference already present for the item is left as it was, and the edit added nothing. Only a reference this edit actually added is removed again.</summary>
    public AddContentRefEdit(ContentRef reference)
    {
        Reference = reference ?? throw new ArgumentNullException(nameof(reference));
    }

    /// <summary>
    /// The reference this edit adds. Matching against existing references is by item id.
    /// </summary>
    public ContentRef Reference { get; }

    /// <inheritdoc />
    public string Description => $"add content \"{Reference.Name}\"";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        // Reset first, so an Apply that finds an existing match leaves nothing for Revert to
        // remove.
        added = false;
        foreach (var existing in song.Content)
            if (existing.ItemId == Reference.ItemId)
                return;
        song.Content.Add(Reference);
        added = true;
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        // Removes by the reference instance this edit added.
        if (added) song.Content.Remove(Reference);
    }
}
