namespace Selbevex.Core;

/// <summary>
/// Undo envelope for sample-clip edits. Capturing on first apply (rather than
/// at construction) keeps redo correct: redo re-applies just the intended
/// change rather than re-importing and replacing unrelated song-level edits.
/// </summary>
public sealed class SetSampleClipEdit : IEdit
{
    private SampleLinkSnapshot? before;
    private int beforeOffset;
    private bool captured;

    /// <summary>
    /// Pass <paramref name="contentOffsetTicks"/> only when this edit is
    /// meant to move where playback begins in the source file (for example,
    /// creating a chopped copy). Omit it for splice/trim/fit edits so those
    /// pass the existing content offset through unchanged.
    /// </summary>
    public SetSampleClipEdit(Guid channelId, Guid clipId, SampleClipSource after,
        int? contentOffsetTicks = null, string description = "change sample clip")
    {
        ArgumentNullException.ThrowIfNull(after);
        ChannelId = channelId;
        ClipId = clipId;
        After = after.Clone();
        ContentOffsetTicks = contentOffsetTicks;
        Description = description;
    }

    public Guid ChannelId { get; }
    public Guid ClipId { get; }
    public SampleClipSource After { get; private set; }
    public int? ContentOffsetTicks { get; private set; }
    public string Description { get; }

    public void Apply(Song song)
    {
        var channel = EditTargets.RequireChannel(song, ChannelId);
        var clip = EditTargets.RequireClip(channel, ClipId);
        // The snapshot is taken only on the first Apply, so a redo restores to the state before
        // the edit was first made, not to whatever an earlier Apply left behind.
        if (!captured)
        {
            before = SampleLinkSnapshot.Take(song, channel, clip);
            beforeOffset = clip.ContentOffsetTicks;
            captured = true;
        }

        // This cannot be null here, because the first Apply always sets it in the block above.
        before!.Apply(song, ClipId, After);
        int targetOffset;
        // With no offset given, the clip keeps its current offset. A negative request is floored,
        // so -30 ticks becomes 0.
        if (ContentOffsetTicks.HasValue)
        {
            targetOffset = ContentOffsetTicks.GetValueOrDefault();
            clip.ContentOffsetTicks = Math.Max(0, targetOffset);
        }
    }

    public void Revert(Song song)
    {
        var clip = EditTargets.RequireClip(EditTargets.RequireChannel(song, ChannelId), ClipId);
        before?.Restore(song);
        // The saved offset is written back even when this edit never changed it, which is a no-op
        // in that case.
        clip.ContentOffsetTicks = beforeOffset;
    }

    public bool TryCoalesceWith(IEdit next)
    {
        // The description must also match, so two different kinds of edit on the same clip stay as
        // separate undo steps.
        if (next is not SetSampleClipEdit chained
            || chained.ChannelId != ChannelId
            || chained.ClipId != ClipId
            || chained.Description != Description)
            return false;

        After = chained.After.Clone();
        // A later edit with no offset keeps the earlier one. For example, a chop followed by a
        // trim still undoes to the state before the chop in one step.
        ContentOffsetTicks = chained.ContentOffsetTicks ?? ContentOffsetTicks;
        return true;
    }
}

/// <summary>
/// Undo envelope for the sample-introspection "Fit" button. Bundles every
/// place the fit touches -- the wave-bank entry's tempo/declaration fields and
/// the clip's geometry, along with every linked sample clip's windows -- into
/// one edit, so one Ctrl+Z undoes the whole thing exactly. Capturing on first
/// apply keeps redo correct, same as the other sample edits above.
/// </summary>
public sealed class FitSampleToTempoEdit : IEdit
{
    private SampleLinkSnapshot? beforeSample;
    private int beforeBars;
    private int beforeTicks;
    private double? beforeDeclared;
    private double? beforeBpm;
    private BpmSource beforeSource;
    private bool captured;

    public FitSampleToTempoEdit(Guid channelId, Guid clipId, Guid entryId,
        double? declaredBars, double? sourceBpm, BpmSource source,
        double regionTicks, int lengthBars, int lengthTicks)
    {
        ChannelId = channelId;
        ClipId = clipId;
        EntryId = entryId;
        DeclaredBars = declaredBars;
        SourceBpm = sourceBpm;
        Source = source;
        RegionTicks = regionTicks;
        LengthBars = lengthBars;
        LengthTicks = lengthTicks;
    }

