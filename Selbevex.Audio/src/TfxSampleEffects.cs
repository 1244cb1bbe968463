using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// What each non-real-time TFX slot type (<see cref="NrtModules"/>) does to the region it covers: where in the
/// region's source audio each output frame reads (a repeat, a segment, a reversal, a speed curve), and at what
/// gain (a cut, a gate). <c>nrt.pitch</c>'s semitones are the pitch engine's work, done on the whole region.
/// </summary>
public static class TfxSampleEffects
{
    /// <summary>The speed curves of <c>nrt.ramp</c>: slowing to half speed, spinning up from a stop, a scratch
    /// back and forth, and speeding up to double.</summary>
    public enum RampCurve { Slow, On, Wiki, Forward }

    /// <summary>The slot's parameter, or its default when the slot lacks it.</summary>
    public static float Param(TfxSlot slot, string name, float fallback = 0f) =>
        slot.Params.TryGetValue(name, out var v) ? v : fallback;

    /// <summary>The source frame (fractional, within the region) output frame <paramref name="t"/> of a
    /// <paramref name="length"/>-frame region reads, and the gain it plays at.</summary>
    public static double SourceAt(TfxSlot slot, int t, int length, out float gain)
    {
        gain = 1f;
        double len = Math.Max(1, length), p = Param(slot, "param"), source = Param(slot, "source");
        double x = slot.ModuleTypeId switch
        {
            "nrt.retrigger" => t % Math.Max(1.0, len / Math.Max(1.0, p)),
            "nrt.segment" => source * len / 4 + t % (len / 4),
            "nrt.stretch" => t / Math.Max(1.0, p),
            "nrt.shuffle" => Shuffle(t, len, (int)p),
            "nrt.stop" => t - t * (double)t / (2 * len),
            "nrt.ramp" => (RampCurve)(int)p switch
            {
                RampCurve.Slow => t - t * (double)t / (4 * len),
                RampCurve.On => t * (double)t / (2 * len),
                RampCurve.Wiki => t + len / 32 * Math.Sin(8 * Math.PI * t / len),
                _ => t + t * (double)t / (2 * len),
            },
            "nrt.double" => 2.0 * t,
            "nrt.half" => source * len + t / 2.0,
            "nrt.reverse" => len - 1 - t,
            "nrt.pitch" => t * Param(slot, "ratio", 1f),
            _ => t,
        };
        if (slot.ModuleTypeId == "nrt.mute") gain = 0f;
        // A trance gate: the region cut into 8 steps (16 for an odd pattern), every other one silent.
        if (slot.ModuleTypeId == "nrt.gate") gain = ((int)(t * (8 << ((int)p & 1)) / len) & 1) == 0 ? 1f : 0f;
        if (Param(slot, "flip") >= 0.5f) x = len - 1 - x;
        x %= len;
        return x < 0 ? x + len : x;
    }

    /// <summary>An in-place effect on a sample that read: the clipper's hard clip at half scale, doubled back.</summary>
    public static float InPlace(TfxSlot slot, float sample) =>
        slot.ModuleTypeId == "nrt.inplace" ? Math.Clamp(sample, -16384f, 16383f) * 2f : sample;

    /// <summary>Eight equal parts of the region in one of two swapped orders.</summary>
    private static double Shuffle(int t, double len, int variant)
    {
        int[] order = variant == 0 ? [0, 2, 1, 3, 4, 6, 5, 7] : [0, 1, 4, 5, 2, 3, 6, 7];
        double part = len / 8;
        int index = Math.Min(7, (int)(t / part));
        return order[index] * part + t % part;
    }
}
