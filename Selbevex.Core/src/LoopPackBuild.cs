namespace Selbevex.Core;

/// <summary>
/// Turning a <see cref="Song"/> into a loop pack — and knowing whether it can be.
///
/// The build reads the song's <see cref="PackSource"/> and <i>plans</i> a pack: it validates
/// every rule, collects the loops and assembles the manifest. Problems are reported as plain data.
///
/// A pack is one level of pack <b>groups</b>, each a folder channel bound into the pack whose
/// descendants hold the group's loops. Each distinct pattern played on a group's channels is one
/// loop, referenced by its own loop id rather than by its place in the channel tree. A group has
/// a type, and a pack may hold one group per type (<see cref="LoopPackGroup.Types"/>).
///
/// A pack that builds an selbevex 3 twin has stricter rules: 4/4, four-bar loops, no hyphen or
/// tilde in names, and no overlapping clips in a group.
/// </summary>
public static class LoopPackBuild
{
    /// <summary>The pack's groups right now: the channels bound into this pack that are folders
    /// (no source of their own) and have a type.</summary>
    public static List<Channel> GroupsOf(Song song)
    {
        // A group is a channel bound to this song's own pack id, with no source channel of its own
        // and a non-empty group type. The result follows song channel order.
        ArgumentNullException.ThrowIfNull(song);
        var groups = new List<Channel>();
        var source = song.PackSource;
        if (source is null) return groups;
        foreach (var channel in song.Channels)
        {
            var pack = channel.Pack;
            if (pack is null || pack.PackId != source.PackId) continue;
            if (pack.SourceChannelId != Guid.Empty) continue;                         // an instrument, not a group
            // A binding without a group type belongs to the pack but is not a group, so it is
            // skipped.
            if (string.IsNullOrEmpty(pack.Group)) continue;
            groups.Add(channel);
        }
        return groups;
    }

    /// <summary>
    /// Every loop a host could send you: the patterns on the channels below each pack group, at
    /// any depth, de-duplicated per channel on the pattern (several clips can play one pattern).
    /// Candidates that already have a loop id come first, in loop-id order; new ones follow in
    /// bar order, then by name.
    ///
    /// A pattern used on two groups is listed under each.
    /// </summary>
    public static List<PackCandidate> Candidates(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var candidates = new List<PackCandidate>();
        var source = song.PackSource;
        if (source is null) return candidates;
        foreach (var group in GroupsOf(song))
        {
            var type = group.Pack!.Group;
            var laneCandidates = new List<PackCandidate>();
            foreach (var channel in ChannelTreeMath.DescendantsOf(song.Channels, group))
            {
                // De-duplication is per channel. One pattern on two channels gives two candidates,
                // and a repeat clip on the same channel adds nothing.
                var seen = new HashSet<Guid>();
                foreach (var clip in channel.Clips)
                {
                    // Clips without a pattern are skipped. A candidate's Bar comes from the first
                    // clip that plays its pattern.
                    if (clip.PatternId is not { } patternId || !seen.Add(patternId)) continue;
                    var pattern = song.Patterns.Find(p => p.Id == patternId);
                    if (pattern is null) continue;
                    laneCandidates.Add(new PackCandidate
                    {
                        PatternId = patternId,
                        ChannelId = channel.Id, Group = type,
                        GroupName = Label(group), Name = pattern.Name ?? "",
                        ChannelName = Label(channel), Bar = clip.Bar,
                        Ordinal = source.Slot(patternId, channel.Id)?.Ordinal ?? 0,
                        Excluded = source.ExcludedPatterns.Contains(patternId),
                    });
                }
            }
            // Loop id ahead of a new pattern: order places it. New patterns list in
            // bar order until they have one.
            laneCandidates.Sort((a, b) =>
            {
                // An ordinal above zero means the pattern already has a slot, and zero means it is
                // new. Ordinals 2 and 1 plus new patterns at bars 5 and 3 sort as 1, 2, bar 3, bar
                // 5.
                var aOld = a.Ordinal > 0; var bOld = b.Ordinal > 0;
                if (aOld != bOld) return aOld ? -1 : 1;
                var c = aOld ? a.Ordinal.CompareTo(b.Ordinal) : a.Bar.CompareTo(b.Bar);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });
            candidates.AddRange(laneCandidates);
        }
        return candidates;
    }

