using Selbevex.Legacy.Model;

namespace Selbevex.Legacy;

/// <summary>
/// Which packs a legacy song needs, and which of its channels depend on a given set of packs.
/// </summary>
public static class LegacyPackRequirements
{
    /// <summary>Product codes of every pack a song's channel rows read from, in first-seen
    /// order, with the product-code aliases applied.</summary>
    public static IReadOnlyList<string> RequiredProductCodes(LegacySongData song)
    {
        // A null song needs no packs, so an empty list is returned instead of throwing.
        if (song is null)
            return Array.Empty<string>();
        // The "he" and "20" aliases are applied before Distinct, so "he" and "emhe" formats count
        // as one code; blank codes are dropped.
        return LegacySongReader.GetRequiredChannelFormats(song)
            .Select(LegacySongReader.GetProductCode)
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Channel formats of the song whose product code is in the given set.</summary>
    public static HashSet<string> FormatsForCodes(LegacySongData song, ISet<string> codes)
    {
        // Comparison is case-insensitive, matching the format comparison in RemoveChannels only if
        // the caller's set is too.
        var formats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (song is null || codes is null || codes.Count == 0)
            return formats;
        foreach (string format in LegacySongReader.GetRequiredChannelFormats(song))
        {
            // The lookup uses the set's own comparer, so a case-sensitive set needs codes in exact
            // case, with the aliases already applied.
            if (codes.Contains(LegacySongReader.GetProductCode(format)))
                formats.Add(format);
        }
        return formats;
    }

    /// <summary>Strips the channels with the given formats from a parsed song; returns how many
    /// channels were removed.</summary>
    public static int RemoveChannels(LegacySongData song, ISet<string> formats)
    {
        if (song?.Channels is null || formats is null || formats.Count == 0)
            return 0;
        int before = song.Channels.Count;
        // Channels with a null format are never removed; the return is the count difference, e.g.
        // 7 before, 4 after gives 3.
        song.Channels.RemoveAll(c => c.ChannelFormat != null && formats.Contains(c.ChannelFormat));
        return before - song.Channels.Count;
    }
}
