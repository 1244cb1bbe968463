namespace Selbevex.Core;

/// <summary>
/// A resolved sample tempo: what the sampler should fit the playback rate to, and what the bank
/// records. <see cref="Bars"/> zero means no whole bar count was committed to.
/// </summary>
public readonly record struct SampleTempoResult(
    double Bpm, int Bars, SampleTempoSource Source, double Confidence
)
{
    /// <summary>The empty result.</summary>
    public static readonly SampleTempoResult None = new(0, 0, SampleTempoSource.None, 0);
}

/// <summary>
/// Everything <see cref="SampleTempo.Resolve"/> may consult about one sample, in the priority order
/// the resolver applies: pack metadata, recorded metadata, file name, WAV chunks, then the audio.
/// </summary>
public sealed class SampleTempoQuery
{
    /// <summary>The sample length, in frames.</summary>
    public long Frames { get; set; }

    /// <summary>The sample rate, in Hz.</summary>
    public int SampleRate { get; set; } = 44100;

    /// <summary>The clip's file name, with or without a folder.</summary>
    public string? FileName { get; set; }

    /// <summary>The clip's WAV file bytes, when they are available.</summary>
    public byte[]? File { get; set; }

    /// <summary>An acid chunk already found in this file, kept rather than searching again.</summary>
    public WavTempoChunk? Acid { get; set; }

    /// <summary>The pack's bar count; at least one only when the pack declared it.</summary>
    public double PackBars { get; set; }

    /// <summary>The pack's tempo; positive only when the pack declared it.</summary>
    public double PackBpm { get; set; }

    /// <summary>The tempo already recorded with the clip, when it is not a user decision.</summary>
    public double MetadataBpm { get; set; }

    /// <summary>The bar count already recorded with the clip.</summary>
    public int MetadataBars { get; set; }

    /// <summary>
    /// The head of the mono reference, up to 64 s — every byte the detector could look at.
    /// </summary>
    public float[]? Mono { get; set; }

    /// <summary>The target tempo, used as a prior when the audio is ambiguous.</summary>
    public double? SongBpm { get; set; }
}

/// <summary>
/// Resolves a sample's tempo, and applies the result to a bank entry.
/// </summary>
public static class SampleTempo
{
    /// <summary>
    /// Resolves the tempo a sample should be played at, by the documented priority: pack metadata,
    /// recorded metadata, file name, WAV chunks, and the file audio. Song tempo guides every
    /// ambiguous detection but overrides nothing.
    /// </summary>
    /// <param name="query">What is known about the sample.</param>
    /// <returns>The tempo the sampler should fit to, or <see cref="SampleTempoResult.None"/>.</returns>
    public static SampleTempoResult Resolve(
        SampleTempoQuery query
    )
    {
        // The length stays zero when the rate or frame count is not positive, and the length-based
        // steps below then skip or derive nothing.
        var seconds = query.SampleRate > 0 && query.Frames > 0
            ? (double)query.Frames / query.SampleRate
            : 0;

        // 1. The pack declared the count. Derive the bpm from that count and the sample's own
        // length, so the file is played at the declared count.
        if (query.PackBars >= 1 && seconds > 0)
        {
            // A fractional count rounds, so 3.6 is treated as 4 bars. A declared tempo is ignored
            // here.
            var bars = (int)Math.Round(query.PackBars);
            // Four beats to a bar are assumed. For example, 4 bars over 8 s gives 4 × 4 × 60 / 8 =
            // 120 bpm.
            return new SampleTempoResult(
                bars * 4 * 60 / seconds, bars, SampleTempoSource.Pack, 1);
        }

        // 2. The pack declared only the tempo.
        if (query.PackBpm > 0)
        {
            // No bar count is passed, so bars come from WholeBars only when the length fits the
            // tempo.
            return FromBpm(query.PackBpm, 0, seconds, SampleTempoSource.Pack);
        }

        // 3. Already recorded with the clip, and not a user decision.
        if (query.MetadataBpm > 0 || query.MetadataBars > 0)
        {
            // A recorded bar count with no tempo still resolves, because FromBpm derives the tempo
            // from the length.
            return FromBpm(query.MetadataBpm, query.MetadataBars, seconds,
                SampleTempoSource.Metadata);
        }

        // 4. The name. It outranks the file's own chunks: a rendered rimshot's acid chunk may
        // restate a template tempo rather than the song it was made at.
        if (SampleTempoTags.FromFileName(query.FileName) is { } named)
        {
            return FromBpm(named, 0, seconds, SampleTempoSource.FileName);
        }

        // 5. The file's own WAV chunks, bytes or an already-found acid chunk.
        if ((query.File is not null
                ? SampleTempoTags.FromWavFile(query.File)
                : query.Acid) is { } acid
            && (acid.Bpm > 0 || acid.Bars > 0))
        {
            // When file bytes are present, they are searched and the kept acid chunk is ignored. A
            // one-shot keeps its tempo but never a bar count.
            return acid.OneShot
                ? new SampleTempoResult(acid.Bpm, 0, SampleTempoSource.WavChunk, 1)
                : FromBpm(acid.Bpm, acid.Bars, seconds, SampleTempoSource.WavChunk);
        }

        // 6. The sample's own audio. SongBpm is a prior, never an override.
        return query.Mono is { } mono && query.SampleRate > 0
            ? SampleTempoDetector.Detect(mono, query.SampleRate, query.SongBpm, query.Frames)
            : SampleTempoResult.None;
    }