    /// <summary>
    /// One more group channel, hung off the song's master. Makes the song a pack source if it
    /// is not one yet. The caller puts the returned edit down; when it is <c>null</c>,
    /// <paramref name="reason"/> says why there is nothing to put.
    /// </summary>
    public static IEdit? AddGroupEdit(Song song, string type, out string reason)
    {
        ArgumentNullException.ThrowIfNull(song);
        reason = "";
        if (!LoopPackGroup.IsKnownType(type))
        {
            reason = $"\"{type}\" is not one of {string.Join(", ", LoopPackGroup.Types)}.";
            return null;
        }

        var master = ChannelTreeMath.Master(song.Channels);
        if (master is null) { reason = "This song has no master channel to hang a pack group off."; return null; }

        song.PackSource ??= new PackSource { Name = song.Name, Author = song.Author };
        // The group type is stored lower-case. Comparisons against existing groups ignore case
        // anyway.
        var key = type.ToLowerInvariant();
        foreach (var existing in GroupsOf(song))
            if (string.Equals(existing.Pack!.Group, key, StringComparison.OrdinalIgnoreCase))
            { reason = $"This pack already has a {key} group."; return null; }

        // The new channel goes one past the highest non-master position. Positions 1 and 4 give 5;
        // no other channels gives 1.
        var position = 1;
        foreach (var c in song.Channels)
            if (!c.IsMaster && c.Position >= position) position = c.Position + 1;

        var group = new Channel
        {
            Name = char.ToUpperInvariant(key[0]) + key[1..], ParentId = master.Id, Position = position,
            HoistsDescendantClips = true,
            Pack = new PackBinding { PackId = song.PackSource.PackId, Group = key },
        };
        return new AddChannelEdit(group, $"add the {key} pack group");
    }

    /// <summary>
    /// Plan the build: validate every rule and assemble the manifest. Returns
    /// <c>null</c>-equivalent by <see cref="PackBuildResult.Ok"/> being false, with the problems
    /// listed; never throws on a bad song (a bad song is the caller's UI problem).
    /// </summary>
    public static PackBuildResult Plan(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var problems = new List<PackProblem>();
        var source = song.PackSource;
        if (source is null)
            return new PackBuildResult { Problems = [PackProblem.Error("This song is not a loop pack yet — add some pack groups to it first.")] };

        var packGroups = GroupsOf(song);
        if (packGroups.Count == 0)
            return new PackBuildResult { Problems = [PackProblem.Error("This pack has no groups in it.")] };

        var usedTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var groups = new List<LoopPackGroup>();
        var loops = new List<LoopPackLoop>();
        var slots = new List<PackLoopSlot>();

        // Withdrawn loops stay in the manifest: carry each withdrawn slot's pattern/channel
        // reference forward and record its tombstone.
        foreach (var tombstone in source.Slots)
            if (tombstone.Tombstone)
            {
                // Tombstones go into the slot list first. CollectGroupLoops then counts new
                // ordinals past them, so a withdrawn loop's ordinal is never handed out again.
                slots.Add(tombstone.Copy());
                loops.Add(new LoopPackLoop { Id = tombstone.LoopId, Group = tombstone.Group, Ordinal = tombstone.Ordinal,
                    Tombstone = true, PatternId = tombstone.PatternId, ChannelId = tombstone.ChannelId });
            }

        // Order counts only groups accepted here. A group dropped later for having no loops leaves
        // a gap: of three groups, an empty middle one leaves orders 0 and 2.
        var orderedGroup = 0;
        foreach (var group in packGroups)
        {
            var type = group.Pack!.Group;
            if (!LoopPackGroup.IsKnownType(type))
            { problems.Add(PackProblem.Error($"\"{Label(group)}\" is a {type} group, which is not one of {string.Join(", ", LoopPackGroup.Types)}.")); continue; }
            // Types clash regardless of case, so "Drums" and "drums" are the same type. The first
            // group in channel order wins, and later ones get an error and their loops are not
            // collected.
            if (usedTypes.TryGetValue(type, out var clash))
            { problems.Add(PackProblem.Error($"Two groups claim {type} — \"{clash}\" and \"{Label(group)}\". A pack has one group per type.")); continue; }

            usedTypes[type] = Label(group);
            groups.Add(new LoopPackGroup { Type = type, Name = Label(group), ColorArgb = group.ColorArgb, Order = orderedGroup++ });
            CollectGroupLoops(song, source, group, type, loops, slots, problems);
        }
        // Twin rules see the group list before empty groups are removed below. Tombstoned loops
        // are skipped inside the check.
        if (source.BuildsTwin) CheckTwinRules(song, groups, loops, problems);
        // This calls GroupsOf again, so overlaps are also checked in groups rejected above for an
        // unknown or repeated type.
        CheckOneLane(song, source, problems);
        // Demo problems are only ever warnings, so a bad demo drops the demo but never fails the
        // build.
        var demo = ReadDemo(source, problems);

        // A copy is iterated because empty groups are removed from the list itself.
        foreach (var group in new List<LoopPackGroup>(groups))
            if (!loops.Exists(l => !l.Tombstone && string.Equals(l.Group, group.Type, StringComparison.OrdinalIgnoreCase)))
            { problems.Add(PackProblem.Warning($"\"{group.Name}\" has no loops in it and will not be in the pack.")); groups.Remove(group); }
        // Tombstones alone do not make a pack; at least one live loop is required.
        if (!loops.Exists(l => !l.Tombstone)) problems.Add(PackProblem.Error("This pack has no loops in it."));

        var result = new PackBuildResult { Problems = problems, Slots = slots };
        // Slots are returned even when the build stops here, and the manifest is only assembled
        // once no blocking problem remains.
        if (!result.Ok) return result;

        var manifest = new LoopPackManifest
        {
            Id = source.PackId,
            Name = source.Name.Length > 0 ? source.Name : song.Name,
            Author = source.Author.Length > 0 ? source.Author : song.Author,
            Description = source.Description,
            Version = source.Version + 1,
            Bpm = song.Bpm,
            BuildsTwin = source.BuildsTwin,
            LegacyProductId = source.LegacyProductId != Guid.Empty ? source.LegacyProductId : source.PackId,
            Permissions = source.Permissions,
            AllowSampleExtraction = source.AllowSampleExtraction, Groups = groups, Loops = loops,
        };
        return new PackBuildResult { Problems = problems, Slots = slots,
            Pack = new LoopPackContents { Manifest = manifest, DemoSong = demo, PackSong = song } };
    }

