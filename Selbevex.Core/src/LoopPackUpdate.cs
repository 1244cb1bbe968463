namespace Selbevex.Core;

/// <summary>
/// Updates to a loop pack that a song already uses.
///
/// The pack's channels in a song carry the pack version they were taken from.
/// When a newer version of the pack is installed, the changes between the two
/// are listed: loops that are new or withdrawn, and the channels, patterns and
/// module definitions whose installed copy differs from the song's own. A change
/// counts as touched when the song's copy no longer matches the baseline it was
/// taken from. Untouched changes can be applied as one edit, or the update can
/// be dismissed.
/// </summary>
public static class LoopPackUpdate
{
    /// <summary>
    /// What the pack installed as <paramref name="installed"/> changed against
    /// the song, using <paramref name="baseline"/> (the copy of the version the
    /// song's channels were last updated from) to tell which changes the song
    /// has touched since. Returns nothing when the song is the pack's own
    /// source, holds no channel of the pack, or is already on a version as new
    /// as the installed one. A baseline of another version is ignored; without
    /// one, every change counts as touched and no loop is reported as new or
    /// withdrawn.
    ///
    /// Rows come in this order: loop news, then channels, then patterns, then
    /// definitions.
    /// </summary>
    public static PackUpdate Plan(Song song, LoopPackContents installed, LoopPackContents baseline)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(installed);

        var now = installed.Manifest;
        // A song that is itself the source of this pack never receives updates of it, because its
        // content is what the pack was built from.
        if (song.PackSource?.PackId == now.Id)
        {
            return null;
        }

        // Only the pack's folders count here: a folder's binding has an empty SourceChannelId,
        // while a copied channel's binding points at the pack channel it came from.
        var mine = song.Channels.FindAll(
            (c) => c.Pack != null && c.Pack.PackId == now.Id && c.Pack.SourceChannelId == Guid.Empty);
        if (mine.Count == 0)
        {
            return null;
        }

        // The version this song is updated from. The lowest one among the
        // pack's channels decides both whether there's anything newer and
        // which copy the diff runs against.
        var from = int.MaxValue;
        var dismissed = true;
        foreach (var channel in mine)
        {
            from = Math.Min(from, channel.Pack.PackVersion);
            // The update counts as dismissed only when every folder has dismissed this version or
            // a later one; one folder that hasn't is enough to show it again.
            dismissed &= channel.Pack.DismissedVersion >= now.Version;
        }

        // Taking the lowest version means one folder left behind still offers the update. For
        // example, folders on 3 and 5 with version 5 installed give from = 3.
        if (from >= now.Version)
        {
            return null;
        }

        // The baseline is only usable when it is the exact version the diff runs from. Any other
        // version could mark the wrong changes as touched, so it is treated as absent.
        var known = baseline != null && baseline.Manifest.Version == from ? baseline : null;
        var changes = new List<PackChange>();
        AddLoopNews(song, now, known?.Manifest, changes);
        AddChannels(song, now.Id, installed.PackSong, known?.PackSong, changes);
        AddPatterns(song, now, installed.PackSong, known?.PackSong, changes);
        AddDefinitions(song, now.Id, installed.PackSong, known?.PackSong, changes);

