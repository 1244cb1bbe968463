namespace Selbevex.Core;

/// <summary>
/// Release versions as the feeds write them ("1.4.2", "1.5.0-beta"): parsing, ordering, and
/// the notes a newer build brings. A pre-release orders before the release of the same number.
/// </summary>
public static class Changelog
{
    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0);
        var t = (text ?? "").Trim().TrimStart('v', 'V');
        var dash = t.IndexOf('-');
        if (dash >= 0) t = t[..dash];
        if (!t.Contains('.')) t += ".0";
        if (!Version.TryParse(t, out var parsed)) return false;
        version = parsed;
        return true;
    }

    /// <summary>Negative when <paramref name="a"/> is older than <paramref name="b"/>; unparseable sorts first.</summary>
    public static int Compare(string a, string b)
    {
        var okA = TryParseVersion(a, out var va);
        var okB = TryParseVersion(b, out var vb);
        if (okA != okB) return okA ? 1 : -1;
        var c = Normal(va).CompareTo(Normal(vb));
        if (c != 0) return c;
        // Same number: the release outranks its pre-release.
        return (b ?? "").Contains('-').CompareTo((a ?? "").Contains('-'));
    }

    /// <summary>Entries newer than <paramref name="running"/>, oldest first (all of them when it does not parse).</summary>
    public static IReadOnlyList<ChangelogEntry> Upcoming(IEnumerable<ChangelogEntry> entries, string? running, bool userFacingOnly)
    {
        var known = TryParseVersion(running, out _);
        return (entries ?? [])
            .Where(e => TryParseVersion(e.Version, out _))
            .Where(e => !known || Compare(e.Version, running!) > 0)
            .Where(e => !userFacingOnly || e.UserFacing)
            .OrderBy(e => e.Version, Comparer<string>.Create(Compare))
            .ToList();
    }

    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