    public Guid ChannelId { get; }
    public Guid ClipId { get; }
    public Guid EntryId { get; }
    public double? DeclaredBars { get; }
    public double? SourceBpm { get; }
    public BpmSource Source { get; }
    public double RegionTicks { get; }
    public int LengthBars { get; }
    public int LengthTicks { get; }

    public string Description => "fit sample to tempo";

    public void Apply(Song song)
    {
        var channel = EditTargets.RequireChannel(song, ChannelId);
        var clip = EditTargets.RequireClip(channel, ClipId);
        var entry = RequireEntry(song);

        // This is captured once, for the same reason as in SetSampleClipEdit. Redo then reuses the
        // original before-state.
        if (!captured)
        {
            beforeSample = SampleLinkSnapshot.Take(song, channel, clip);
            beforeBars = clip.LengthBars;
            beforeTicks = clip.LengthTicks;
            beforeDeclared = entry.DeclaredBars;
            beforeBpm = entry.SourceBpm;
            beforeSource = entry.BpmSource;
            captured = true;
        }

        entry.DeclaredBars = DeclaredBars;
        entry.SourceBpm = SourceBpm;
        entry.BpmSource = Source;

        // Only clips carrying their own sample source get a new region. It is floored at one tick,
        // so 0.4 becomes 1.
        if (clip.Sample is { } instanceOverride)
        {
            var after = instanceOverride.Clone();
            after.RegionTicks = Math.Max(1, RegionTicks);
            beforeSample!.Apply(song, ClipId, after);
        }

        // The length is written whether or not the clip has a sample override.
        clip.LengthBars = LengthBars;
        clip.LengthTicks = LengthTicks;
    }

    public void Revert(Song song)
    {
        var target = EditTargets.RequireChannel(song, ChannelId);
        var clip = EditTargets.RequireClip(target, ClipId);
        var entry = RequireEntry(song);
        beforeSample?.Restore(song);
        clip.LengthBars = beforeBars;
        clip.LengthTicks = beforeTicks;
        entry.DeclaredBars = beforeDeclared;
        entry.SourceBpm = beforeBpm;
        entry.BpmSource = beforeSource;
    }

    private WaveBankEntry RequireEntry(Song song) =>
        song.WaveBank.Entries.Find(e => e.Id == EntryId)
        ?? throw new InvalidOperationException($"Edit target wave bank entry {EntryId} not found in song.");
}

/// <summary>
/// Breaks an instance off a shared (linked) sample definition: gives one clip
/// its own <see cref="SampleClipDefinition"/> (cloned from the shared
/// settings) so its editor changes stop propagating to other clips linked to
/// the same definition. Undo reverts both the re-link and the added
/// definition together; a redone re-apply simply adds another definition and
/// re-links, since the Guid is fixed by the factory.
/// </summary>
public sealed class MakeSampleClipUniqueEdit : IEdit
{
    private Guid? fromDefinitionId;

    public MakeSampleClipUniqueEdit(Guid channelId, Guid clipId, Guid newDefinitionId)
    {
        ChannelId = channelId;
        ClipId = clipId;
        NewDefinitionId = newDefinitionId;
    }

    public Guid ChannelId { get; }
    public Guid ClipId { get; }
    public Guid NewDefinitionId { get; }

    public string Description => "make sample clip unique";

    public void Apply(Song song)
    {
        var clip = EditTargets.RequireClip(EditTargets.RequireChannel(song, ChannelId), ClipId);
        if (clip.Sample is null)
            throw new InvalidOperationException($"Clip {ClipId} is not a sample clip.");

        // This is re-read on every Apply so that Revert can re-link to it. Null means the clip had
        // no shared definition.
        fromDefinitionId = clip.SampleDefinitionId;
        song.SampleClips.Add(new SampleClipDefinition
        {
            Id = NewDefinitionId,
            Source = SampleClipLinks.SharedOf(clip.Sample)
        });
        clip.SampleDefinitionId = NewDefinitionId;
    }

    public void Revert(Song song)
    {
        EditTargets.RequireClip(EditTargets.RequireChannel(song, ChannelId), ClipId).SampleDefinitionId = fromDefinitionId;
        // Removing by id clears the definition added by every redo, because each one reuses the
        // same fixed id.
        song.SampleClips.RemoveAll(d => d.Id == NewDefinitionId);
    }
}
