namespace Selbevex.Core;

/// <summary>
/// Putting a pack loop into the open song.
///
/// <see cref="Plan(Song, LoopPackManifest, Song, Guid, int, out string)"/> plans one clip of a
/// pack loop at a chosen bar. The loop's group gets a locked, collapsed folder channel under the
/// master if it has none yet; the loop's instrument is copied from the pack song under that
/// folder the first time it is needed; and the loop's pattern is copied in when the song does
/// not have it yet. A clip is refused when the group's lanes are already playing at its bar.
///
/// Every dependency of the instrument copy is pulled in along the way: the component modules
/// each chain device sources, and the SoundFonts and sample banks its components point at — but
/// only where the song does not already have something with the same id, because a dependency
/// with the same id is the same object, not a colliding sibling.
/// </summary>
public static class LoopPackImport
{
    /// <summary>The manifest's group-folder channel in <paramref name="song"/>, or <c>null</c> if
    /// the group has not been brought in yet.</summary>
    public static Channel? FindGroupFolder(Song song, Guid packId, string group)
    {
        ArgumentNullException.ThrowIfNull(song);
        // The first channel matching pack and group, ignoring case, whose binding has no source
        // channel.
        return song.Channels.Find(c => c.Pack is { } p && p.PackId == packId
            && p.SourceChannelId == Guid.Empty && string.Equals(p.Group, group, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The instrument copy for one source channel, or <c>null</c> if it has not been
    /// added yet.</summary>
    public static Channel? FindInstrument(Song song, Guid packId, Guid sourceChannelId)
    {
        ArgumentNullException.ThrowIfNull(song);
        // Instruments match on pack and source channel only, not group. Each source channel gets
        // at most one copy per pack in a song.
        return song.Channels.Find(c => c.Pack is { } p && p.PackId == packId && p.SourceChannelId == sourceChannelId);
    }

    /// <summary>One pack <b>group</b> channel — an empty, locked, collapsed folder, its
    /// <see cref="PackBinding.SourceChannelId"/> empty — the channel every member of
    /// <paramref name="group"/> lives under.</summary>
    public static Channel NewGroupFolder(LoopPackManifest manifest, string group, Guid parentId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return BuildGroupFolder(manifest, group, parentId);
    }

    private static Channel BuildGroupFolder(LoopPackManifest manifest, string group, Guid masterId)
    {
        // A group missing from the manifest still gets a folder, named after the group key, with
        // colour 0.
        var definition = manifest.Group(group);
        return new Channel
        {
            Name = definition?.Name.Length > 0 ? definition.Name : group,
            ParentId = masterId,
            ColorArgb = definition?.ColorArgb ?? 0,
            HoistsDescendantClips = true,
            IsCollapsed = true,
            Pack = new PackBinding { PackId = manifest.Id, Group = group, Locked = true, PackVersion = manifest.Version },
        };
    }

    /// <summary>
    /// Plans adding one clip of <paramref name="loopId"/> from <paramref name="manifest"/> at
    /// <paramref name="bar"/>, on the instrument named by the loop's channel.
    ///
    /// Returns <c>null</c>, with <paramref name="reason"/> set, when <paramref name="loopId"/>
    /// names no loop or a withdrawn one, when the pack does not carry the loop's instrument or
    /// pattern, when the song has no master, or when the group's existing lanes already play at
    /// that bar.
    ///
    /// <paramref name="packSong"/> is the parsed song of the pack: where the loop's pattern comes
    /// from when the song has none by that id yet, and where the loop's instrument and its
    /// dependencies come from.
    /// </summary>
    public static ImportPackLoopEdit? Plan(Song song, LoopPackManifest manifest, Song packSong,
        Guid loopId, int bar, out string reason)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(packSong);

        reason = "";
        var loop = manifest.Loop(loopId);
        if (loop is null) { reason = "That loop is not in this pack."; return null; }
        if (loop.Tombstone) { reason = $"\"{loop.Name}\" was withdrawn from this pack."; return null; }
        // The instrument travels with the loop, so the pack song has to carry it.
        var source = packSong.Channels.Find(c => c.Id == loop.ChannelId);
        if (source is null) { reason = $"\"{loop.Name}\" names an instrument this pack does not carry."; return null; }

        var master = ChannelTreeMath.Master(song.Channels);
        if (master is null) { reason = "This song has no master channel to hang a pack group off."; return null; }

        // ---- The group channel, if there isn't one yet ----

        var folder = FindGroupFolder(song, manifest.Id, loop.Group);
        // newFolder is non-null only when the folder is created by this plan, and folder is never
        // null after the next line.
        var newFolder = folder is null ? BuildGroupFolder(manifest, loop.Group, master.Id) : null;
        folder ??= newFolder;

        // ---- The loop's channel in this group ----

        var channel = FindInstrument(song, manifest.Id, loop.ChannelId);
        Channel? newChannel = null;
        var definitions = new List<ModuleDefinition>();
        var fonts = new List<SoundFontEntry>();
        var content = new List<ContentRef>();
        if (channel is null)
        {
            // First member in: a copy of the pack's instrument channel, without its clips,
            // bound into the pack and hung under the group folder.
            newChannel = SongSerializer.DeepClone(source);
            newChannel.ParentId = folder.Id;
            newChannel.IsCollapsed = false;
            newChannel.HoistsDescendantClips = false;  // only the group folder hoists
            // The copy starts with no clips; the planned clip is the only one put on it.
            newChannel.Clips = [];
            newChannel.Pack = new PackBinding { PackId = manifest.Id, Group = loop.Group, SourceChannelId = loop.ChannelId };
            // Dependencies are gathered only when the instrument is new. An existing copy is
            // assumed to have brought them already.
            CollectDependencies(song, packSong, manifest, newChannel, definitions, fonts, content);
            channel = newChannel;
        }

        // ---- The pattern ----

        var existing = song.Patterns.Find(p => p.Id == loop.PatternId);
        Pattern? pattern = null;
        if (existing is null)
        {
            // In the pack song but not in this song yet: travels with the import.
            var fromPack = packSong.Patterns.Find(p => p.Id == loop.PatternId);
            if (fromPack is null)
            { reason = $"\"{loop.Name}\" names a pattern this pack does not carry."; return null; }
            pattern = SongSerializer.DeepClone(fromPack);
            existing = pattern;
        }

        // The manifest's bar count wins when positive, otherwise the pattern's. It is rounded up
        // and at least 1, so 2.5 gives 3 and 0 with an empty pattern gives 1.
        var bars = Math.Max(1, (int)Math.Ceiling(loop.Bars > 0 ? loop.Bars : existing.LengthBars));
        // A negative bar is clamped to 0.
        var clip = new LoopClip { Bar = Math.Max(0, bar), LengthBars = bars, PatternId = existing.Id };
        // A freshly planned folder has no lanes yet, so the busy check only runs on an existing
        // one.
        if (newFolder is null && LaneBusy(song, folder, clip))
        { reason = $"The {GroupLabel(manifest, loop.Group)} channel is already playing at bar {clip.Bar}."; return null; }

        return new ImportPackLoopEdit
        {
            Folder = newFolder, Instrument = newChannel, Pattern = pattern,
            Definitions = definitions, SoundFonts = fonts, Content = content,
            ClipChannelId = channel.Id, Clip = clip,
        };
    }

    /// <summary>Whether the lanes of <paramref name="folder"/> already play during the clip's bars.</summary>
    private static bool LaneBusy(Song song, Channel folder, LoopClip clip)
    {
        // Bar 2 for 4 bars checks ticks 384 to 1152.
        var start = clip.Bar * 192;
        return HoistMath.LaneOccupied(song.Channels, folder, start, start + clip.LengthBars * 192);
    }

    private static string GroupLabel(LoopPackManifest manifest, string group)
        => manifest.Group(group) is { } found && found.Name.Length > 0 ? found.Name : group;

    /// <summary>
    /// Brings what the pack channel's instrument needs — the definitions its chain devices source,
    /// their sub-devices, and every SoundFont and sample bank their components point at — from the
    /// pack song, so the song's own dependencies are reused by id and only missing ones travel.
    /// </summary>
    private static void CollectDependencies(Song song, Song packSong, LoopPackManifest manifest,
        Channel instrument, List<ModuleDefinition> definitions, List<SoundFontEntry> fonts, List<ContentRef> content)
    {
        void TakeFont(ModuleInstance component)
        {
            // Fonts are skipped when the song or this plan already has that id. An id the pack
            // song lacks is silently left out.
            if (component.SoundFontId is not { } fontId
                || song.SoundFonts.Exists(r => r.Id == fontId) || fonts.Exists(r => r.Id == fontId)) return;
            var entry = packSong.SoundFonts.Find(r => r.Id == fontId);
            if (entry is not null) fonts.Add(SongSerializer.DeepClone(entry));
        }

        void TakeContent(ModuleInstance component)
        {
            if (component.ContentItemId is not { } itemId
                || song.Content.Exists(r => r.ItemId == itemId) || content.Exists(r => r.ItemId == itemId)) return;
            var bank = packSong.Content.Find(r => r.ItemId == itemId);
            if (bank is not null) content.Add(SongSerializer.DeepClone(bank));
        }

        // walked keeps each definition from being processed twice, even if sub-devices lead back
        // to it.
        var walked = new HashSet<Guid>();
        var queue = new Queue<ChainDevice>(instrument.Chain);
        while (queue.Count > 0)
        {
            var device = queue.Dequeue();
            // A sub-device is still a device of the chain.
            foreach (var sub in device.SubDevices) queue.Enqueue(sub);
            foreach (var component in device.Components) { TakeFont(component); TakeContent(component); }
            if (device.SourceDefinitionId is not { } definitionId || !walked.Add(definitionId)) continue;
            // A definition the song already has is not copied, and its own sub-devices and
            // components are not walked.
            if (song.ModuleDefinitions.Exists(d => d.Id == definitionId)) continue;  // same id — same object

            var definition = packSong.ModuleDefinitions.Find(d => d.Id == definitionId);
            if (definition is null) continue;
            var clone = SongSerializer.DeepClone(definition);
            // Only the copy carries the pack origin and permissions; the pack song's definition is
            // left as it is.
            clone.PackOrigin = new PackOrigin { PackId = manifest.Id, PackName = manifest.Name, Permissions = manifest.Permissions };
            definitions.Add(clone);
            // What this definition points at, in turn.
            foreach (var sub in clone.SubDevices) queue.Enqueue(sub);
            foreach (var component in clone.Components) { TakeFont(component); TakeContent(component); }
        }
    }
}
