using System;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Waveform source for a numbered pack loop. It reads the PCM buffer held by
/// NaiveSongRenderer for one loop key.
/// </summary>
public sealed class PackLoopWaveformSource : IWaveformSource
{
    /// <summary>
    /// The ID is built from the pattern id and slice -2 only, so two sources for the same pattern
    /// get equal IDs whatever their loop keys.
    /// </summary>
    public static WaveformSourceId IdFor(Guid patternId) =>
        new(patternId, -2);

    private readonly NaiveSongRenderer _renderer;
    private readonly Guid _loopKey;
    public PackLoopWaveformSource(NaiveSongRenderer renderer, Guid patternId, Guid loopKey) {
        _renderer = renderer;
        _loopKey = loopKey;
        Id = IdFor(patternId);
    }
    public WaveformSourceId Id { get; }
    /// <summary>
    /// The renderer is queried on every read. A loop with a buffer of zero frames still counts as
    /// not ready.
    /// </summary>
    public bool IsReady => _renderer.TryGetLoopBuffer(_loopKey, out PcmBuffer b) && b.Frames > 0;
    public int FrameCount =>
        _renderer.TryGetLoopBuffer(_loopKey, out PcmBuffer b) ? b.Frames : 0;

    /// <summary>
    /// Each destination[i] gets the mono mix of frame start + i. Frames past the end of either
    /// channel, or before zero, read as silence. If no PCM exists yet, only the first count entries
    /// are cleared.
    /// </summary>
    public void ReadMono(int start, float[] destination, int count) {
        if (!_renderer.TryGetLoopPcm(_loopKey, out short[] left,
                out short[] right)) {
            Array.Clear(destination, 0, count);
            return;
        }
        for (int i = 0; i < count; i++) {
            int f = start + i;
            // The two channels are averaged and scaled into about [-1, 1). For example, left 16384
            // and right 0 give 16384 * 0.5 / 32768 = 0.25.
            destination[i] = f >= 0 && f < left.Length && f < right.Length
                ? (left[f] + right[f]) * (0.5f / 32768f)
                : 0.0f;
        }
    }
}

/// <summary>
/// Reads a Sample Bank entry's local trigger Start/End window. The lane
/// length is derived from the entry's current source frames.
/// </summary>
public sealed class SampleRegionWaveformSource : IWaveformSource
{
    public const int RegionSlice = -4;
    private readonly NaiveSongRenderer _renderer;
    private readonly Guid _entryId;
    private readonly SampleClipSource _region;
    private readonly bool _reverse;

    public SampleRegionWaveformSource(NaiveSongRenderer renderer,
        SampleClipSource source) {
        _renderer = renderer;
        _entryId = source.EntryId;
        _region = source.Clone();
        _reverse = source.Reverse;
        Id = IdFor(source);
    }

    /// <summary>
    /// The entry id bytes are XORed with a 64-bit hash of the region start, the region end and the
    /// reverse flag. Sources for one entry with different windows or directions therefore get
    /// different GUIDs under RegionSlice.
    /// </summary>
    public static WaveformSourceId IdFor(SampleClipSource source) {
        Span<byte> input = stackalloc byte[16];
        source.EntryId.TryWriteBytes(input);
        // When a fraction is set, it is scaled by 1e12, truncated and salted. Otherwise the raw
        // frame value is hashed. Start and end use different salts and multipliers.
        long mix(double? fraction, long raw, ulong salt) =>
            fraction.HasValue
                ? (long)(fraction.Value * 1_000_000_000_000.0) ^ unchecked((long)salt)
                : raw;
        ulong value = unchecked((ulong)(
            mix(source.RegionStartFraction, source.RegionStart, 0x7F00000000000001UL) *
                -7046029254386353131L ^
            mix(source.RegionEndFraction, source.RegionEnd, 0x7F00000000000002UL) *
                -4417276706812531889L ^
            (source.Reverse ? 0x5bd1e995L : 0L)));
        // The hash is spread over all 16 bytes. The first half takes byte i of the value, and the
        // second half takes byte (i + 3) % 8.
        for (int i = 0; i < 8; i++) {
            input[i] ^= unchecked((byte)(value >> (i * 8)));
            input[i + 8] ^= unchecked((byte)(value >> ((i + 3) % 8 * 8)));
        }
        return new WaveformSourceId(new Guid(input), RegionSlice);
    }

    public WaveformSourceId Id { get; }
    public bool IsReady => FrameCount > 0;
    public int FrameCount {
        get {
            if (!_renderer.TryGetBankEntryBuffer(_entryId, out PcmBuffer b, out _))
                return 0;
            // The length follows the entry's current frame count. For example, 1000 frames with a
            // resolved window of 200..700 give 500.
            var (start, end) = Bounds(b.Frames);
            return (int)Math.Max(0L, end - start);
        }
    }

