using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Selbevex.Audio;

/// <summary>
/// Where the bar-boundary setup time goes: ticks and call counts per phase.
/// The stopwatch calls are guarded by <see cref="Enabled"/>.
/// </summary>
public static class BarSetupProfiler
{
    public static bool Enabled;

    public static long Bars;
    public static long TotalTicks;

    /// <summary>
    /// The phases of BeginBar. Every tick between two <see cref="Now"/> or
    /// <see cref="Lap"/> calls is added to exactly one of them.
    /// </summary>
    public enum Phase
    {
        EndBars,
        InstallGraphs,
        MuteTree,
        ContributionGains,
        NoteSources,
        ChannelMisc,
        SampleBar,
        Tails,
        Vertices,
        BodyLookup,
        BodyFill,
        NonRealTimeTfx,
        GraphBeginBar,
        GraphNotes,       // nested inside another phase; not summed in the report
        GraphPorts,       // nested inside another phase; not summed in the report
        BarSides,
        GroupParents,
        MasterBar,
        Other,
    }

    /// <summary>
    /// With profiling off this returns 0, and Lap and Add ignore their start value, so a disabled
    /// run never reads the clock.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static long Now() => Enabled ? Stopwatch.GetTimestamp() : 0;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static long Lap(Phase phase, long since)
    {
        if (!Enabled) return 0;
        long now = Stopwatch.GetTimestamp();
        // Not atomic: concurrent laps on the same phase can lose counts, unlike the interlocked
        // counters in BarAhead.
        TicksByPhase[(int)phase] += now - since;
        CallsByPhase[(int)phase]++;
        // Returns the new timestamp so consecutive phases chain: each lap starts exactly where the
        // last ended and no tick is counted twice.
        return now;
    }
    public static void Reset() { Array.Clear(TicksByPhase); Array.Clear(CallsByPhase); Bars = 0; TotalTicks = 0; }

    /// <summary>
    /// Unlike Lap, this returns nothing, so the caller's start time stays put; used for a nested
    /// span whose ticks already belong to an outer phase.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static void Add(Phase phase, long since)
    {
        if (!Enabled) return;
        TicksByPhase[(int)phase] += Stopwatch.GetTimestamp() - since;
        CallsByPhase[(int)phase]++;
    }
    public static double Ms(Phase phase) => TicksByPhase[(int)phase] * 1000.0 / Stopwatch.Frequency;
    public static long Calls(Phase phase) => CallsByPhase[(int)phase];
    public static double TotalMs => TotalTicks * 1000.0 / Stopwatch.Frequency;

    /// <summary>A table of the phases: ms, share of the total, calls and µs per bar,
    /// plus the time no phase accounts for.</summary>
    public static string Report()
    {
        var sb = new StringBuilder();
        var culture = CultureInfo.CurrentCulture;
        double total = TotalMs;
        sb.AppendLine(culture, $"BeginBar phases — {Bars} bars, {total:F1} ms total, {(Bars == 0 ? 0.0 : total / Bars):F2} ms/bar");
        sb.AppendLine("  phase                  ms      %     calls    us/bar");
        double attributed = 0;
        foreach (Phase phase in Enum.GetValues<Phase>())
        {
            double ms = Ms(phase);
            // Nested phases are excluded from the attributed sum because their time is already
            // inside an outer phase; adding them would double-count.
            bool nested = phase is Phase.GraphNotes or Phase.GraphPorts;
            if (!nested) attributed += ms;
            // Phases never hit are left out of the table but, having zero ms, do not change the
            // unattributed figure.
            if (ms == 0 && Calls(phase) == 0) continue;
            string label = (nested ? "  of which " : "") + phase.ToString();
            // The us/bar column is ms * 1000 / Bars; for example 12.5 ms over 250 bars gives 50.0
            // us per bar.
            sb.AppendLine(culture, $"  {label,-20} {ms,8:F1} {(total <= 0 ? 0.0 : ms / total * 100),6:F1} {Calls(phase),9} {(Bars == 0 ? 0.0 : ms * 1000 / Bars),9:F1}");
        }
        // Whatever TotalTicks holds beyond the summed top-level phases; this can be negative if
        // TotalTicks is not kept in step with the laps.
        sb.AppendLine(culture, $"  {"unattributed",-20} {total - attributed,8:F1} {(total <= 0 ? 0.0 : (total - attributed) / total * 100),6:F1}");
        return sb.ToString();
    }

    public static readonly int Count = Enum.GetValues<Phase>().Length;

    private static readonly long[] TicksByPhase = new long[Enum.GetValues<Phase>().Length];
    private static readonly long[] CallsByPhase = new long[Enum.GetValues<Phase>().Length];
}
