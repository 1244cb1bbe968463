/*
 * Undoable replacement of a song's whole marker list: both lists are deep-copied with Clone on
 * construction, and Apply or Revert assigns fresh clones, so the song never shares marker
 * instances with the edit.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

public sealed class SetMarkersEdit : IEdit
{
    private List<SongMarker> _after;

    public SetMarkersEdit(
        IEnumerable<SongMarker> before,
        IEnumerable<SongMarker> after,
        string description,
        string? coalesceKey = null)
    {
        Before = before.Select(static m => m.Clone()).ToList();
        _after = after.Select(static m => m.Clone()).ToList();
        Description  = string.IsNullOrWhiteSpace(description) ? "edit markers" : description;
        CoalesceKey = coalesceKey;
    }

    public IReadOnlyList<SongMarker> Before { get; }
    public IReadOnlyList<SongMarker> After  => _after;
    public string             Description   { get; }
    public string?            CoalesceKey   { get; }

    public void Apply(Song song) => song.Markers = Materialise(_after);
    public void Revert(Song song) => song.Markers = Materialise(Before);

    public bool TryCoalesceWith(IEdit next)
    {
        // A null key never merges, not even with another edit whose key is also null.
        if (CoalesceKey == null ||
            next is not SetMarkersEdit n ||
            n.CoalesceKey != CoalesceKey)
            return false;

        // Before stays as it was, so one Revert undoes the whole merged run.
        _after = n._after.Select(static m => m.Clone()).ToList();
        return true;
    }

    /// <remarks>An empty marker list is stored as <c>null</c>.</remarks>
    private static List<SongMarker>? Materialise(IEnumerable<SongMarker> list)
    {
        List<SongMarker> copy = list.Select(static m => m.Clone()).ToList();
        // An empty list becomes null, so song.Markers is never left holding an empty list.
        return copy.Count == 0 ? null : copy;
    }
}