    /// <summary>
    /// Collect one group's loops into the manifest's list and the working slot list. Each loop
    /// carries its own id (carried forward if already known, minted otherwise) and a
    /// pattern/channel reference back into the song — so the channel-then-clip order here is
    /// only how a <i>new</i> loop's ordinal is assigned, not its identity.
    /// </summary>
    private static void CollectGroupLoops(Song song, PackSource source, Channel folder, string type,
        List<LoopPackLoop> loops, List<PackLoopSlot> slots, List<PackProblem> problems)
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The counter starts at the source's next ordinal and is raised past any slot of this type
        // already listed. If NextOrdinal is 3 and a tombstone holds ordinal 5, new loops start at
        // 6.
        var ordinal = source.NextOrdinal(type);
        foreach (var slot in slots) // an earlier group of the same name counted from its slots
            if (string.Equals(slot.Group, type, StringComparison.OrdinalIgnoreCase) && slot.Ordinal >= ordinal) ordinal = slot.Ordinal + 1;

        foreach (var channel in ChannelTreeMath.DescendantsOf(song.Channels, folder))
        {
            var used = new HashSet<Guid>();
            foreach (var clip in channel.Clips)
            {
                // Excluded patterns are dropped here, although Candidates still lists them with
                // Excluded set.
                if (clip.PatternId is not { } patternId || !used.Add(patternId) || source.ExcludedPatterns.Contains(patternId))
                    continue;
                var pattern = song.Patterns.Find(p => p.Id == patternId);
                if (pattern is null) continue;

                // A nameless or repeated name is reported, and that pattern gets no slot or loop,
                // so the build cannot succeed until it is fixed.
                if (string.IsNullOrWhiteSpace(pattern.Name))
                    problems.Add(PackProblem.Error($"A pattern on \"{Label(channel)}\" at bar {clip.Bar} has no name. Name it, or tick it out of the pack."));
                else if (names.TryGetValue(pattern.Name, out var clashChannel))
                    problems.Add(PackProblem.Error($"Two loops in \"{Label(folder)}\" are called \"{pattern.Name}\" (on {clashChannel} and {Label(channel)})."));
                else
                {
                    // Names are keyed per group and ignore case, so "Beat" and "beat" on two
                    // channels clash.
                    names[pattern.Name] = Label(channel);
                    // A loop that already has a slot keeps its identity; a new one gets a fresh id.
                    var slot = source.Slot(patternId, channel.Id)?.Copy() ?? new PackLoopSlot
                    {
                        LoopId = Guid.NewGuid(), PatternId = patternId,
                        ChannelId = channel.Id, Group = type, Ordinal = ordinal++,
                    };
                    slots.Add(slot);
                    // Bars comes from the pattern's length, not from any clip's length.
                    loops.Add(new LoopPackLoop { Id = slot.LoopId, Name = pattern.Name, Group = type,
                        Ordinal = slot.Ordinal, PatternId = patternId, ChannelId = channel.Id,
                        Bars = pattern.LengthBars });
                }
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="demo"/> can be this pack's demo song: every non-master channel that
    /// plays something is bound into the pack, and something plays at all.
    /// </summary>
    public static bool DemoBelongsToPack(Song demo, Guid packId, out string reason)
    {
        ArgumentNullException.ThrowIfNull(demo);
        reason = "";
        foreach (var channel in demo.Channels)
        {
            // The master and channels with no clips are not checked, so silent foreign channels
            // are allowed.
            if (channel.IsMaster || channel.Clips.Count == 0) continue;
            if (channel.Pack is not { } pack || pack.PackId != packId)
            { reason = $"\"{Label(channel)}\" in that song is not from this pack. A demo has to use only the pack it is demonstrating — start it from File ▸ New, and pick this pack's own template."; return false; }
        }
        // An empty demo is nothing to attach.
        if (!demo.Channels.Exists(c => !c.IsMaster && c.Clips.Count > 0))
        { reason = "That song has nothing playing in it."; return false; }
        return true;
    }

    private static Song? ReadDemo(PackSource source, List<PackProblem> problems)
    {
        // An empty demo string means no demo and adds no problem.
        if (source.DemoSongJson.Length == 0) return null;
        Song demo;
        // Any failure to parse becomes a warning, never an exception out of Plan.
        try { demo = SongSerializer.Deserialize(source.DemoSongJson); }
        catch (Exception e)
        {
            problems.Add(PackProblem.Warning($"The attached demo will not open ({e.Message}), so this pack ships without one."));
            return null;
        }
        if (!DemoBelongsToPack(demo, source.PackId, out var reason))
        {
            problems.Add(PackProblem.Warning($"The attached demo is not usable and this pack will ship without one: {reason}"));
            return null;
        }
        return demo;
    }

    /// <summary>
    /// A pack channel is one lane: overlapping clips in a group are a build error on a twin pack
    /// and a warning on any other.
    /// </summary>
    private static void CheckOneLane(Song song, PackSource source, List<PackProblem> problems)
    {
        foreach (var group in GroupsOf(song))
        {
            var found = HoistMath.OverlapsIn(song.Channels, group);
            if (found.Count == 0) continue;
            var first = found[0];
            // Integer division turns the overlap's start tick into a bar, so tick 500 reads as bar
            // 2. Only the first overlap is named, with the total count.
            var bar = "bar " + (first.StartTick / 192).ToString();
            var message = $"\"{Label(group)}\" has {(found.Count == 1 ? "an overlap" : $"{found.Count} overlaps")} — \"{Label(first.FirstChannel)}\" and \"{Label(first.SecondChannel)}\" both sound at {bar}. A pack channel is one lane; move one of them to a second {Label(group)} group.";
            problems.Add(source.BuildsTwin ? PackProblem.Error(message) : PackProblem.Warning(message));
        }
    }

    private static void CheckTwinRules(Song song, List<LoopPackGroup> groups,
        List<LoopPackLoop> loops, List<PackProblem> problems)
    {
        // Both numbers must be 4, so 4/8 or 3/4 fails.
        if (song.BeatsPerBar != 4 || song.BeatUnit != 4)
            problems.Add(PackProblem.Error($"A pack with an selbevex 3 twin has to be in 4/4 — this song is {song.BeatsPerBar}/{song.BeatUnit}. Turn the twin off, or change the metre."));
        foreach (var group in groups)
            CheckName(group.Name, $"The group \"{group.Name}\"", problems);
        foreach (var loop in loops)
        {
            if (loop.Tombstone) continue;
            CheckName(loop.Name, $"The loop \"{loop.Name}\"", problems);
            // Lengths within 0.001 of four pass: 3.9995 passes, 3.99 fails.
            if (Math.Abs(loop.Bars - 4) > 0.001)
                problems.Add(PackProblem.Error($"\"{loop.Name}\" is {loop.Bars} bars. An selbevex 3 loop is exactly 4. Turn the twin off, or resize the pattern."));
        }
    }

    /// <summary>
    /// A name the selbevex 3 pack reader can take: no <c>-</c> (it splits names on it) and no
    /// <c>~</c> (it separates a pack name from its author).
    /// </summary>
    private static void CheckName(string name, string what, List<PackProblem> problems)
    {
        if (name.Contains('-')) problems.Add(PackProblem.Error($"{what} has a hyphen in it, which the selbevex 3 pack reader splits names on."));
        if (name.Contains('~')) problems.Add(PackProblem.Error($"{what} has a ~ in it, which separates a pack name from its author in selbevex 3."));
    }

    /// <summary>
    /// An empty custom name falls back to the channel's own name.
    /// </summary>
    private static string Label(Channel channel) => channel.CustomName.Length > 0 ? channel.CustomName : channel.Name;
}
