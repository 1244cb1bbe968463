namespace Selbevex.Core;

/// <summary>
/// The offline window's decision.
/// A beta device is always asked, and when the question cannot be
/// asked (no network, no service yet) an answer inside the last fourteen days is
/// enough. Who may call - and who hard-fails by design - is decided by the caller,
/// because whether this is being compiled from source is a fact about the build,
/// not about the decision.
/// </summary>
public static class BetaGate
{
    /// <summary>
    /// How long a device that has checked in once may compile without asking again.
    /// Fourteen days: two weeks off the network is plenty for a working tester.
    /// </summary>
    public const int GraceDays = 14;

    public enum Decision
    {
        /// <summary>Not a beta build - no question.</summary>
        NotGated,
        /// <summary>Asking said yes, or a cached yes is inside the grace window.</summary>
        Allow,
        /// <summary>Cannot confirm and the cached answer is older than the grace window, or stamped in the future.</summary>
        Expired,
        /// <summary>Asking said no, or there is no cached yes to fall back on.</summary>
        Blocked,
    }

    /// <summary>
    /// The whole policy as a function of what is known.
    /// Kept free of the clock and the network so the decision the tests need is the one the build acts on.
    /// </summary>
    public static Decision Decide(bool isBeta, bool? liveAnswer, bool cachedEntitled, DateTime? cachedAtUtc, DateTime nowUtc)
    {
        if (!isBeta) return Decision.NotGated;
        // A live answer wins over the cache in both directions.
        if (liveAnswer != null) return liveAnswer == true ? Decision.Allow : Decision.Blocked;
        // With no cached yes the result is Blocked, not Expired.
        if (!cachedEntitled || cachedAtUtc == null) return Decision.Blocked;
        var at = cachedAtUtc.Value;
        // A stamp in the future gets no grace.
        if (at > nowUtc) return Decision.Expired;
        // A stamp older than the window gets no grace.
        return nowUtc - at > TimeSpan.FromDays(GraceDays) ? Decision.Expired : Decision.Allow;
    }

    /// <summary>Read a "verified at" stamp back, always as UTC.</summary>
    public static bool TryReadStamp(string? stamp, out DateTime utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(stamp)) return false;
        // RoundtripKind keeps a trailing Z as Utc and an offset as Local. A stamp with neither
        // comes back Unspecified and is taken as UTC below.
        if (!DateTime.TryParse(stamp, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)) return false;
        utc = parsed.Kind switch
        {
            DateTimeKind.Utc => parsed,
            // A local stamp from an older build is read as what it said rather than
            // being rewritten - the grace window is two weeks, clock games inside
            // that are not what this is against.
            DateTimeKind.Local => parsed.ToUniversalTime(),
            _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc),
        };
        return true;
    }

    /// <summary>Days of grace left on a cached answer, floored at zero.</summary>
    public static int GraceDaysLeft(DateTime? cachedAtUtc, DateTime nowUtc)
    {
        // A future stamp gives zero days left, which matches Decide returning Expired.
        if (cachedAtUtc == null || cachedAtUtc > nowUtc) return 0;
        var left = GraceDays - (nowUtc - cachedAtUtc.Value).TotalDays;
        // Partial days are floored. A check 1.5 days ago leaves 12.5 days, shown as 12.
        return left <= 0 ? 0 : (int)Math.Floor(left);
    }
}
