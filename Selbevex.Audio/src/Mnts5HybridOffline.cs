using System;
using System.Linq;

namespace Selbevex.Audio;

/// <summary>
/// Offline renderer for the hybrid instrument split. The harmonic part is taken once over the whole source and gated
/// off around every detected onset; the percussive part is the source minus that gated harmonic part, so the two
/// parts sum to the source. Both are then rendered by <see cref="Mnts5Hybrid{TSource}"/>.
/// </summary>
public static class Mnts5HybridOffline
{
    internal const double HitSensitivity = 2.0;
    internal const double FormantHitSensitivity = 1.0;

    /// <summary>The onset sensitivity for the hybrid's hit gate.</summary>
    internal static double SensitivityFor(bool preserveFormants) => preserveFormants ? FormantHitSensitivity : HitSensitivity;

    public static (float[] Left, float[] Right) Render(float[] left, float[] right, int sampleRate, int frames,
        double timeRate, double readRate, bool preserveFormants = false)
        => Render(left, right, sampleRate, frames, timeRate, readRate, Mnts5HybridTuning.Full, preserveFormants);

    public static (float[] Left, float[] Right) RenderLite(float[] left, float[] right, int sampleRate, int frames,
        double timeRate, double readRate, bool preserveFormants = false)
        => Render(left, right, sampleRate, frames, timeRate, readRate, Mnts5HybridTuning.Lite, preserveFormants);

    internal static (float[] Left, float[] Right) Render(float[] left, float[] right, int sampleRate,
        int frames, double timeRate, double readRate, Mnts5HybridTuning tuning, bool preserveFormants = false)
    {
        // A mono caller passes null right, and both channels then read the same data.
        right ??= left;
        // Preserving formants always disables the split, so the vocoder lane is the whole signal.
        var (hl, hr) = Mnts5Vocoderable.Take(preserveFormants ? Mnts5Split.None : tuning.Split, tuning.BandHz,
            tuning.BandPoles, left, right, 0, left.Length, sampleRate);
        var mono = new float[left.Length];
        for (int i = 0; i < mono.Length; i++) mono[i] = 0.5f * (left[i] + right[i]);
        var onsets = Mnts5OnsetDetector.Detect(mono, sampleRate, preserveFormants
            ? FormantHitSensitivity
            : tuning.HitSensitivity);
        // Gate the harmonic part at every onset; the percussive part takes what the gate removed.
        Mnts5HitGate.Apply(hl, hr, onsets, sampleRate, circular: false);
        var pl = new float[left.Length]; var pr = new float[left.Length];
        // Since the percussive part is the source minus the gated harmonic part, the two lanes
        // always sum back to the source.
        for (int i = 0; i < pl.Length; i++) { pl[i] = left[i] - hl[i]; pr[i] = right[i] - hr[i]; }
        var status = new Mnts5FixedOnsets(onsets);
        var blend = new Mnts5Hybrid<FloatSource>(new FloatSource(pl), new FloatSource(pr), status,
            new FloatSource(hl), new FloatSource(hr), sampleRate,
            startPosition: 0, preserveFormants: preserveFormants, lowerBound: 0, tuning: tuning);
        // Output length is set by frames alone; timeRate decides how much source it covers.
        var outL = new float[frames]; var outR = new float[frames];
        blend.Render(outL, outR, timeRate, readRate);
        return (outL, outR);
    }
}
