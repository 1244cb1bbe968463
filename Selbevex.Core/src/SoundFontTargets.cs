/*
 * Undoable add and remove edits for a song's declared soundfont entries, which share a linear
 * lookup by id. Removal records the entry and its position during Apply, so Revert reinserts it at
 * the same index.
 */
namespace Selbevex.Core;

/// <summary>Shared lookup for soundfont edits.</summary>
internal static class SoundFontTargets
{
    /// <summary>
    /// Throws InvalidOperationException when no entry has the id.
    /// </summary>
    internal static SoundFontEntry RequireEntry(Song song, Guid entryId)
    {
        foreach (SoundFontEntry entry in song.SoundFonts)
            if (entry.Id == entryId) return entry;
        throw new InvalidOperationException($"Edit target SoundFont entry {entryId} not found in song.");
    }
}

/// <summary>Add a declared soundfont entry to the current song (undoable).</summary>
public sealed class AddSoundFontEntryEdit : IEdit
{
    public AddSoundFontEntryEdit(SoundFontEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        Entry = entry;
    }

    public SoundFontEntry Entry { get; }

    public string Description => "add soundfont";

    public void Apply(Song song) => song.SoundFonts.Add(Entry);

    public void Revert(Song song) => song.SoundFonts.Remove(SoundFontTargets.RequireEntry(song, Entry.Id));
}

/// <summary>Remove a declared soundfont entry by id (undoable, restores its index).</summary>
public sealed class RemoveSoundFontEntryEdit : IEdit
{
    private SoundFontEntry? entry;
    private int index;

    public RemoveSoundFontEntryEdit(Guid entryId)
    {
        EntryId = entryId;
    }

    public Guid EntryId { get; }

    public string Description => "remove soundfont";

    public void Apply(Song song)
    {
        entry = SoundFontTargets.RequireEntry(song, EntryId);
        index = song.SoundFonts.IndexOf(entry);
        // The index is found after the lookup succeeds, so it is never -1 here.
        song.SoundFonts.RemoveAt(index);
    }

    public void Revert(Song song) => song.SoundFonts.Insert(index, entry!);
}
