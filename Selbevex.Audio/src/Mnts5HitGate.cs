using System;

namespace Selbevex.Audio;

/// <summary>
/// The hybrid instrument's hit gate: a raised-cosine fade over the pre-roll before every onset, silence through the
/// hold, then a raised-cosine ramp back. Shared by the offline renderer and the region lane.
/// </summary>
internal static class Mnts5HitGate
{
    /// <summary>Applies one mask, the minimum over all onsets, to both channels.</summary>
    public static void Apply(float[] l, float[] r, long[] onsets, int sampleRate, bool circular)
    {
        int n = l.Length;
        if (n == 0 || onsets.Length == 0) return;
        // At 44.1 kHz: pre 1764, start 44, hold 1323, ramp 661 samples.
        int pre = (int)(0.04 * sampleRate), start = (int)(0.001 * sampleRate);
        int hold = (int)(0.030 * sampleRate), ramp = (int)(0.015 * sampleRate);
        var mask = new float[n];
        Array.Fill(mask, 1f); // unity outside the gated spans
        foreach (long onset in onsets)
        for (int d = -(pre + start); d < hold + ramp; d++)
        {
            long i = onset + d;
            // Double modulo keeps negative indices within [0, n) when wrapping.
            if (circular) i = ((i % n) + n) % n;
            else if (i < 0 || i >= n) continue;
            // The fade completes start samples before the onset and silence holds until hold
            // samples after it.
            float k = d < -start ? 0.5f + 0.5f * MathF.Cos(MathF.PI * ((float)(d + pre + start) / pre))
                : d < hold ? 0
                : 0.5f - 0.5f * MathF.Cos(MathF.PI * ((float)(d - hold) / ramp));
            // Taking the minimum means overlapping gates never let a later onset raise gain set by
            // an earlier one.
            mask[i] = MathF.Min(mask[i], k);
        }
        for (int i = 0; i < n; i++) { l[i] *= mask[i]; r[i] *= mask[i]; }
    }
}