        return new PackUpdate
        {
            PackId = now.Id,
            PackName = now.Name,
            FromVersion = from,
            ToVersion = now.Version,
            BaselineKnown = known != null,
            Dismissed = dismissed,
            Changes = changes,
        };
    }

    /// <summary>
    /// Applying the untouched changes of <paramref name="update"/>: each changed
    /// channel is replaced by its installed source channel placed where the
    /// song's one stands, each changed pattern by its installed copy, and each
    /// changed definition by its installed copy, keeping the song's pack origin
    /// or giving it one from the installed manifest. The pack's channels are
    /// stamped with the new version. Null when nothing is replaced.
    /// </summary>
    public static IEdit ApplyEdit(Song song, PackUpdate update, LoopPackContents installed)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(update);
        ArgumentNullException.ThrowIfNull(installed);

        var edit = new UpdatePackContentEdit
        {
            PackId = update.PackId,
            ToVersion = update.ToVersion,
        };

        foreach (var change in update.Changes)
        {
            // Touched changes are never overwritten; only changes the song has left as the
            // baseline had them are taken.
            if (change.Touched)
            {
                continue;
            }

            switch (change.Kind)
            {
                case PackChangeKind.Channel:
                {
                    var before = song.Channels.Find((c) => c.Id == change.Id);
                    // Channel rows carry the song channel's id. The installed counterpart is found
                    // through that channel's binding, and a channel that has lost its binding is
                    // skipped.
                    var their = before?.Pack == null
                        ? null
                        : installed.PackSong.Channels.Find((c) => c.Id == before.Pack.SourceChannelId);
                    if (before != null && their != null)
                    {
                        // The song's current channel is cloned so that the swap holds its own copy
                        // of the state before the change.
                        edit.Channels.Add(new ChannelSwap(before.Id, SongSerializer.DeepClone(before), Rehome(their, before)));
                    }

                    break;
                }

                case PackChangeKind.Pattern:
                {
                    var before = song.Patterns.Find((p) => p.Id == change.Id);
                    var their = installed.PackSong.Patterns.Find((p) => p.Id == change.Id);
                    if (before != null && their != null)
                    {
                        edit.Patterns.Add(new PatternSwap(before.Id, SongSerializer.DeepClone(before), SongSerializer.DeepClone(their)));
                    }

                    break;
                }

                case PackChangeKind.Definition:
                {
                    var before = song.ModuleDefinitions.Find((d) => d.Id == change.Id);
                    var their = installed.PackSong.ModuleDefinitions.Find((d) => d.Id == change.Id);
                    if (before != null && their != null)
                    {
                        var after = SongSerializer.DeepClone(their);
                        // An existing origin is kept as it was. One is only made from the
                        // installed manifest when the song's copy has none.
                        after.PackOrigin = before.PackOrigin == null
                            ? new PackOrigin
                            {
                                PackId = installed.Manifest.Id,
                                PackName = installed.Manifest.Name,
                                Permissions = installed.Manifest.Permissions,
                            }
                            : SongSerializer.DeepClone(before.PackOrigin);
                        edit.Definitions.Add(new DefinitionSwap(before.Id, SongSerializer.DeepClone(before), after));
                    }

                    break;
                }
            }
        }

        // The stamps record the version and dismissed version the folders carry before this edit.
        StampFolders(song, update, edit);

        // Stamps alone do not make an apply edit. With no swap there is nothing to take, so null
        // is returned.
        return edit.Channels.Count == 0 && edit.Patterns.Count == 0 && edit.Definitions.Count == 0
            ? null
            : edit;
    }

    /// <summary>
    /// Acknowledging the update without taking it: the pack's channels are
    /// stamped as having dismissed this version and are otherwise left as they
    /// are. Null when the song holds no channel of the pack.
    /// </summary>
    public static IEdit DismissEdit(Song song, PackUpdate update)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(update);

        var edit = new UpdatePackContentEdit
        {
            PackId = update.PackId,
            ToVersion = update.ToVersion,
            Dismiss = true,
        };

        StampFolders(song, update, edit);

        // A dismissal needs at least one folder to carry it.
        return edit.Folders.Count == 0 ? null : edit;
    }

    /// <summary>
    /// Adds a stamp for every channel of the update's pack that is the pack's
    /// own folder rather than a copy of one of its channels, recording the
    /// version and dismissed version it carries now.
    /// </summary>
    private static void StampFolders(Song song, PackUpdate update, UpdatePackContentEdit edit)
    {
        foreach (var channel in song.Channels)
        {
            var binding = channel.Pack;
            if (binding == null || binding.PackId != update.PackId || binding.SourceChannelId != Guid.Empty)
            {
                continue;
            }

            edit.Folders.Add(new FolderStamp(channel.Id, binding.PackVersion, binding.DismissedVersion));
        }
    }

    /// <summary>
    /// A copy of <paramref name="theirs"/> that takes the id, place, view state,
    /// clips, pattern instances, lanes, pattern folders and pack binding of
    /// <paramref name="mine"/>.
    /// </summary>
    private static Channel Rehome(Channel theirs, Channel mine)
    {
        var adopted = SongSerializer.DeepClone(theirs);
        adopted.Id = mine.Id;
        adopted.ParentId = mine.ParentId;
        adopted.Position = mine.Position;
        adopted.IsCollapsed = mine.IsCollapsed;
        adopted.IsMuted = mine.IsMuted;
        adopted.IsSolo = mine.IsSolo;
        adopted.Clips = SongSerializer.DeepClone(mine.Clips);
        adopted.PatternInstances = SongSerializer.DeepClone(mine.PatternInstances);
        adopted.TfxLanes = SongSerializer.DeepClone(mine.TfxLanes);
        adopted.PatternFolders = SongSerializer.DeepClone(mine.PatternFolders);
        // The binding comes along unchanged, so the channel still points at the same source
        // channel. Its version is stamped through the folders, not here.
        adopted.Pack = mine.Pack == null ? null : SongSerializer.DeepClone(mine.Pack);

        return adopted;
    }

    /// <summary>
    /// Whether <paramref name="theirs"/>, rehomed onto <paramref name="mine"/>,
    /// serializes exactly as <paramref name="mine"/> does.
    /// </summary>
    private static bool SameChannel(Channel mine, Channel theirs)
    {
        // Rehoming first copies the song channel's id, place, view state, clips, instances, lanes,
        // folders and binding onto the pack channel. What the song placed or recorded therefore
        // never counts as a difference; only the channel's own settings do.
        return SongSerializer.SerializeFragment(Rehome(theirs, mine))
            == SongSerializer.SerializeFragment(mine);
    }

    /// <summary>
    /// The loops of the new manifest against the one the song was updated to:
    /// a loop withdrawn since then is news when the song holds its pattern, and
    /// so is one there wasn't before. Without the earlier manifest there is no
    /// news.
    /// </summary>
    private static void AddLoopNews(Song song, LoopPackManifest now, LoopPackManifest was, List<PackChange> changes)
    {
        foreach (var loop in now.Loops)
        {
            var before = was?.Loop(loop.Id);
            if (loop.Tombstone)
            {
                // A withdrawn loop is news only if it was still live in the earlier manifest and
                // the song still holds its pattern. A loop that was already withdrawn, or never
                // known, stays silent.
                if (before is { Tombstone: false } && song.Patterns.Exists((p) => p.Id == loop.PatternId))
                {
                    changes.Add(new PackChange { Kind = PackChangeKind.WithdrawnLoop, Name = loop.Name });
                }
            }
            else if (was != null && before == null)
            {
                changes.Add(new PackChange { Kind = PackChangeKind.NewLoop, Name = loop.Name });
            }
        }
    }

    /// <summary>
    /// One row per copied channel of the pack whose installed source channel
    /// differs from it, named as this document names it, and touched when there
    /// is no baseline source channel or the song's channel no longer matches it.
    /// </summary>
    private static void AddChannels(Song song, Guid packId, Song now, Song was, List<PackChange> changes)
    {
        foreach (var channel in song.Channels)
        {
            var binding = channel.Pack;
            // Folders are skipped here; only channels copied from a pack channel are compared.
            if (binding == null || binding.PackId != packId || binding.SourceChannelId == Guid.Empty)
            {
                continue;
            }

            var their = now.Channels.Find((c) => c.Id == binding.SourceChannelId);
            // A source channel that is gone from the installed pack gives no row. The song's copy
            // is left alone.
            if (their == null || SameChannel(channel, their))
            {
                continue;
            }

            var before = was?.Channels.Find((c) => c.Id == binding.SourceChannelId);
            changes.Add(
                new PackChange
                {
                    Kind = PackChangeKind.Channel,
                    Name = channel.Name.Length > 0 ? channel.Name : their.Name,
                    Id = channel.Id,
                    Touched = before == null || !SameChannel(channel, before),
                });
        }
    }

    /// <summary>
    /// One row per pattern of this pack's loops whose copy in the installed
    /// pack differs from the song's own, touched when the song's copy no longer
    /// matches the baseline.
    /// </summary>
    private static void AddPatterns(Song song, LoopPackManifest manifest, Song now, Song was, List<PackChange> changes)
    {
        // Patterns are found through the installed manifest's loops, withdrawn ones included, so a
        // withdrawn loop's pattern can still get a row if its installed copy differs.
        foreach (var entry in manifest.Loops)
        {
            var mine = song.Patterns.Find((p) => p.Id == entry.PatternId);
            var their = now.Patterns.Find((p) => p.Id == entry.PatternId);
            // Patterns the song doesn't hold, or that the installed pack no longer has, give no
            // row.
            if (mine == null || their == null || Same(mine, their))
            {
                continue;
            }

            var before = was?.Patterns.Find((p) => p.Id == entry.PatternId);
            changes.Add(
                new PackChange
                {
                    Kind = PackChangeKind.Pattern,
                    Name = mine.Name.Length > 0 ? mine.Name : entry.Name,
                    Id = mine.Id,
                    Touched = before == null || !Same(mine, before),
                });
        }
    }

    /// <summary>
    /// One row per definition this pack delivered whose copy in the installed
    /// pack differs from the song's own, touched when the song's copy no longer
    /// matches the baseline.
    /// </summary>
    private static void AddDefinitions(Song song, Guid packId, Song now, Song was, List<PackChange> changes)
    {
        foreach (var mine in song.ModuleDefinitions)
        {
            // Only definitions whose origin names this pack are compared. Ones the song made or
            // got elsewhere are never rows.
            if (mine.PackOrigin == null || mine.PackOrigin.PackId != packId)
            {
                continue;
            }

            var their = now.ModuleDefinitions.Find((d) => d.Id == mine.Id);
            if (their == null || SameDefinition(mine, their))
            {
                continue;
            }

            var before = was?.ModuleDefinitions.Find((d) => d.Id == mine.Id);
            changes.Add(
                new PackChange
                {
                    Kind = PackChangeKind.Definition,
                    Name = mine.Name.Length > 0 ? mine.Name : their.Name,
                    Id = mine.Id,
                    Touched = before == null || !SameDefinition(mine, before),
                });
        }
    }

    /// <summary>
    /// Whether the two definitions serialize alike once their pack origins are
    /// set aside.
    /// </summary>
    private static bool SameDefinition(ModuleDefinition mine, ModuleDefinition theirs)
    {
        var a = SongSerializer.DeepClone(mine);
        var b = SongSerializer.DeepClone(theirs);
        // Origins are cleared on the clones, leaving the song's and the pack's definitions as they
        // are. This way a definition that differs only in its origin record counts as the same.
        a.PackOrigin = null;
        b.PackOrigin = null;
        return SongSerializer.SerializeFragment(a) == SongSerializer.SerializeFragment(b);
    }

    /// <summary>
    /// Whether the two patterns serialize alike through <see cref="SongSerializer"/>.
    /// </summary>
    private static bool Same(Pattern mine, Pattern theirs)
    {
        return SongSerializer.SerializeFragment(mine) == SongSerializer.SerializeFragment(theirs);
    }
}