    public void ReadMono(int start, float[] destination, int count) {
        if (!_renderer.TryGetBankEntryPcm(_entryId, out short[] left,
                out short[] right, out _)) {
            Array.Clear(destination, 0, count);
            return;
        }
        // Using the shorter channel keeps every index valid in both arrays.
        var (windowStart, windowEnd) = Bounds(Math.Min(left.Length, right.Length));
        for (int i = 0; i < count; i++) {
            // In reverse, position 0 maps to windowEnd - 1. With window [200, 700), position 499
            // reads frame 200 and position 500 maps to 199, which falls outside the window and
            // yields silence.
            long source = _reverse
                ? windowEnd - 1 - (start + i)
                : windowStart + start + i;
            destination[i] = source >= windowStart && source < windowEnd
                ? (left[source] + right[source]) * (0.5f / 32768f)
                : 0.0f;
        }
    }

    /// <summary>
    /// End is raised to at least start, so a crossed region gives an empty window rather than a
    /// negative length.
    /// </summary>
    private (long Start, long End) Bounds(long frames) {
        long start = SampleClipMath.ResolvedRegionStart(_region, frames);
        long end = Math.Max(start,
            SampleClipMath.ResolvedRegionEnd(_region, frames));
        return (start, end);
    }
}

/// <summary>
/// Reads the entry's intro span, from the intro start up to the trigger
/// region start. No default is invented when the entry has no intro.
/// </summary>
public sealed class SampleIntroWaveformSource : IWaveformSource
{
    public const int IntroSlice = -5;
    private readonly NaiveSongRenderer _renderer;
    private readonly Guid _entryId;
    private readonly SampleClipSource _source;

    public SampleIntroWaveformSource(NaiveSongRenderer renderer,
        SampleClipSource source) {
        _renderer = renderer;
        _entryId = source.EntryId;
        _source = source.Clone();
        Id = IdFor(source);
    }

    /// <summary>
    /// This ID is derived from the region ID, so a change to the region bounds or to Reverse also
    /// changes the intro ID. A missing intro start is hashed as -1.
    /// </summary>
    public static WaveformSourceId IdFor(SampleClipSource source) {
        Span<byte> input = stackalloc byte[16];
        SampleRegionWaveformSource.IdFor(source).Id.TryWriteBytes(input);
        ulong value = unchecked((ulong)((source.IntroStart ?? -1L) *
            -2960836687051489901L));
        for (int i = 0; i < 8; i++) {
            input[i] ^= unchecked((byte)(value >> ((i + 5) % 8 * 8)));
            input[i + 8] ^= unchecked((byte)(value >> (i * 8)));
        }
        return new WaveformSourceId(new Guid(input), IntroSlice);
    }

    public WaveformSourceId Id { get; }
    public bool IsReady => FrameCount > 0;
    public int FrameCount {
        get {
            if (!_renderer.TryGetBankEntryBuffer(_entryId, out PcmBuffer b, out _))
                return 0;
            var (start, end) = Bounds(b.Frames);
            return (int)Math.Max(0L, end - start);
        }
    }

    public void ReadMono(int start, float[] destination, int count) {
        if (!_renderer.TryGetBankEntryPcm(_entryId, out short[] left,
                out short[] right, out _)) {
            Array.Clear(destination, 0, count);
            return;
        }
        var (windowStart, windowEnd) = Bounds(Math.Min(left.Length, right.Length));
        for (int i = 0; i < count; i++) {
            // The intro is always read forward. The reverse flag is not used here.
            long f = windowStart + start + i;
            destination[i] = f >= windowStart && f < windowEnd
                ? (left[f] + right[f]) * (0.5f / 32768f)
                : 0.0f;
        }
    }

    /// <summary>
    /// With no intro the window is (0, 0), so FrameCount is 0 and IsReady is false. Otherwise the
    /// end is the rounded exact region start, capped at frames and never below start. For example,
    /// frames 1000, intro start 100 and region start 350.6 give [100, 351), which is 251 frames.
    /// </summary>
    private (long Start, long End) Bounds(long frames) {
        if (!SampleClipMath.HasIntro(_source, frames)) return (0, 0);
        long start = SampleClipMath.ResolvedIntroStart(_source, frames);
        long trigger = (long)Math.Round(
            SampleClipMath.ExactRegionStart(_source, frames));
        return (start, Math.Max(start, Math.Min(trigger, frames)));
    }
}