    /// <summary>
    /// Applies a resolved tempo to a bank entry: what the bank records about it.
    ///
    /// A result that adds nothing — no tempo source — and any entry the user set themselves are
    /// left alone, so the function is idempotent.
    /// </summary>
    /// <param name="entry">The bank entry; updated in place.</param>
    /// <param name="result">The resolved tempo.</param>
    /// <returns>True when any recorded field changed.</returns>
    public static bool ApplyTo(
        WaveBankEntry entry,
        SampleTempoResult result
    )
    {
        // Entries the user set are never overwritten, whatever the result.
        if (entry.BpmSource == BpmSource.User || result.Source == SampleTempoSource.None)
        {
            return false;
        }

        // A zero is recorded as null, not as a tempo or count of zero.
        double? bpm = result.Bpm > 0 ? result.Bpm : null;
        double? bars = result.Bars > 0 ? result.Bars : null;
        // Every non-detected source, whether pack, metadata, name or chunk, is recorded as Auto.
        var source = result.Source == SampleTempoSource.Detected
            ? BpmSource.Detected
            : BpmSource.Auto;
        // Compare before writing, so a repeat call reports no change.
        if (entry.SourceBpm == bpm
            && entry.DeclaredBars == bars
            && entry.BpmSource == source)
        {
            return false;
        }

        entry.SourceBpm = bpm;
        entry.DeclaredBars = bars;
        entry.BpmSource = source;
        return true;
    }

    /// <summary>
    /// The whole-bar count a recorded length commits to at a recorded rate, when the length is a
    /// whole number of bars within <c>max(0.06, 2%)</c> of a bar count; otherwise zero — no bar
    /// count is written when the clip does not commit to one.
    /// </summary>
    /// <param name="seconds">The recorded length in seconds.</param>
    /// <param name="bpm">The recorded tempo.</param>
    /// <returns>The bar count, or zero when the file does not commit to one.</returns>
    public static int WholeBars(
        double seconds, double bpm
    )
    {
        if (seconds <= 0 || bpm <= 0)
        {
            return 0;
        }

        // A bar lasts 4 × 60 / bpm seconds, so 8 s at 120 bpm is 4 bars.
        var bars = seconds / (4 * 60.0 / bpm);
        var rounded = (int)Math.Round(bars);
        // At 4 bars the tolerance is 0.08, so 4.07 passes and 4.1 gives zero. Under half a bar
        // rounds to zero and is rejected.
        return rounded >= 1 && Math.Abs(bars - rounded) <= Math.Max(0.06, 0.02 * rounded)
            ? rounded
            : 0;
    }

    /// <summary>
    /// The mono reference the analyser takes: the first 64 s of the clip, the channels averaged
    /// and scaled to the unit range.
    /// </summary>
    public static float[] MonoHead(
        short[] left, short[] right, int frames, int sampleRate
    )
    {
        // The length is bounded by the frame count, the shorter channel and 64 s. The int cap
        // keeps the cast in range at very high rates.
        var length = Math.Min(
            Math.Min(frames, Math.Min(left.Length, right.Length)),
            (int)Math.Min(int.MaxValue, 64.0 * Math.Max(1, sampleRate)));
        // A negative frame count gives an empty array rather than throwing.
        var mono = new float[Math.Max(0, length)];
        for (var i = 0; i < mono.Length; i++)
        {
            // Summing two shorts and dividing by 65536 averages the channels into [-1, 1).
            mono[i] = (left[i] + right[i]) * (1f / 65536f);
        }

        return mono;
    }

    /// <summary>
    /// As above, but from interleaved little-endian stereo PCM16 — the form a sample's recorded
    /// file bytes hold.
    /// </summary>
    public static float[] MonoHead(
        ReadOnlySpan<byte> stereoPcm16, int frames, int sampleRate
    )
    {
        // Each stereo frame is four bytes, and a trailing partial frame is ignored.
        var length = Math.Min(
            Math.Min(frames, stereoPcm16.Length / 4),
            (int)Math.Min(int.MaxValue, 64.0 * Math.Max(1, sampleRate)));
        var mono = new float[Math.Max(0, length)];
        for (var i = 0; i < mono.Length; i++)
        {
            var p = i * 4;
            // The short cast sign-extends, so bytes 0xFF 0xFF read as -1.
            var left = (short)(stereoPcm16[p] | (stereoPcm16[p + 1] << 8));
            var right = (short)(stereoPcm16[p + 2] | (stereoPcm16[p + 3] << 8));
            mono[i] = (left + right) * (1f / 65536f);
        }

        return mono;
    }

    private static SampleTempoResult FromBpm(
        double bpm, int declaredBars,
        double seconds, SampleTempoSource source
    )
    {
        // A declared bar count wins, and a missing tempo is derived from it. For example, 3 bars
        // over 6 s gives 120 bpm. Without one, a bar count is kept only when the length commits to
        // it.
        return declaredBars >= 1
            ? new SampleTempoResult(
                bpm > 0 ? bpm : seconds > 0 ? declaredBars * 4 * 60 / seconds : 0,
                declaredBars, source, 1)
            : new SampleTempoResult(bpm, WholeBars(seconds, bpm), source, 1);
    }
}
