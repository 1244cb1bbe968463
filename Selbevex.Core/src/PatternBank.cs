using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// Pattern-browser helpers: the pattern management surface — the channel's folders of
/// clips, where a clip's pattern is filed, and which other channels play the same pattern.
///
/// A folder lives on the channel (<see cref="PatternFolder"/>).
///
/// The bank of patterns themselves stays song-level and <b>shared</b>: every channel's
/// folders can file the same pattern. What a pattern IS lives on <see cref="Pattern"/>;
/// where it is filed lives on the channel — so filing here never changes what the clip plays.
/// </summary>
public static class PatternBank
{
    /// <summary>The folder a pattern lands in when nothing else is wanted — the channel's
    /// first folder gets this name when one has to be created.</summary>
    public const string DefaultFolderName = "Default";

    /// <summary>
    /// Bring a song that predates folders up to them: each channel without folders gets
    /// one folder, named <see cref="DefaultFolderName"/>, holding the patterns its clips use.
    ///
    /// Does nothing to a channel that already has folders: the user's organisation wins.
    /// </summary>
    public static void MigrateToFolders(Song song)
    {
        if (song is null) return;

        // Only empty channels are touched, so running this twice adds nothing the second time.
        foreach (var channel in song.Channels)
            if (channel.PatternFolders.Count == 0)
                channel.PatternFolders.Add(new PatternFolder
                {
                    Name = DefaultFolderName,
                    PatternIds = DerivedPatternIds(song, channel),
                });
    }

    /// <summary>
    /// Keep the folders honest about what the bank holds: every channel has at least the
    /// default folder, drops ids of removed patterns (and duplicates), and files any clip
    /// still on the channel that no folder holds. Cheap, and safe to run after every
    /// pattern create/remove.
    /// </summary>
    public static void EnsureBanks(Song song)
    {
        if (song is null) return;
        var known = new HashSet<System.Guid>();
        foreach (var pattern in song.Patterns) known.Add(pattern.Id);

        foreach (var channel in song.Channels)
        {
            if (channel.PatternFolders.Count == 0)
                channel.PatternFolders.Add(new PatternFolder { Name = DefaultFolderName });

            var filed = new HashSet<System.Guid>();
            foreach (var folder in channel.PatternFolders)
                folder.PatternIds.RemoveAll(id => !known.Contains(id) || !filed.Add(id));

            // Runs after the cleanup so filed holds every surviving id; only clips no folder lists
            // land in the first folder, which exists by now because an empty channel was given the
            // default one above.
            foreach (var id in DerivedPatternIds(song, channel))
                if (filed.Add(id))
                    channel.PatternFolders[0].PatternIds.Add(id);
        }
    }

    /// <summary>The patterns this channel's own clips are currently instances of, in clip
    /// order, each once — skipping ids the song's pattern list does not hold. The seed for
    /// a bank.</summary>
    public static List<System.Guid> DerivedPatternIds(Song song, Channel channel)
    {
        var ids = new List<System.Guid>();
        if (song is null || channel is null) return ids;

        var seen = new HashSet<System.Guid>();
        foreach (var clip in channel.Clips)
            if (clip.PatternId is { } id && seen.Add(id) && song.Patterns.Exists(p => p.Id == id))
                ids.Add(id);
        return ids;
    }

    /// <summary>Which of the channel's folders holds this pattern, or null.</summary>
    public static PatternFolder FolderOf(Channel channel, System.Guid patternId)
    {
        if (channel is null) return null;

        foreach (var folder in channel.PatternFolders)
            if (folder.PatternIds.Contains(patternId)) return folder;
        return null;
    }

    /// <summary>True when the channel's bank already holds the pattern.</summary>
    public static bool Holds(Channel channel, System.Guid patternId) => FolderOf(channel, patternId) != null;

    /// <summary>
    /// File a pattern into the channel's bank — into the folder named, or the first
    /// one (created as the default folder if the channel has none). Already filed: no-op.
    /// </summary>
    public static void File(Channel channel, System.Guid patternId, PatternFolder folder = null)
    {
        // Holds looks in every folder, so a pattern already filed elsewhere is left where it is,
        // even when a different folder is passed.
        if (channel is null || Holds(channel, patternId)) return;

        if (channel.PatternFolders.Count == 0)
            channel.PatternFolders.Add(new PatternFolder { Name = DefaultFolderName });

        (folder ?? channel.PatternFolders[0]).PatternIds.Add(patternId);
    }

    /// <summary>Pull a pattern out of every folder on the channel, so no folder keeps a
    /// dead reference. True when any folder held it.</summary>
    public static bool Unfile(Channel channel, System.Guid patternId)
    {
        var removed = false;
        if (channel is null) return false;

        // Keeps looping after a hit so an id that sits in several folders is removed from all of
        // them.
        foreach (var folder in channel.PatternFolders)
            removed |= folder.PatternIds.Remove(patternId);
        return removed;
    }

    /// <summary>
    /// The other channels whose clips play this pattern.
    /// <paramref name="except"/> is excluded (pass null to get every channel using it).
    /// </summary>
    public static List<Channel> OtherChannelsPlaying(Song song, System.Guid patternId, Channel except)
    {
        var others = new List<Channel>();
        if (song is null) return others;

        foreach (var channel in song.Channels)
        {
            // Compared by reference, so a different Channel object with the same contents is still
            // reported.
            if (ReferenceEquals(channel, except)) continue;
            // A clip with no pattern has a null PatternId and never equals the Guid, so it never
            // matches.
            if (channel.Clips.Exists(c => c.PatternId == patternId)) others.Add(channel);
        }
        return others;
    }

    /// <summary>A name for a new folder that the channel doesn't already use — the wanted
    /// name, or it with " 2", " 3"… appended. Blank gets the default.</summary>
    public static string UniqueFolderName(Channel channel, string wanted)
    {
        // Blank means empty or whitespace-only; other names are trimmed, so "  Drums " is looked
        // up as "Drums".
        var name = string.IsNullOrWhiteSpace(wanted) ? DefaultFolderName : wanted.Trim();
        if (channel is null || !channel.PatternFolders.Exists(f => f.Name == name)) return name;

        // The loop ends because a finite folder list cannot hold every suffix; names compare
        // case-sensitively, so "default" does not clash with "Default".
        for (var n = 2; ; n++)
        {
            var candidate = name + " " + n;
            if (!channel.PatternFolders.Exists(f => f.Name == candidate)) return candidate;
        }
    }
}
