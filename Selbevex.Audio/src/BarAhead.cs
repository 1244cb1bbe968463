namespace Selbevex.Audio;

/// <summary>
/// The render-ahead master switch. Preference: <see cref="PreferenceEnabled"/>.
/// Backdoor: environment variable <c>SELBEVEX_BAR_AHEAD=off</c>.
/// </summary>
public static class BarAhead
{
    public const string EnvVar = "SELBEVEX_BAR_AHEAD";

    /// <summary>
    /// Null until first read of the environment variable; the result is then cached, so changing
    /// the variable later has no effect until ResetForTests clears it.
    /// </summary>
    private static bool? _envOff;

    /// <summary>
    /// One counter per <see cref="Decline"/> value, indexable by the value it counts.
    /// </summary>
    /// <remarks>
    /// Derived from the enum rather than hand-counted, so adding a decline reason can
    /// never write past the end.
    /// </remarks>
    public static readonly long[] Declines = new long[Enum.GetValues<Decline>().Length];
    public static long BarsServed; public static long BarsDeclined;

    /// <summary>Why a bar was declined, counted per reason in <see cref="Declines"/>.</summary>
    public enum Decline
    {
        None = 0,
        NotAllowed = 1,
        SidechainKey = 2,
        GroupChildren = 3,
        Split = 4,
        NotThePlainGraph = 5,
        GraphCompiling = 6,
    }

    /// <summary>
    /// The environment override wins: "off" disables render-ahead even when the preference is on.
    /// </summary>
    public static bool Enabled => PreferenceEnabled && !EnvDisabled;
    public static bool PreferenceEnabled { get; set; }
    private static bool EnvDisabled
    {
        get
        {
            // Any value other than "off" in any letter case, including an unset variable, leaves
            // the preference in charge.
            _envOff ??= string.Equals(
                System.Environment.GetEnvironmentVariable(EnvVar), "off",
                StringComparison.OrdinalIgnoreCase);
            return _envOff.Value;
        }
    }

    /// <summary>Test isolation: resets the preference, the channel whitelist, the cached
    /// env switch and all counters.</summary>
    public static void ResetForTests()
    {
        PreferenceEnabled = false;
        OnlyChannel = null;
        _envOff = null;
        Interlocked.Exchange(ref BarsServed, 0);
        Interlocked.Exchange(ref BarsDeclined, 0);
        Array.Clear(Declines);
    }

    /// <summary>Channel whitelist for triage (A/B): only the named channel takes the ahead
    /// path.</summary>
    public static string? OnlyChannel { get; set; }
    /// <summary>
    /// Returns false whenever the switch is off, whatever the whitelist says. The name match is
    /// exact and case-sensitive.
    /// </summary>
    public static bool AllowsChannel(string channelName) =>
        Enabled && (OnlyChannel is null || string.Equals(OnlyChannel, channelName, StringComparison.Ordinal));

    /// <summary>
    /// Each decline bumps both the total and its reason, so BarsDeclined equals the sum of Declines
    /// once all calls finish.
    /// </summary>
    public static void Declined(Decline why)
    {
        Interlocked.Increment(ref BarsDeclined);
        Interlocked.Increment(ref Declines[(int)why]);
    }

    public static void Served() => Interlocked.Increment(ref BarsServed);
}
