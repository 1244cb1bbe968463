namespace Selbevex.Core;

/// <summary>
/// Several edits as one undo step: applied in order, reverted in reverse.
/// </summary>
public sealed class CompositeEdit : IEdit
{
    public CompositeEdit(string description, List<IEdit> edits)
    {
        ArgumentNullException.ThrowIfNull(edits);
        Description = description;
        Edits = edits;
    }

    public string Description { get; }
    public List<IEdit> Edits { get; }

    public void Apply(Song song)
    {
        foreach (var edit in Edits) edit.Apply(song);
    }

    public void Revert(Song song)
    {
        for (var i = Edits.Count - 1; i >= 0; i--) Edits[i].Revert(song);
    }
}
