using System.Collections.Concurrent;

namespace Selbevex.Audio;

/// <summary>
/// Wavetables read out of wave-bank samples, kept by slot and read mode. Mode 0 (Resynth) cuts
/// the sample into single cycles of its own period; modes 1, 2 and 3 cut it into 2048-, 1024- and
/// 4096-sample windows. Each piece is resampled to one frame, at most 256 frames, spread over the
/// whole sample. An extraction runs in the background unless the cache is synchronous.
/// </summary>
public sealed class WavetableExtractionCache
{
    private const int MaxFrames = 256;
    private readonly IWaveBankSampleSource _source;
    private readonly bool _synchronous;
    private readonly ConcurrentDictionary<(int Slot, int Mode), WavetableBank.Table?> _tables = new();

    public WavetableExtractionCache(IWaveBankSampleSource source, bool synchronous = false)
    {
        _source = source;
        _synchronous = synchronous;
    }

    /// <summary>The slot's table in that mode, or null while it is not extracted (or the slot is empty).</summary>
    public WavetableBank.Table? TryGetCached(int slot, int mode) =>
        _tables.TryGetValue((slot, mode), out var table) ? table : null;

    /// <summary>Extracts the slot's table unless it is made or on its way.</summary>
    public void RequestExtraction(int slot, int mode)
    {
        if (_synchronous)
        {
            _tables.GetOrAdd((slot, mode), k => Extract(k.Slot, k.Mode));
            return;
        }
        if (!_tables.TryAdd((slot, mode), null)) return;
        Task.Run(() => _tables[(slot, mode)] = Extract(slot, mode));
    }

    private WavetableBank.Table? Extract(int slot, int mode)
    {
        if (!_source.TryGetSample(slot, out var left, out var right, out _) || left.Length == 0) return null;
        var mono = new float[left.Length];
        for (var i = 0; i < mono.Length; i++)
            mono[i] = (left[i] + (right.Length > i ? right[i] : left[i])) / 65536f;
        var window = mode switch { 1 => 2048, 2 => 1024, 3 => 4096, _ => Period(mono) };
        window = Math.Min(window, mono.Length);
        var count = Math.Clamp(mono.Length / window, 1, MaxFrames);
        var stride = count > 1 ? (mono.Length - window) / (double)(count - 1) : 0;
        var frames = new float[count][];
        for (var f = 0; f < count; f++)
        {
            var start = (int)(f * stride);
            var frame = new float[WavetableGenerator.FrameSize];
            for (var n = 0; n < frame.Length; n++)
            {
                var at = start + n * (window / (double)frame.Length);
                var i = (int)at;
                var next = Math.Min(i + 1, mono.Length - 1);
                frame[n] = (float)(mono[i] + (mono[next] - mono[i]) * (at - i));
            }
            frames[f] = frame;
        }
        return new WavetableBank.Table { Name = $"Wave {slot}", Frames = frames, Mips = WavetableMips.Build(frames) };
    }

    /// <summary>
    /// The strongest autocorrelation lag (32..2048 samples) over the sample's first 8192 samples,
    /// once the correlation has first gone negative (past the main lobe); 2048 when it never does.
    /// </summary>
    private static int Period(float[] mono)
    {
        var span = Math.Min(mono.Length, 8192);
        int best = 2048;
        var bestScore = 0.0;
        var pastLobe = false;
        for (var lag = 32; lag <= 2048 && lag < span / 2; lag++)
        {
            double score = 0;
            for (var i = 0; i + lag < span; i += 4) score += mono[i] * mono[i + lag];
            if (score < 0) pastLobe = true;
            else if (pastLobe && score > bestScore) { bestScore = score; best = lag; }
        }
        return best;
    }
}
