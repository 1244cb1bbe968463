namespace Selbevex.Core;

/// <summary>
/// Which wave-bank entries a song has no use for, and the one edit that removes them. An entry is removable when it carries embedded PCM, no
/// loop clip or sample clip names it, and its slot lies above the highest slot any module in the song's graph could read.
/// </summary>
public static class WaveBankPruning
{
    /// <summary>The highest wave slot any engine table holds.</summary>
    public const int HighestSlot = 127;

    /// <summary>The module types that read a wave slot.</summary>
    public static readonly IReadOnlySet<string> SlotReaderTypes = new HashSet<string>(StringComparer.Ordinal) { "gen.wavebank", "gen.wavetable" };

    /// <summary>
    /// The embedded entries no loop clip or sample clip names and whose slot lies above <see cref="HighestReachableSlot"/>; such entries at or
    /// below that slot are counted as kept for slots.
    /// </summary>
    public static Report Find(Song song)
    {
        // Entries named by any loop clip (a channel clip's Sample) or any sample clip are never
        // removable, whatever their slot.
        ArgumentNullException.ThrowIfNull(song);

        var derived = new HashSet<Guid>();
        foreach (var channel in song.Channels)
            foreach (var clip in channel.Clips)
                if (clip.Sample != null) derived.Add(clip.Sample.EntryId);
        foreach (var clip in song.SampleClips) derived.Add(clip.Source.EntryId);

        var reachable = HighestReachableSlot(song);
        var removable = new List<WaveBankEntry>();
        var kept = 0;
        long bytes = 0;
        var entries = song.WaveBank.Entries;
        // The list position is the slot. With reachable 5, an unnamed embedded entry at index 7 is
        // removable and one at index 3 is counted as kept.
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            var weight = EmbeddedBytes(entry);
            // Entries without embedded PCM are neither removed nor counted as kept, and neither
            // are named ones.
            if (weight == 0 || derived.Contains(entry.Id)) continue;
            if (index <= reachable) { kept++; continue; }
            removable.Add(entry);
            bytes += weight;
        }
        return new Report(removable, kept, bytes);
    }

    /// <summary>The pass as one undoable edit over what <see cref="Find"/> found now — or null when nothing is removable.</summary>
    public static RemoveUnusedWavesEdit? Edit(Song song)
    {
        var report = Find(song);
        // The ids are fixed now; Apply removes them by id from whatever the bank holds then.
        return report.Removable.Count == 0 ? null : new RemoveUnusedWavesEdit(report.Removable.Select(static e => e.Id));
    }

    /// <summary>What the pass would remove now, what it keeps because of slots, and the bytes it would free.</summary>
    public sealed record Report(IReadOnlyList<WaveBankEntry> Removable, int KeptForSlots, long Bytes);

    /// <summary>The embedded PCM an entry carries, both encodings.</summary>
    public static long EmbeddedBytes(WaveBankEntry entry) => (entry.Pcm?.Length ?? 0) + (entry.PcmWv?.Length ?? 0);

    /// <summary>
    /// The highest wave slot any module in the song's graph could read; -1 when there is no reader. A reader inside a module definition or a
    /// nested chain, an unknown user module, an automated slot port, or any wire other than a plain pitch wire into 'sample' makes the whole
    /// bank reachable. An unwired slot port reads its parameter (or its default), a plain pitch wire the channel's highest note.
    /// </summary>
    public static int HighestReachableSlot(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        // -1 puts every index above the reachable slot, so with no reader every unnamed embedded
        // entry is removable.
        if (!HasSlotReaders(song)) return -1;
        // A definition can be instantiated anywhere, so a reader inside one is not analysed per
        // port.
        if (song.ModuleDefinitions.Any(d => d.Components.Any(c => SlotReaderTypes.Contains(c.ModuleTypeId) || AnyNested(c.Chain))
                || AnyNested(d.SubDevices)))
            return HighestSlot;
        // Readers in a channel's Modules list are likewise not analysed per port; only chain
        // components are.
        if (song.Channels.Any(c => c.Modules.Any(m => SlotReaderTypes.Contains(m.ModuleTypeId) || IsUnknownUser(song, m.ModuleTypeId))))
            return HighestSlot;
        var reachable = -1;
        foreach (var channel in song.Channels)
        {
            foreach (var device in channel.Chain)
            {
                if (AnyNested(device.SubDevices)) return HighestSlot;
                foreach (var component in device.Components)
                {
                    if (IsUnknownUser(song, component.ModuleTypeId) || AnyNested(component.Chain)) return HighestSlot;
                    string? port = component.ModuleTypeId switch
                    {
                        "gen.wavebank" => "sample",
                        "gen.wavetable" => "wtSource",
                        _ => null,
                    };
                    if (port is null) continue;
                    // Automation can move the slot to any value, so nothing bounds it.
                    if (channel.AutomationLanes.Any(lane => lane.ModuleInstanceId == component.Id && lane.ParamId == port)) return HighestSlot;
                    var wires = device.Wires.Where(w => w.ToModuleId == component.Id && w.ToPortId == port).ToList();
                    if (wires.Count == 0)
                    {
                        // An unwired port's parameter is floored, so 3.7 reads slot 3. Without the
                        // parameter, 'sample' counts as slot 0 and 'wtSource' as -1, which adds
                        // nothing.
                        reachable = Math.Max(reachable, (int)Math.Floor(component.Params.TryGetValue(port, out var fallback) ? fallback : port == "sample" ? 0f : -1f));
                        continue;
                    }
                    // Only plain pitch wires into 'sample' are bounded, by the channel's highest note; anything else may reach the whole bank.
                    if (port != "sample" || !wires.All(static w => w is { FromModuleId: null, FromPortId: "pitch", ScaleMin: null, ScaleMax: null })) return HighestSlot;
                    // A channel with no notes still counts slot 0 as read.
                    reachable = Math.Max(reachable, Math.Max(0, HighestPitch(song, channel)));
                }
            }
        }
        // A parameter or pitch above 127 still reaches no further than the top slot.
        return Math.Min(reachable, HighestSlot);
    }

    /// <summary>A user module whose definition id does not parse or names no definition in the song.</summary>
    private static bool IsUnknownUser(Song song, string? type) => type != null && type.StartsWith("user.", StringComparison.Ordinal)
        && (!Guid.TryParse(type.AsSpan(5), out var definition) || !song.ModuleDefinitions.Any(d => d.Id == definition));

    /// <summary>The highest pitch among the notes of patterns the channel's clips or pattern bank use; -1 when there is none.</summary>
    private static int HighestPitch(Song song, Channel channel)
    {
        // Clips without a pattern contribute no notes.
        var clipPatterns = new HashSet<Guid>(channel.Clips.Where(static c => c.PatternId != null).Select(static c => c.PatternId!.Value));
        var highest = -1;
        foreach (var pattern in song.Patterns)
            if (clipPatterns.Contains(pattern.Id) || PatternBank.Holds(channel, pattern.Id))
                foreach (var note in pattern.Notes) highest = Math.Max(highest, (int)Math.Ceiling(note.Pitch));
        return highest;
    }

    /// <summary>
    /// True when the song could have any slot reader at all — an instance of a slot-reading module type or an unknown user module, anywhere in
    /// a channel's modules and chain or in a module definition's components and subdevices, nested chains included.
    /// </summary>
    public static bool HasSlotReaders(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        // Only definition ids present in the song make a "user." module known.
        var known = new HashSet<Guid>(song.ModuleDefinitions.Select(static d => d.Id));
        foreach (var channel in song.Channels)
            if (Subtree(channel.Modules, channel.Chain)) return true;
        return song.ModuleDefinitions.Any(d => Subtree(d.Components, d.SubDevices));

        bool Subtree(IEnumerable<ModuleInstance> components, IEnumerable<ChainDevice> subDevices)
        {
            foreach (var instance in components)
            {
                // A null type becomes "", which never starts with "user.", so it counts only if it
                // is a listed reader type.
                if (SlotReaderTypes.Contains(instance.ModuleTypeId)
                    || (instance.ModuleTypeId ?? "").StartsWith("user.", StringComparison.Ordinal)
                        && (!Guid.TryParse((instance.ModuleTypeId ?? "")["user.".Length..], out var definition) || !known.Contains(definition))
                    || instance.Chain.Any(d => Subtree(d.Components, d.SubDevices))) return true;
            }
            return subDevices.Any(d => Subtree(d.Components, d.SubDevices));
        }
    }

    /// <summary>True when any of the devices, recursively through component chains and subdevices, holds a slot-reading module type.</summary>
    internal static bool AnyNested(IEnumerable<ChainDevice> devices) => devices.Any(d => d.Components.Any(c => SlotReaderTypes.Contains(c.ModuleTypeId)
            || AnyNested(c.Chain)) || AnyNested(d.SubDevices));
}
