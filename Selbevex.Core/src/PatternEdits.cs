using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// Deletes a pattern from the pool and severs every instance of it anywhere in the song,
/// in one undo step — Unity's "Delete (from project)", and the hard-to-undo button it is
/// modelled on says exactly what the undo should say: it brings back "this pattern AND all
/// instances of it". The removal includes the pattern's filings in every channel's banks,
/// so nothing points at a removed id afterwards.
/// </summary>
public sealed class DeletePatternEdit : IEdit
{
    private Pattern? removedPattern;
    private int removedPatternIndex;
    private readonly List<(Guid ChannelId, LoopClip Clip, int Index)> removedClips =
        new List<(Guid ChannelId, LoopClip Clip, int Index)>();
    private readonly List<(Guid ChannelId, Guid FolderId, int Index)> removedFilings =
        new List<(Guid ChannelId, Guid FolderId, int Index)>();

    /// <inheritdoc />
    public DeletePatternEdit(Guid patternId)
    {
        PatternId = patternId;
    }

    /// <summary>The deleted pattern.</summary>
    public Guid PatternId { get; }

    /// <inheritdoc />
    public string Description => "delete pattern";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        removedClips.Clear();
        removedFilings.Clear();
        foreach (Channel channel in song.Channels)
        {
            // Same descending walk as RemovePatternInstancesEdit; removedClips is reversed
            // afterwards so per-channel inserts run low to high.
            for (int i = channel.Clips.Count - 1; i >= 0; i--)
            {
                if (channel.Clips[i].PatternId == PatternId)
                {
                    removedClips.Add((channel.Id, channel.Clips[i], i));
                    channel.Clips.RemoveAt(i);
                }
            }
            // Every filing, not just the first — a pattern should be in one folder, but a
            // song that has it in two must not keep a dangling id in the second.
            foreach (PatternFolder folder in channel.PatternFolders)
            {
                // IndexOf finds one filing per folder; a folder holding the id twice keeps the
                // second.
                int index = folder.PatternIds.IndexOf(PatternId);
                if (index >= 0)
                {
                    removedFilings.Add((channel.Id, folder.Id, index));
                    folder.PatternIds.RemoveAt(index);
                }
            }
        }
        removedClips.Reverse();
        // A pattern missing from the pool still has its clips and filings removed; removedPattern
        // stays null and Revert skips the pool.
        removedPatternIndex = song.Patterns.FindIndex(p => p.Id == PatternId);
        if (removedPatternIndex >= 0)
        {
            removedPattern = song.Patterns[removedPatternIndex];
            song.Patterns.RemoveAt(removedPatternIndex);
        }
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        if (removedPattern is not null)
        {
            // Pool first, then filings and clips, so restored references point at a pattern that
            // exists again.
            song.Patterns.Insert(removedPatternIndex, removedPattern);
            removedPattern = null;
        }
        foreach ((Guid channelId, Guid folderId, int index) in removedFilings)
        {
            RenamePatternFolderEdit.RequireFolder(song, channelId, folderId).PatternIds
                .Insert(index, PatternId);
        }
        foreach ((Guid channelId, LoopClip clip, int index) in removedClips)
        {
            EditTargets.RequireChannel(song, channelId).Clips.Insert(index, clip);
        }
        removedClips.Clear();
        removedFilings.Clear();
    }
}

/// <summary>
/// Duplicates a pattern — Unity's "Duplicate": the steps, model, name and an independent
/// musical length, under a fresh id, dropped into the same folder as its source and nothing else —
/// every instance stays where it was. The copy is a plain <see cref="Pattern"/>, so a sample loop's
/// corner sits at the front of the snapshot. Revert removes the copy from the pool and the filing.
/// </summary>
public sealed class DuplicatePatternEdit : IEdit
{
    /// <inheritdoc />
    public DuplicatePatternEdit(Guid channelId, Guid patternId, Pattern copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        ChannelId = channelId;
        PatternId = patternId;
        Copy = copy;
    }

    /// <summary>The owning channel.</summary>
    public Guid ChannelId { get; }

    /// <summary>The duplicated pattern.</summary>
    public Guid PatternId { get; }

    /// <summary>The duplicate, already named and already carrying its new id.</summary>
    public Pattern Copy { get; }

    /// <inheritdoc />
    public string Description => "duplicate pattern";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        song.Patterns.Add(Copy);
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        // Alongside its source; a pattern filed nowhere (a legacy song) files into the intake.
        PatternFolder folder = PatternBank.FolderOf(channel, PatternId) ?? channel.PatternFolders[0];
        // When the source is in no folder, IndexOf returns -1 and the copy goes to slot 0 of the
        // first folder.
        folder.PatternIds.Insert(folder.PatternIds.IndexOf(PatternId) + 1, Copy.Id);
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        // Revert scans every folder of the channel, so it finds the copy even if it was moved
        // after Apply.
        song.Patterns.RemoveAll(p => p.Id == Copy.Id);
        foreach (PatternFolder folder in EditTargets.RequireChannel(song, ChannelId).PatternFolders)
        {
            folder.PatternIds.Remove(Copy.Id);
        }
    }
}

