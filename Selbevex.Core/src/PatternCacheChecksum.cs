namespace Selbevex.Core;

/// <summary>
/// Checksums that key a pattern's rendered-bar caches.
/// </summary>
public static class PatternCacheChecksum
{
    /// <summary>
    /// Salt mixed into a body checksum to derive the tail checksum, so neither cache
    /// mistakes the body for the tail.
    /// </summary>
    private const int TailScopeSalt = 2;

    /// <summary>
    /// This is one scratch list per thread, reused across calls. AddDevice clears it before
    /// recursing into nested chains, so a nested call never sees an outer module's keys.
    /// </summary>
    [ThreadStatic]
    private static List<string>? t_sortedKeys;

    /// <param name="songTimeStretch">Under a song-key stretch, a generator that keeps the song key
    /// mixes a stretch salt, and a pattern that plays a streamed looping bank entry also mixes the
    /// bank's stretch version.</param>
    public static long ComputeBodyChecksum(Pattern pattern, ChainDevice? generator, WaveBank? bank = null,
        bool songTimeStretch = false, int bankStretchVersion = 0)
    {
        var h = DeterministicHash.Create();
        // The order of these sections is part of the key. Reordering them changes every body
        // checksum and orphans existing caches.
        AddPatternNotes(ref h, pattern);
        AddDevice(ref h, generator);
        AddShapedBankEntries(ref h, pattern, bank);
        // The salt is mixed only under a song-key stretch, so a stretched render and an
        // unstretched one of the same pattern get distinct keys.
        if (songTimeStretch && FollowsSongKey(generator)) h.Add(29012);
        // A stretch version of 0 adds nothing here, so it keys the same as no bank stretch.
        if (songTimeStretch && bankStretchVersion > 0 && SelectsStretchedPackLoop(pattern, bank))
        {
            h.Add(24446);
            h.Add(bankStretchVersion);
        }
        return h.ToHash();
    }

    /// <summary>Whether this pattern plays, on this bank, a looping entry with no PCM held, which
    /// streams under a song-key stretch.</summary>
    private static bool SelectsStretchedPackLoop(Pattern pattern, WaveBank? bank)
    {
        // This early return also keeps Count - 1 from being -1, where Math.Clamp would throw
        // because max would be below min.
        if (bank is null || bank.Entries.Count == 0) return false;
        foreach (Note note in pattern.Notes)
        {
            // The cast truncates the pitch and clamps it onto the entry range, so out-of-range
            // pitches pick the first or last entry. This must map the same way as
            // AddShapedBankEntries.
            WaveBankEntry entry = bank.Entries[Math.Clamp((int)note.Pitch, 0, bank.Entries.Count - 1)];
            if (entry.LoopId.HasValue && entry.Pcm is null && entry.PcmWv is null) return true;
        }
        return false;
    }

    /// <summary>Whether the generator keeps the song key: any of its components with a
    /// "keepKey" parameter of 1.5 or more.</summary>
    private static bool FollowsSongKey(ChainDevice? generator)
    {
        if (generator is null) return false;
        foreach (ModuleInstance m in generator.Components)
        {
            if (m.Params.TryGetValue("keepKey", out float keep) && keep >= 1.5f) return true;
        }
        return false;
    }

    /// <summary>
    /// Mixes into the body checksum the shaping inputs and declared bars of exactly the bank
    /// entries this pattern plays.
    /// </summary>
    private static void AddShapedBankEntries(ref DeterministicHash h, Pattern pattern, WaveBank? bank)
    {
        if (bank is null || bank.Entries.Count == 0) return;
        foreach (Note note in pattern.Notes)
        {
            int i = Math.Clamp((int)note.Pitch, 0, bank.Entries.Count - 1);
            WaveBankEntry entry = bank.Entries[i];
            if (WaveBankMath.NeedsShaping(entry))
            {
                // The entry index comes before each field group, so the key records which entry
                // the values came from. A note repeating an entry mixes it again.
                h.Add(i);
                h.Add(entry.Normalize);
                h.Add(entry.SourceLengthFrames);
            }
            if (entry.DeclaredBars is { } bars)
            {
                h.Add(i);
                h.Add(bars);
            }
        }
    }

