#nullable enable
namespace Selbevex.Audio;

/// <summary>
/// Time-stretch for the browser preview, optionally WITHOUT pitch change, on both channels of a stereo clip at once.
///
/// <para>When the pitch is kept and the clip's rate differs from the device's, <see cref="Fit"/> first converts the
/// region to the output rate with a plain linear stretch, then runs the chosen <see cref="StretchAlgorithm"/> to
/// reach <c>targetFrames</c>, and finally trims or pads to EXACTLY that length.</para>
/// </summary>
public static class PreviewStretch
{
    /// <summary>
    /// Fits <paramref name="count"/> frames from <paramref name="from"/> to <paramref name="targetFrames"/> output frames:
    /// a plain linear stretch when the pitch needn't be kept, otherwise rate conversion followed by a pitch-preserving stretch.
    /// </summary>
    public static (short[] left, short[] right) Fit(short[] left, short[] right, int from, int count, int sourceRate, int outputRate, int targetFrames, bool keepPitch, string algorithm)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // A negative start is clamped here only so the sum stays sane; the check below still
        // rejects it.
        int available = Math.Min(left.Length, right.Length) - Math.Max(0, from);
        int used = Math.Min(count, available);
        // Any empty region, non-positive length or non-positive rate yields two empty channels,
        // not an exception.
        if (from < 0 || used <= 0 || targetFrames <= 0 || sourceRate <= 0 || outputRate <= 0) return (Array.Empty<short>(), Array.Empty<short>());
        Span<short> l = new(left, from, used);
        Span<short> r = new(right, from, used);
        if (!keepPitch)
        {
            // Copies are taken so the caller's arrays are never handed back or altered.
            short[] ol = l.ToArray(), or = r.ToArray();
            return used == targetFrames
                ? (ol, or)
                : (NaiveSongRenderer.SimpleStretch(ol, targetFrames), NaiveSongRenderer.SimpleStretch(or, targetFrames));
        }
        var la = l.ToArray(); var ra = r.ToArray();
        if (sourceRate != outputRate)
        {
            // Convert the rate first: `used` source frames become ≈ `used × out ÷ source` output-rate frames,
            // still to be pitch-preserved up to `targetFrames`.
            int spanInOutput = (int)Math.Round((double)used * outputRate / sourceRate);
            // A region too short to survive the conversion, rounding to 0 frames, returns empty.
            if (spanInOutput < 1) return (Array.Empty<short>(), Array.Empty<short>());
            la = NaiveSongRenderer.SimpleStretch(la, spanInOutput);
            ra = NaiveSongRenderer.SimpleStretch(ra, spanInOutput);
        }
        if (la.Length == targetFrames) return (la, ra); // the rate conversion was the whole answer — no stretch to run
        var (pl, pr) = StretchAlgorithms.Resolve(algorithm).StretchStereo(la, ra, targetFrames);
        return (ExactLength(pl, targetFrames), ExactLength(pr, targetFrames));
    }

    /// <summary>
    /// The signal's fundamental, in Hz: upward zero crossings over the middle half of the region, counted as
    /// cycles between the first and last crossing and divided by the span between them. Returns 0 when fewer
    /// than two crossings are found or the rate isn't positive.
    /// </summary>
    public static double ZeroCrossingHz(short[] samples, int sampleRate, int from = 0, int count = -1)
    {
        ArgumentNullException.ThrowIfNull(samples);
        int length = count < 0 ? samples.Length - from : Math.Min(count, samples.Length - from);
        int lo = from + length / 4, hi = from + 3 * length / 4;
        int first = -1, last = -1, cycles = 0;
        for (int i = Math.Max(lo, 1); i < hi; i++)
        {
            // Only a step from negative to zero-or-above counts as an upward crossing.
            if (samples[i - 1] >= 0 || samples[i] < 0) continue;
            if (first < 0) first = i; else cycles++;
            last = i;
        }
        // Example: 10 cycles over 4410 samples at 44100 Hz gives 100 Hz.
        return cycles <= 0 || sampleRate <= 0 ? 0 : (double)cycles * sampleRate / (last - first);
    }

    /// <summary>Trim to the clamp, or pad with silence: the output length is the clock-right promise, so it never wavers by a sample.</summary>
    static short[] ExactLength(short[] samples, int frames)
    {
        if (samples.Length == frames) return samples;
        var a = new short[frames];
        // Shorter input leaves the tail zero, which is silence for 16-bit samples.
        System.Array.Copy(samples, a, Math.Min(frames, samples.Length));
        return a;
    }
}