/// <summary>
/// Adds a drum-factory pattern — empty until playback composes it — and files it in a folder in one
/// undo step; revert severs both. The hit-kit counterpart of <see cref="DuplicatePatternEdit"/>: the
/// pattern is a <see cref="Song.Patterns"/> citizen, so deleting it later rides the same hard-to-undo
/// path as a duplicate's.
/// </summary>
public sealed class AddBankPatternEdit : IEdit
{
    /// <inheritdoc />
    public AddBankPatternEdit(Guid channelId, Guid folderId, Pattern pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ChannelId = channelId;
        FolderId = folderId;
        Pattern = pattern;
    }

    /// <summary>The owning channel.</summary>
    public Guid ChannelId { get; }

    /// <summary>The folder the pattern is filed in.</summary>
    public Guid FolderId { get; }

    /// <summary>The factory pattern, already carrying its kit-class model and empty steps.</summary>
    public Pattern Pattern { get; }

    /// <inheritdoc />
    public string Description => "add pattern to bank";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        song.Patterns.Add(Pattern);
        // If the folder lookup throws, the pattern has already been added to the pool.
        RenamePatternFolderEdit.RequireFolder(song, ChannelId, FolderId).PatternIds.Add(Pattern.Id);
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        song.Patterns.RemoveAll(p => p.Id == Pattern.Id);
        RenamePatternFolderEdit.RequireFolder(song, ChannelId, FolderId).PatternIds.Remove(Pattern.Id);
    }
}

/// <summary>
/// Materialises a kit pack's loop into a pattern — the loop becomes the song's own (citizens
/// discipline: its wave-bank entry is imported in the same step), the pattern's snapshot
/// notes and provenance adopt the loop (its bars, its beats) and its length follows the recipe's.
/// Revert restores the empty preset, wherever the materialise had left the pattern; the imported
/// entry is severed by id, or removed by index when the material index still holds it.
/// </summary>
public sealed class MaterialisePackPatternEdit : IEdit
{
    private Guid? packWas;
    private Guid? loopWas;
    private double lengthWas;
    private readonly List<Note> notesWere = new List<Note>();
    private int entryIndex = -1;

    /// <inheritdoc />
    public MaterialisePackPatternEdit(Guid patternId, WaveBankEntry entry, double lengthBars)
    {
        ArgumentNullException.ThrowIfNull(entry);
        PatternId = patternId;
        Entry = entry;
        LengthBars = lengthBars;
    }

    /// <summary>The pattern being materialised.</summary>
    public Guid PatternId { get; }

    /// <summary>The imported wave-bank entry.</summary>
    public WaveBankEntry Entry { get; }

    /// <summary>The adopted length in bars; zero or below keeps the pattern's own length.</summary>
    public double LengthBars { get; }

    /// <inheritdoc />
    public string Description => "add a pack loop to the wave bank";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        Pattern pattern = EditTargets.RequirePattern(song, PatternId);
        // The index is recorded before the add so the note's Pitch points at the new entry.
        entryIndex = song.WaveBank.Entries.Count;
        song.WaveBank.Entries.Add(Entry);
        notesWere.Clear();
        notesWere.AddRange(pattern.Notes);
        packWas = pattern.PackId;
        loopWas = pattern.LoopId;
        lengthWas = pattern.LengthBars;
        // LengthBars <= 0 keeps the pattern's own length, which then also sets the note length
        // below.
        if (LengthBars > 0)
        {
            pattern.LengthBars = LengthBars;
        }
        pattern.Notes.Clear();
        pattern.Notes.Add(new Note
        {
            Pitch = entryIndex, // index into waveBank.entries — an import-matrix deref
            StartBeats = 0d,
            LengthBeats = pattern.LengthBars * SongTiming.BeatsPerBar(song),
            Velocity = 1f,
            SliceOffset = 0f,
        });
        pattern.PackId = null; // the snapshot now means the loop; the pack concept retires here
        pattern.LoopId = null;
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        Pattern pattern = EditTargets.RequirePattern(song, PatternId);
        pattern.Notes.Clear();
        pattern.Notes.AddRange(notesWere);
        pattern.PackId = packWas;
        pattern.LoopId = loopWas;
        pattern.LengthBars = lengthWas;
        // The fast path removes by index only if the entry is still there; otherwise a removal by
        // Id covers any reordering of the bank since Apply.
        if (entryIndex >= 0
            && entryIndex < song.WaveBank.Entries.Count
            && song.WaveBank.Entries[entryIndex].Id == Entry.Id)
        {
            song.WaveBank.Entries.RemoveAt(entryIndex);
        }
        else
        {
            song.WaveBank.Entries.RemoveAll(e => e.Id == Entry.Id);
        }
    }
}

