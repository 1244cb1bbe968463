namespace Selbevex.Core;

/// <summary>
/// Undo envelope for an edit of a sample clip's audio: the edited audio joins the wave bank as a
/// new entry and the clip (with its linked clips) plays it, its cues mapped across the edit. Undo
/// takes the entry out again and gives the clips back their sources. Capturing on first apply
/// keeps redo correct, as in <see cref="SetSampleClipEdit"/>.
/// </summary>
public sealed class EditSampleAudioEdit : IEdit
{
    private SampleLinkSnapshot? before;

    public EditSampleAudioEdit(Guid channelId, Guid clipId, WaveBankEntry entry, SampleClipSource cues, string description)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(cues);
        ChannelId = channelId;
        ClipId = clipId;
        Entry = entry;
        After = cues.Clone();
        After.EntryId = entry.Id;
        Description = description;
    }

    public Guid ChannelId { get; }
    public Guid ClipId { get; }

    /// <summary>The wave-bank entry holding the edited audio.</summary>
    public WaveBankEntry Entry { get; }

    /// <summary>The clip's source after the edit, playing <see cref="Entry"/>.</summary>
    public SampleClipSource After { get; }

    public string Description { get; }

    public void Apply(Song song)
    {
        var channel = EditTargets.RequireChannel(song, ChannelId);
        var clip = EditTargets.RequireClip(channel, ClipId);
        before ??= SampleLinkSnapshot.Take(song, channel, clip);
        if (!song.WaveBank.Entries.Contains(Entry)) song.WaveBank.Entries.Add(Entry);
        before.Apply(song, ClipId, After);
    }

    public void Revert(Song song)
    {
        before?.Restore(song);
        song.WaveBank.Entries.Remove(Entry);
    }
}
