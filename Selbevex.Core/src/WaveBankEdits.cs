/*
 * Three undoable edits act on a song's wave bank: adding an entry, setting an entry's tempo
 * fields, and replacing its audio. Each Apply reads the entry's current values into private fields
 * before writing, and Revert writes those back, so Revert must follow Apply on the same instance.
 * Entries are found by Id through WaveBankTargets.RequireEntry each time. The add and replace
 * edits accept a following follow-up tempo edit for the same entry through TryCoalesceWith.
 */
namespace Selbevex.Core;

public sealed class AddWaveBankEntryEdit(WaveBankEntry entry) : IEdit
{
    public WaveBankEntry Entry { get; } = entry ?? throw new ArgumentNullException(nameof(entry));
    public string Description => "add wave";

    public void Apply(Song song) => song.WaveBank.Entries.Add(Entry);

    /// <summary>
    /// The entry is looked up by Id in the song at revert time, rather than removing the held Entry
    /// reference directly.
    /// </summary>
    public void Revert(Song song) => song.WaveBank.Entries.Remove(WaveBankTargets.RequireEntry(song, Entry.Id));

    /// <summary>
    /// A conversion places the sound and declares its tempo as one gesture: executing it
    /// in the App edits the wave, then sets the tempo.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
        => next is SetWaveBankEntryTempoEdit { IsFollowUp: true } tempo && tempo.EntryId == Entry.Id;
}

/// <param name="isFollowUp">
/// Produced by a gesture that also moved bytes (converting a file), so that one undo
/// reverts it together with the change. A deliberate header edit does not carry this.
/// </param>
public sealed class SetWaveBankEntryTempoEdit(
    Guid entryId,
    double? declaredBars,
    double? sourceBpm,
    BpmSource source,
    bool isFollowUp = false) : IEdit
{
    public bool IsFollowUp { get; } = isFollowUp;
    public Guid EntryId { get; } = entryId;
    public double? DeclaredBars { get; } = declaredBars;
    public double? SourceBpm { get; } = sourceBpm;
    public BpmSource Source { get; } = source;
    /// <summary>
    /// Filled by Apply; if Revert ran without a prior Apply, it would write null bars and BPM and
    /// the default BpmSource.
    /// </summary>
    private double? oldBars, oldBpm;
    private BpmSource oldSource;
    public string Description => "set sample tempo";

    public void Apply(Song song)
    {
        var entry = WaveBankTargets.RequireEntry(song, EntryId);
        oldBars = entry.DeclaredBars;
        oldBpm = entry.SourceBpm;
        oldSource = entry.BpmSource;
        entry.DeclaredBars = DeclaredBars;
        entry.SourceBpm = SourceBpm;
        entry.BpmSource = Source;
    }

    public void Revert(Song song)
    {
        var entry = WaveBankTargets.RequireEntry(song, EntryId);
        entry.DeclaredBars = oldBars;
        entry.SourceBpm = oldBpm;
        entry.BpmSource = oldSource;
    }
}

public sealed class ReplaceWaveBankEntryAudioEdit : IEdit
{
    /// <summary>
    /// Private so that callers go through one of the two factories, which pick either embedded PCM
    /// or a pack reference.
    /// </summary>
    private ReplaceWaveBankEntryAudioEdit(Guid entryId, byte[]? pcm, int sampleRate, Guid? packId, Guid? loopId)
    { EntryId = entryId; Pcm = pcm; SampleRate = sampleRate; PackId = packId; LoopId = loopId; }

    public static ReplaceWaveBankEntryAudioEdit Embedded(Guid entryId, byte[] pcm, int sampleRate)
        => new(entryId, pcm ?? throw new ArgumentNullException(nameof(pcm)), sampleRate, null, null);

    /// <summary>
    /// A pack reference carries no PCM and always records a sample rate of 44100.
    /// </summary>
    public static ReplaceWaveBankEntryAudioEdit PackReferenced(Guid entryId, Guid? packId, Guid? loopId)
        => new(entryId, null, 44100, packId, loopId);

    public Guid EntryId { get; }
    public byte[]? Pcm { get; }
    public int SampleRate { get; }
    public Guid? PackId { get; }
    public Guid? LoopId { get; }
    public string Description => "replace wave audio";
    private byte[]? fromPcm;
    private int fromSampleRate;
    private Guid? fromPackId, fromLoopId;
    private double? fromDeclaredBars, fromSourceBpm;
    private BpmSource fromBpmSource;

    /// <summary>
    /// Set by TryCoalesceWith and replayed at the end of Apply, after the tempo fields have been
    /// reset.
    /// </summary>
    private SetWaveBankEntryTempoEdit? followUp;

    public void Apply(Song song)
    {
        var entry = WaveBankTargets.RequireEntry(song, EntryId);
        fromPcm = entry.Pcm;
        fromSampleRate = entry.SampleRate;
        fromPackId = entry.PackId;
        fromLoopId = entry.LoopId;
        fromDeclaredBars = entry.DeclaredBars;
        fromSourceBpm = entry.SourceBpm;
        fromBpmSource = entry.BpmSource;
        entry.Pcm = Pcm;
        entry.SampleRate = SampleRate;
        entry.PackId = PackId;
        entry.LoopId = LoopId;
        // The new audio starts with no tempo declaration; a coalesced follow-up then writes its
        // own values over these.
        entry.DeclaredBars = null;
        entry.SourceBpm = null;
        entry.BpmSource = BpmSource.None;
        followUp?.Apply(song);
    }

    /// <summary>
    /// followUp is not reverted separately: the restored tempo fields were captured before it ran,
    /// so its change is undone here too.
    /// </summary>
    public void Revert(Song song)
    {
        var entry = WaveBankTargets.RequireEntry(song, EntryId);
        entry.Pcm = fromPcm;
        entry.SampleRate = fromSampleRate;
        entry.PackId = fromPackId;
        entry.LoopId = fromLoopId;
        entry.DeclaredBars = fromDeclaredBars;
        entry.SourceBpm = fromSourceBpm;
        entry.BpmSource = fromBpmSource;
    }

    public bool TryCoalesceWith(IEdit next)
    {
        if (next is not SetWaveBankEntryTempoEdit { IsFollowUp: true } tempo || tempo.EntryId != EntryId)
            return false;
        // Only the latest accepted follow-up is kept; a second one replaces the first.
        followUp = tempo;
        return true;
    }
}