/// <summary>
/// Severs one use of a shared pattern: the clip is re-pointed at a duplicate — already placed in the
/// pool by the caller — filed alongside its source. The pattern sibling of
/// <see cref="MakeClipUniqueEdit"/>; the other instances keep the original, so renaming either one
/// leaves the other reading its own PATTERN label.
/// </summary>
public sealed class MakePatternUniqueEdit : IEdit
{
    /// <inheritdoc />
    public MakePatternUniqueEdit(Guid channelId, Guid clipId, Pattern copy, Guid fromPatternId)
    {
        ArgumentNullException.ThrowIfNull(copy);
        ChannelId = channelId;
        ClipId = clipId;
        Copy = copy;
        FromPatternId = fromPatternId;
    }

    /// <summary>The owning channel.</summary>
    public Guid ChannelId { get; }

    /// <summary>The severed clip.</summary>
    public Guid ClipId { get; }

    /// <summary>The duplicate, already named and already carrying its new id.</summary>
    public Pattern Copy { get; }

    /// <summary>The shared original the clip pointed at.</summary>
    public Guid FromPatternId { get; }

    /// <inheritdoc />
    public string Description => "make pattern unique";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        song.Patterns.Add(Copy);
        // The copy is filed alongside its source; a source filed nowhere files into the intake.
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        PatternFolder folder = PatternBank.FolderOf(channel, FromPatternId) ?? channel.PatternFolders[0];
        folder.PatternIds.Insert(folder.PatternIds.IndexOf(FromPatternId) + 1, Copy.Id);
        EditTargets.RequireClip(channel, ClipId).PatternId = Copy.Id;
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        EditTargets.RequireClip(EditTargets.RequireChannel(song, ChannelId), ClipId).PatternId = FromPatternId;
        foreach (PatternFolder folder in EditTargets.RequireChannel(song, ChannelId).PatternFolders)
        {
            folder.PatternIds.Remove(Copy.Id);
        }
        // RequirePattern throws if the copy is no longer in the pool, after the clip has already
        // been re-pointed.
        song.Patterns.Remove(EditTargets.RequirePattern(song, Copy.Id));
    }

    /// <summary>
    /// The next name for a copy: "Pattern 17" becomes "Pattern 18". Anything else keeps its
    /// exact spelling and gains " 2" — no reflow, no rule, no counter; the user polices uniqueness
    /// by eye.
    /// </summary>
    public static Pattern CopyOf(Pattern source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Deep cloned so the copy's steps and notes are independent of the source.
        Pattern copy = SongSerializer.DeepClone(source);
        copy.Id = Guid.NewGuid();
        copy.Name = NextNameFor(source.Name);
        return copy;
    }

    private static string NextNameFor(string name)
    {
        // Empty or whitespace-only names become "Pattern 2".
        string trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return "Pattern 2";
        }
        // Only a digit group after a space counts as a count — "Keep 2B" is not one.
        int cut = trimmed.LastIndexOf(' ');
        // number > 0 means "Take 0" or "Take -3" become "Take 0 2" and "Take -3 2"; cut > 0
        // excludes a leading space. A value of int.MaxValue fails nothing here but number + 1
        // overflows without a checked context.
        if (cut > 0 && int.TryParse(trimmed.Substring(cut + 1), out int number) && number > 0)
        {
            // Example: "Pattern 17" gives "Pattern 18"; "Keep 2B" fails the parse and gives "Keep
            // 2B 2".
            return trimmed.Substring(0, cut) + " " + (number + 1).ToString();
        }
        return trimmed + " 2";
    }
}

/// <summary>
/// Renames a pattern (persisted song state, undoable).
/// </summary>
public sealed class RenamePatternEdit : IEdit
{
    /// <inheritdoc />
    public RenamePatternEdit(Guid patternId, string fromName, string toName)
    {
        PatternId = patternId;
        FromName = fromName ?? "";
        ToName = toName ?? "";
    }

    /// <summary>The pattern.</summary>
    public Guid PatternId { get; }

    /// <summary>The name before the rename.</summary>
    public string FromName { get; }

    /// <summary>The name after the rename.</summary>
    public string ToName { get; }

    /// <inheritdoc />
    public string Description => "rename pattern";

    /// <inheritdoc />
    public void Apply(Song song)
    {
        // The old name comes from the caller, not from the pattern, so Revert writes FromName
        // whatever the name was at Apply.
        EditTargets.RequirePattern(song, PatternId).Name = ToName;
    }

    /// <inheritdoc />
    public void Revert(Song song)
    {
        EditTargets.RequirePattern(song, PatternId).Name = FromName;
    }
}
