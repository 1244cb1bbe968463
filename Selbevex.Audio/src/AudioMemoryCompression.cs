using System.Diagnostics;

namespace Selbevex.Audio;

/// <summary>
/// #441 — the switch for storing bulk audio (pattern bodies, pattern tails, clip laps,
/// the bank) compressed in RAM. Opt-in: <see cref="PreferenceEnabled"/> is the
/// preference, and the <c>SELBEVEX_RAM_FLAC</c> environment variable (<c>all</c> / <c>bodies,
/// tails, laps, bank</c> — read once) narrows which stores are coded.
/// </summary>
public static class AudioMemoryCompression
{
    /// <summary>
    /// <c>false</c> keeps the compression off. <see cref="For"/> reads it, and the
    /// environment variable still narrows WHICH stores an enabled transition codes.
    /// </summary>
    public static bool PreferenceEnabled { get; set; } = true;

    /// <summary>The environment variable that narrows which stores an enabled transition codes.</summary>
    public const string EnvVar = "SELBEVEX_RAM_FLAC";

    /// <summary>
    /// A stored None also counts as read, so a variable naming no known store turns coding off for
    /// every store until ResetForTests.
    /// </summary>
    private static PcmStore? _envStores; // null = not read yet; the variable is read once

    /// <summary>True when a transition installing into <paramref name="store"/> is coded:
    /// the switch is on and the environment variable names the store (all stores when
    /// unset).</summary>
    public static bool For(PcmStore store) => PreferenceEnabled && (EnvStores & store) != 0;

    /// <summary>Which stores an enabled transition codes — the environment variable
    /// (all stores when unset). Read once.</summary>
    private static PcmStore EnvStores => _envStores ??= Parse(Environment.GetEnvironmentVariable(EnvVar));

    /// <summary>The variable's grammar: unset/empty/on = all, else a comma list of
    /// all|bodies|tails|laps|bank (unknown tokens ignored).</summary>
    public static PcmStore Parse(string? value)
    {
        // "on" only matches on its own; inside a comma list it is an unknown token and adds
        // nothing.
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Equals("on", StringComparison.OrdinalIgnoreCase))
            return PcmStore.All;
        // Starting from None means a list of only unknown tokens, such as "flac", codes no store
        // at all rather than all of them.
        var stores = PcmStore.None;
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            stores |= part.ToLowerInvariant() switch
            {
                "all" => PcmStore.All,
                "bodies" => PcmStore.PatternBodies,
                "tails" => PcmStore.PatternTails,
                "laps" => PcmStore.ClipLaps,
                "bank" => PcmStore.Bank,
                _ => PcmStore.None,
            };
        return stores;
    }

    /// <summary>Test hook: environment read re-armed, switch on, so the next read sees the
    /// current process environment.</summary>
    public static void ResetForTests()
    {
        PreferenceEnabled = true;
        _envStores = null;
    }

    /// <summary>Decode counters. They are updated lock-free from the audio path; the
    /// worst inline decode is kept in microseconds.</summary>
    public static class Stats
    {
        /// <summary>Per-<see cref="PcmKind"/> pull outcomes (indexed by the kind's int value).</summary>
        public static readonly long[] HitsByKind = new long[6],
            WarmMissesByKind = new long[6];
        public static long OfflineDecodes, ColdMisses, Misses, Hits, Prefetched, BlocksDecoded;
        public static long MaxInlineDecodeUs, BudgetLimitedPasses;

        public static void Reset()
        {
            OfflineDecodes = ColdMisses = Misses = Hits = Prefetched = BlocksDecoded = 0;
            MaxInlineDecodeUs = BudgetLimitedPasses = 0;
            Array.Clear(HitsByKind);
            Array.Clear(WarmMissesByKind);
        }

        internal static void NoteInline(long ticks)
        {
            // Ticks are scaled to microseconds before the compare; with a 10 MHz Stopwatch, 25,000
            // ticks give 2,500 us.
            var us = ticks * 1_000_000 / Stopwatch.Frequency;
            long seen;
            // The compare-exchange loop keeps the maximum without a lock: a lost race re-reads and
            // retries only while this value is still larger.
            while (us > (seen = Volatile.Read(ref MaxInlineDecodeUs)))
                if (Interlocked.CompareExchange(ref MaxInlineDecodeUs, us, seen) == seen) break;
        }
    }
}
