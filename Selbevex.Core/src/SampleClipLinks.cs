namespace Selbevex.Core;

/// <summary>
/// The model-side home of linked sample clips. A sample clip is an instance of a
/// <see cref="SampleClipDefinition"/>. The definition's shared spec applies to every instance,
/// while each clip's fades stay its own.
/// </summary>
public static class SampleClipLinks
{
    /// <summary>
    /// The <b>shared</b> part of a clip's source spec: a copy with the fades reset, since fades
    /// stay local to the clip.
    /// </summary>
    public static SampleClipSource SharedOf(SampleClipSource source)
    {
        // Fades are left out of a definition so that one clip's fade edit never reaches its
        // siblings.
        ArgumentNullException.ThrowIfNull(source);

        // Cloned so that the caller's source keeps its own fades.
        var shared = source.Clone();
        // Fades are local: authored per clip, never per source.
        shared.FadeInTicks = 0;
        shared.FadeOutTicks = 0;
        shared.FadeInShape = SampleFadeShape.Linear;
        shared.FadeOutShape = SampleFadeShape.Linear;
        return shared;
    }

    /// <summary>
    /// Re-stamps an instance's own fades over a definition's shared part, the inverse of
    /// <see cref="SharedOf"/>. The fades keep the clip's values and everything else is the
    /// definition's.
    /// </summary>
    public static SampleClipSource Resolve(SampleClipSource shared, SampleClipSource own)
    {
        ArgumentNullException.ThrowIfNull(shared);

        var resolved = shared.Clone();
        // A null own yields the same defaults SharedOf writes, so Resolve(shared, null) equals a
        // plain clone of shared.
        resolved.FadeInTicks = own?.FadeInTicks ?? 0;
        resolved.FadeOutTicks = own?.FadeOutTicks ?? 0;
        resolved.FadeInShape = own?.FadeInShape ?? SampleFadeShape.Linear;
        resolved.FadeOutShape = own?.FadeOutShape ?? SampleFadeShape.Linear;
        return resolved;
    }

    /// <summary>
    /// True when the two sources agree on every attribute outside the per-clip fades: entry,
    /// region, region ticks, pitch, pitch correction, algorithm, formants, gain, pan, reverse,
    /// intro start and cue markers.
    /// </summary>
    public static bool SameShared(SampleClipSource a, SampleClipSource b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // Fades are left out on purpose. Two instances with different fades still count as sharing
        // one spec.
        return a.EntryId == b.EntryId
            && a.RegionStart == b.RegionStart
            && a.RegionEnd == b.RegionEnd
            && a.RegionStartFraction == b.RegionStartFraction
            && a.RegionEndFraction == b.RegionEndFraction
            && a.RegionTicks == b.RegionTicks
            && a.PitchCents == b.PitchCents
            && a.PitchCorrection == b.PitchCorrection
            && a.Algorithm == b.Algorithm
            && a.PreserveFormants == b.PreserveFormants
            && a.GainDb == b.GainDb
            && a.Pan == b.Pan
            && a.Reverse == b.Reverse
            && a.IntroStart == b.IntroStart
            && SampleClipSource.SameCues(a, b);
    }

    /// <summary>A clip's definition, or null for a missing or orphan id.</summary>
    public static SampleClipDefinition Find(Song song, Guid? id)
    {
        ArgumentNullException.ThrowIfNull(song);
        if (id is not { } definitionId) return null;
        foreach (var candidate in song.SampleClips)
            if (candidate.Id == definitionId) return candidate;
        return null;
    }

    /// <summary>
    /// Every sample clip, on every lane, that is an instance of the definition.
    /// </summary>
    public static List<(Channel Channel, LoopClip Clip)> InstancesOf(
        Song song,
        Guid definitionId)
    {
        ArgumentNullException.ThrowIfNull(song);
        var found = new List<(Channel, LoopClip)>();
        foreach (var lane in song.Channels)
            foreach (var clip in lane.Clips)
                if (clip.Sample is not null && clip.SampleDefinitionId == definitionId)
                    found.Add((lane, clip));

        return found;
    }

    /// <summary>
    /// How many sample clips play this clip's definition. Returns 0 for a clip that is not a
    /// sample clip and 1 for an unlinked one. Otherwise it is at least 1, the clip itself.
    /// </summary>
    public static int InstanceCount(Song song, LoopClip clip)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(clip);
        if (clip.Sample is null) return 0;
        // A sample clip with no id is its own only player.
        if (clip.SampleDefinitionId is not { } id) return 1;

        var count = 0;
        foreach (var lane in song.Channels)
            foreach (var other in lane.Clips)
                if (other.Sample is not null && other.SampleDefinitionId == id) count++;

        // The clip may not be placed in the song yet, so a count of 0 is raised to 1 to cover the
        // clip itself.
        return Math.Max(1, count);
    }

    /// <summary>
    /// Gives a sample clip a definition if it has none. The clip keeps or gets an id, and a
    /// missing definition is created from the clip's shared part (<see cref="SharedOf"/>) and
    /// returned. When the definition already exists, the clip's spec is refreshed from it and
    /// null is returned. A clip that is not a sample clip loses its id, and null is returned.
    /// </summary>
    public static SampleClipDefinition Adopt(Song song, LoopClip clip)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(clip);
        if (clip.Sample is null)
        {
            clip.SampleDefinitionId = null;
            return null;
        }

        // The id is set before the lookup. A clip whose id names a missing definition gets one
        // recreated under that same id, which re-links it instead of minting a new id.
        var id = clip.SampleDefinitionId ?? Guid.NewGuid();
        clip.SampleDefinitionId = id;

        var existing = Find(song, clip.SampleDefinitionId);
        if (existing is not null)
        {
            // The definition already owns the shared part; refresh the clip's own copy from it.
            clip.Sample = Resolve(existing.Source, clip.Sample);
            return null;
        }

        SampleClipDefinition created = new()
        {
            Id = clip.SampleDefinitionId.Value,
            Source = SharedOf(clip.Sample),
        };
        song.SampleClips.Add(created);
        return created;
    }

    /// <summary>
    /// Rebuilds a song's sample directory from its clips. Every clip is adopted
    /// (<see cref="Adopt"/>), and every definition that no clip plays any more is removed.
    /// </summary>
    public static void Normalize(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        HashSet<Guid> played = [];
        // Clips are visited in lane order. The first clip with a given id creates its definition
        // from its own spec, and later clips with that id are refreshed to match it.
        foreach (var channel in song.Channels)
            foreach (var clip in channel.Clips)
            {
                // Adopt mints a definition or refreshes the clip from its existing one.
                Adopt(song, clip);
                // After Adopt, only sample clips carry an id, so played holds only ids of sample
                // clips.
                if (clip.SampleDefinitionId is { } definition) played.Add(definition);
            }

        // Definitions nothing plays are dropped.
        song.SampleClips.RemoveAll(definition => !played.Contains(definition.Id));
    }
}
