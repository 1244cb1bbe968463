using System;
using System.Collections.Generic;
using System.Threading;

namespace Selbevex.Audio;

/// <summary>The one disposable whole-buffer decode cache. Entries are keyed by
/// the CompressedPcm snapshot identity, so a replaced snapshot can never read
/// back the old one's decode. Eviction goes in this order. First go snapshots
/// idle for longer than IdleMs. Then the least recently used entries go until
/// the total fits BudgetBytes. The entry just added is always kept.</summary>
public static class MaterializedPcm
{
    public const int IdleMs = 15000;

    static readonly object Gate = new();
    static readonly Dictionary<CompressedPcm, Entry> Entries = new(ReferenceEqualityComparer.Instance);
    static long _bytes;

    public static long BudgetBytes { get; set; } = OperatingSystem.IsBrowser() ? 48L << 20 : 128L << 20;

    /// <summary>
    /// This read is not under Gate, so it can miss a concurrent update.
    /// </summary>
    public static long Bytes => Interlocked.Read(ref _bytes);

    public static int Count
    {
        get { lock (Gate) return Entries.Count; }
    }

    public static (short[] Left, short[] Right) Get(CompressedPcm pcm)
    {
        long now = Environment.TickCount64;
        lock (Gate)
        {
            if (Entries.TryGetValue(pcm, out var hit))
            {
                hit.LastUsedMs = now;
                return (hit.Left, hit.Right);
            }
        }
        var (left, right) = pcm.DecodeAll();
        lock (Gate)
        {
            // If another thread inserted first, its arrays win, so every caller shares one decode.
            if (Entries.TryGetValue(pcm, out var raced))
            {
                raced.LastUsedMs = now;
                return (raced.Left, raced.Right);
            }
            Entries[pcm] = new Entry { Left = left, Right = right, LastUsedMs = now };
            // The count uses RawBytes, the decoded size, so the budget is measured in PCM bytes.
            _bytes += pcm.RawBytes;
            TrimLocked(now, pcm);
        }
        return (left, right);
    }

    public static void Trim()
    {
        lock (Gate)
        {
            if (Entries.Count > 0) TrimLocked(Environment.TickCount64, null);
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            Entries.Clear();
            _bytes = 0;
        }
    }

    static void TrimLocked(long now, CompressedPcm? keep)
    {
        List<CompressedPcm>? idle = null;
        foreach (var (pcm, entry) in Entries)
            if (!ReferenceEquals(pcm, keep) && now - entry.LastUsedMs > IdleMs)
                (idle ??= new()).Add(pcm);
        // Idle entries go first regardless of budget. An idle entry is one untouched for more than
        // IdleMs.
        if (idle is not null)
            foreach (var pcm in idle) { Entries.Remove(pcm); _bytes -= pcm.RawBytes; }
        // At least one entry always survives, so a single decode larger than the budget stays
        // cached.
        while (_bytes > BudgetBytes && Entries.Count > 1)
        {
            CompressedPcm? oldest = null;
            long oldestMs = long.MaxValue;
            foreach (var (pcm, entry) in Entries)
                if (!ReferenceEquals(pcm, keep) && entry.LastUsedMs < oldestMs) { oldest = pcm; oldestMs = entry.LastUsedMs; }
            // This break covers the case where only the kept entry remains.
            if (oldest is null) break;
            Entries.Remove(oldest);
            _bytes -= oldest.RawBytes;
        }
    }

    sealed class Entry
    {
        public required short[] Left;
        public required short[] Right;
        public long LastUsedMs;
    }
}
