using System.Globalization;

namespace Selbevex.Core;

public static class AppVersionInfo
{
    public const string DevVersion = "dev";
    public const string BetaSuffix = "-beta";

    public static bool IsBeta(string? version)
        => (version ?? "").Trim().EndsWith(BetaSuffix, StringComparison.OrdinalIgnoreCase);

    // Decodes the informational version field. A "+metadata" tail whose first
    // dot-separated part is a date becomes the build timestamp (UTC).
    // assemblyVersion is the fallback when the informational text is empty or
    // the default "1.0.0".
    public static (string Version, DateTime? TimestampUtc) Parse(string informational, Version assemblyVersion)
    {
        // A null informational string is treated as empty, so the assembly version fallback
        // decides the result.
        var t = (informational ?? "").Trim();
        DateTime? ts = null;
        var plus = t.IndexOf('+');
        if (plus >= 0)
        {
            var meta = t[(plus + 1)..];
            t = t[..plus];
            // Only the text before the first dot is tried as a date; if it does not parse, the
            // metadata is dropped and no timestamp is set.
            var core = meta.Split('.')[0];
            if (DateTime.TryParse(
                    core,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var revTs))
                ts = revTs;
        }
        // No version directive on the project means .NET reports the dev
        // sentinel 1.0.0.0; map that to "dev" instead of a bogus 2000-01-01
        // date. Stamped releases carry a real AssemblyVersion instead.
        var asm = assemblyVersion ?? new Version(0, 0);
        // The date fallback below still runs after this mapping, so a 1.0.BUILD.REV assembly can
        // yield a version plus a derived timestamp.
        if (string.IsNullOrWhiteSpace(t) || t == "1.0.0")
            t = asm.Major == 1 && asm.Minor == 0 && asm.Build <= 0 && asm.Revision <= 0
                || (asm.Major == 0 && asm.Minor == 0 && asm.Build <= 0 && asm.Revision <= 0)
                    ? DevVersion : asm.ToString();
        // Pre-metadata binaries reported AssemblyVersion 1.0.BUILD.REV with
        // no +tail: BUILD is days since 2000-01-01, REV is seconds / 2.
        if (ts is null && asm.Major == 1 && asm.Minor == 0 && asm.Build > 0)
        {
            // For example, Build 9000 and Revision 21600 give 2024-08-22 00:00 plus 43200 seconds,
            // which is 12:00 UTC.
            var d = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(asm.Build);
            // Negative revisions (unset, -1) clamp to zero so the time lands at midnight.
            ts = d.AddSeconds(Math.Max(0, asm.Revision) * 2);
        }
        return (t, ts);
    }
}