    private static void AddPatternNotes(ref DeterministicHash h, Pattern pattern)
    {
        h.Add(pattern.LengthBars);
        // The note count precedes the notes, so one pattern's notes cannot run into the device
        // fields that follow.
        h.Add(pattern.Notes.Count);
        foreach (Note n in pattern.Notes)
        {
            h.Add(n.Pitch);
            h.Add(n.StartBeats);
            h.Add(n.LengthBeats);
            h.Add(n.Velocity);
            h.Add(n.SliceOffset);
            var bend = n.Bend;
            // A null bend and an empty bend both mix a single 0, so they share a key.
            if (bend is { Count: > 0 })
            {
                h.Add(bend.Count);
                foreach (BendVertex v in bend) { h.Add(v.Beats); h.Add(v.Semitones); h.Add(v.Curvature); }
            }
            else h.Add(0);
        }
    }

    /// <summary>Ordinal order for sorting parameter keys.</summary>
    private static readonly System.Comparison<string> OrdinalOrder = string.CompareOrdinal;

    /// <summary>
    /// One voice woven into a shared bar (see <see cref="ComputeMergedBarChecksum"/>): its pattern and
    /// its phase.
    /// </summary>
    public readonly record struct MergedBarContributor(Pattern Pattern, int Phase);

    /// <summary>
    /// The checksum of a bar that plays several voices at once: one bar cache holds the whole
    /// arrangement, so the key records every voice's notes and phase.
    /// </summary>
    public static long ComputeMergedBarChecksum(IReadOnlyList<MergedBarContributor> contributors,
        ChainDevice? generator)
    {
        ArgumentNullException.ThrowIfNull(contributors);
        var h = DeterministicHash.Create();
        // Contributors are mixed in list order. The same voices given in a different order produce
        // a different checksum.
        h.Add(contributors.Count);
        for (int i = 0; i < contributors.Count; i++)
        {
            var (pattern, phase) = contributors[i];
            h.Add(phase);
            AddPatternNotes(ref h, pattern);
        }
        AddDevice(ref h, generator);
        return h.ToHash();
    }

    /// <summary>The chain's instrument: its first device, or null when the chain is empty.</summary>
    public static ChainDevice? GeneratorDevice(Channel channel) =>
        channel.Chain.Count > 0 ? channel.Chain[0] : null;

    /// <summary>
    /// Mixes the tail salt into an already-computed body checksum, so a caller can compute the body
    /// checksum once and derive both keys from it.
    /// </summary>
    public static long ComputeTailChecksum(long bodyChecksum)
    {
        var h = DeterministicHash.Create();
        // For example, a body checksum B gives hash(B, 2), so the tail key is always derivable
        // from the body key alone.
        h.Add(bodyChecksum);
        h.Add(TailScopeSalt);
        return h.ToHash();
    }

    private static void AddDevice(ref DeterministicHash h, ChainDevice? device)
    {
        // A missing generator still mixes a value, so the fields that follow keep a fixed
        // position.
        if (device == null) { h.Add(0); return; }
        h.Add(device.Id);
        h.Add((int)device.Kind);
        h.Add(device.Components.Count);
        foreach (ModuleInstance m in device.Components)
        {
            h.Add(m.Id);
            h.Add(m.ModuleTypeId);
            if (!string.IsNullOrEmpty(m.LuaSource)) h.Add(m.LuaSource);
            if (m.ImportedWavetable != null) h.AddBytes(m.ImportedWavetable);
            if (m.LuaFile is { } file) { h.Add(file.Format); h.AddBytes(file.Data); }
            if (!string.IsNullOrEmpty(m.ExternalState)) { h.Add(m.ExternalState.Length); h.Add(m.ExternalState); }
            var paramKeys = t_sortedKeys ??= new List<string>();
            paramKeys.Clear();
            foreach (var p in m.Params.Keys) paramKeys.Add(p);
            // Dictionary key order is not guaranteed. An ordinal sort gives a culture-independent,
            // repeatable order.
            paramKeys.Sort(OrdinalOrder);
            foreach (var pk in paramKeys) { h.Add(pk); h.Add(m.Params[pk]); }
            paramKeys.Clear();
            h.Add(m.Chain.Count);
            foreach (ChainDevice dev in m.Chain) AddDevice(ref h, dev);
        }
        h.Add(device.Wires.Count);
        foreach (Wire w in device.Wires)
        {
            h.AddNullableGuid(w.FromModuleId);
            h.Add(w.FromPortId);
            h.AddNullableGuid(w.ToModuleId);
            h.Add(w.ToPortId);
            h.AddNullableFloat(w.ScaleMin);
            h.AddNullableFloat(w.ScaleMax);
        }
        h.Add(device.SubDevices.Count);
        foreach (ChainDevice s in device.SubDevices) AddDevice(ref h, s);
    }
}
