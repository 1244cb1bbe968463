using System;
using System.Linq;

namespace Selbevex.Core;

/// <summary>Finds the wave-bank entry an edit targets, or raises a clear error.</summary>
internal static class WaveBankTargets
{
    internal static WaveBankEntry RequireEntry(Song song, Guid entryId)
    {
        foreach (var entry in song.WaveBank.Entries)
            if (entry.Id == entryId) return entry;
        // Edits look entries up by Id on every Apply and Revert, so a missing entry means the song
        // and the undo history have drifted apart, and failing loudly beats editing the wrong
        // wave.
        throw new InvalidOperationException($"Edit target wave bank entry {entryId} not found in song.");
    }
}

/// <summary>
/// Remove a wave bank entry. Revert puts the entry back at its old index.
/// </summary>
public sealed class RemoveWaveBankEntryEdit : IEdit
{
    private WaveBankEntry? entry;
    private int index;

    public RemoveWaveBankEntryEdit(Guid entryId)
    {
        EntryId = entryId;
    }

    public Guid EntryId { get; }

    public string Description => "remove wave";

    public void Apply(Song song)
    {
        // Entry and index are captured at Apply time, not at construction, so redo after undo
        // finds the entry wherever it sits then.
        entry = WaveBankTargets.RequireEntry(song, EntryId);
        index = song.WaveBank.Entries.IndexOf(entry);
        song.WaveBank.Entries.RemoveAt(index);
    }

    /// <summary>
    /// Revert relies on Apply having run first. Inserting at the saved index puts the entry back at
    /// its old position only if the list is back in the state Apply left it.
    /// </summary>
    public void Revert(Song song) => song.WaveBank.Entries.Insert(index, entry!);
}

/// <summary>
/// Rename a wave bank entry. Consecutive renames of the same entry fold into a
/// single undo step, so one step back returns to the name before the first rename.
/// </summary>
public sealed class RenameWaveBankEntryEdit : IEdit
{
    public RenameWaveBankEntryEdit(Guid entryId, string fromName, string toName)
    {
        ArgumentNullException.ThrowIfNull(fromName);
        ArgumentNullException.ThrowIfNull(toName);
        EntryId = entryId;
        FromName = fromName;
        ToName = toName;
    }

    public Guid EntryId { get; }

    public string FromName { get; }

    public string ToName { get; private set; }

    public string Description => "rename wave";

    public void Apply(Song song) => WaveBankTargets.RequireEntry(song, EntryId).Name = ToName;

    public void Revert(Song song) => WaveBankTargets.RequireEntry(song, EntryId).Name = FromName;

    /// <summary>
    /// Only a rename of the same entry folds in. FromName stays as the first rename set it and
    /// ToName takes the latest, so renaming "a" to "b" then "b" to "c" undoes straight back to "a".
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is not RenameWaveBankEntryEdit rename || rename.EntryId != EntryId) return false;
        ToName = rename.ToName;
        return true;
    }
}

/// <summary>
/// Toggle an entry's normalisation. The description reads right both ways.
/// </summary>
public sealed class SetWaveBankEntryNormalizeEdit : IEdit
{
    private bool from;

    public SetWaveBankEntryNormalizeEdit(Guid entryId, bool normalize)
    {
        EntryId = entryId;
        Normalize = normalize;
    }

    public Guid EntryId { get; }

    public bool Normalize { get; }

    public string Description => Normalize ? "normalise wave" : "stop normalising wave";

    public void Apply(Song song)
    {
        var entry = WaveBankTargets.RequireEntry(song, EntryId);
        // The prior value is read at Apply, so Revert restores whatever was there even when
        // Normalize already matched it and Apply changed nothing.
        from = entry.Normalize;
        entry.Normalize = Normalize;
    }

    public void Revert(Song song) => WaveBankTargets.RequireEntry(song, EntryId).Normalize = from;
}

/// <summary>
/// Set a channel device's pattern editor preference.
/// </summary>
public sealed class SetDevicePatternEditorEdit : IEdit
{
    /// <summary>
    /// Both values come from the caller, so Revert sets From as given without reading the device's
    /// current state.
    /// </summary>
    public SetDevicePatternEditorEdit(Guid channelId, Guid deviceId, PatternEditorKind from, PatternEditorKind to)
    {
        ChannelId = channelId;
        DeviceId = deviceId;
        From = from;
        To = to;
    }

    public Guid ChannelId { get; }

    public Guid DeviceId { get; }

    public PatternEditorKind From { get; }

    public PatternEditorKind To { get; }

    public string Description => "set pattern editor";

    public void Apply(Song song) =>
        EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId).PatternEditor = To;

    public void Revert(Song song) =>
        EditTargets.RequireDevice(EditTargets.RequireChannel(song, ChannelId), DeviceId).PatternEditor = From;
}
