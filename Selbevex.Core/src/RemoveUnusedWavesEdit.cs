namespace Selbevex.Core;

/// <summary>
/// One edit, one undo step: removes the given wave-bank entries wherever they sit in the list, and re-keys every credit whose entry was removed
/// onto the first remaining entry that shares its root — the removed entry's <see cref="WaveBankEntry.DerivedFrom"/>, or its own id when it has
/// none — either as its own id or as its <see cref="WaveBankEntry.DerivedFrom"/>. A credit with no such entry keeps its id.
/// </summary>
public sealed class RemoveUnusedWavesEdit : IEdit
{
    private readonly List<(int Index, WaveBankEntry Entry)> removed = new();
    private readonly List<(WaveCredit Credit, Guid Original)> rekeyed = new();

    public RemoveUnusedWavesEdit(IEnumerable<Guid> entryIds)
    {
        ArgumentNullException.ThrowIfNull(entryIds);
        EntryIds = entryIds.ToList();
    }

    public IReadOnlyList<Guid> EntryIds { get; }
    public string Description => "remove unused waves";

    public void Apply(Song song)
    {
        // State is rebuilt on every Apply, so a redo after Revert records fresh indexes.
        removed.Clear();
        rekeyed.Clear();
        var doomed = new HashSet<Guid>(EntryIds);
        var entries = song.WaveBank.Entries;
        for (var i = 0; i < entries.Count; i++)
            if (doomed.Contains(entries[i].Id)) removed.Add((i, entries[i]));
        // Removing from the back keeps the earlier recorded indexes valid.
        for (var i = removed.Count - 1; i >= 0; i--) entries.RemoveAt(removed[i].Index);
        foreach (var credit in song.Credits)
        {
            if (!doomed.Contains(credit.WaveBankEntryId)) continue;
            var lost = removed.First(r => r.Entry.Id == credit.WaveBankEntryId).Entry;
            var root = lost.DerivedFrom ?? lost.Id;
            // This searches the list after removal, so a removed entry never becomes a survivor.
            var survivor = entries.FirstOrDefault(e => e.DerivedFrom == root || e.Id == root);
            if (survivor is null) continue;
            // The credit's old id is kept so Revert can restore it.
            rekeyed.Add((credit, credit.WaveBankEntryId));
            credit.WaveBankEntryId = survivor.Id;
        }
    }

    public void Revert(Song song)
    {
        foreach (var (credit, original) in rekeyed) credit.WaveBankEntryId = original;
        // Ascending insertion restores the original order — each lands at or before where its later removal left it.
        foreach (var (index, entry) in removed) song.WaveBank.Entries.Insert(Math.Min(index, song.WaveBank.Entries.Count), entry);
    }
}
