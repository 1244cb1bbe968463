using System;

namespace Selbevex.Core;

/// <summary>
/// Length conversion for an importable peak bank. An entry may declare the bars it is meant to
/// fill, so it can be warped into the host grid exactly as a placed event would. Kept apart from
/// Arrangement so it can be verified on its own.
/// </summary>
public static class WaveBankMath
{
    /// <summary>The largest fitted length, for a declared or a guessed one.</summary>
    public const double MaxFitBars = 16.0;

    /// <summary>The smallest fitted length, for a declared or a guessed one.</summary>
    public const double MinFitBars = 0.25;

    /// <summary>Legacy loop packs stored no length: a variable-length loop read as four bars.</summary>
    public const double LegacyPackLoopBars = 4.0;

    /// <summary>The conform default this step always had before tuning was added.</summary>
    public const float LegacyNormalizePeak = 0.65f;

    /// <summary>A sample this long with nothing declared was a loop, which needed four bars.</summary>
    public const int LegacyLongLoopFrames = 432000;

    /// <summary>
    /// Bars a bank entry is declared to fill, for fitting it to a host tempo. Only the tempo
    /// strategy reads this; raw stretching keeps the source's recorded speed, wherever that
    /// bank length is declared.
    /// A declared DeclaredBars wins; an entry attached to a pack loop falls back to that loop's own
    /// four bars, 0 for an event with nothing declared and no loop to name a length.
    /// </summary>
    public static double DeclaredOrLegacyBars(WaveBankEntry entry)
    {
        // Zero or negative declared lengths fall through to the loop fallback.
        if (entry != null && entry.DeclaredBars is { } declared && declared > 0)
            return declared;
        if (entry != null && entry.LoopId is { })
            return LegacyPackLoopBars;
        return 0;
    }

    /// <summary>Whether a bank entry asks for normalisation or a cut to a source length.</summary>
    public static bool NeedsShaping(WaveBankEntry entry)
        => entry != null && (entry.Normalize || entry.SourceLengthFrames > 0);

    /// <summary>
    /// Resolves a peak bank entry's source for export: an optional cut to the event's source trim
    /// window, then peak normalisation across the cut only, so a gain-tuned copy's peak is the
    /// sound the host will actually replay. Returns the inputs unchanged unless conform is due,
    /// so ordinary entries keep their bytes.
    /// </summary>
    public static (short[] L, short[] R) ShapeSource(short[] left, short[] right, int sourceLengthFrames, bool normalize)
    {
        if (left == null || right == null) return (left, right);
        // The shorter channel limits the length. A sourceLengthFrames longer than the data is
        // ignored.
        int n = Math.Min(left.Length, right.Length);
        if (sourceLengthFrames > 0 && sourceLengthFrames < n) n = sourceLengthFrames;
        bool cut = n < left.Length || n < right.Length;
        // The same arrays are returned, with no copy made.
        if (!cut && !normalize) return (left, right);
        int peak = 0;
        if (normalize)
            for (int i = 0; i < n; i++)
            {
                int magL = Math.Abs((int)left[i]), magR = Math.Abs((int)right[i]);
                if (magL > peak) peak = magL;
                if (magR > peak) peak = magR;
            }
        // Silent, uncut input is also returned unchanged.
        if (!cut && peak == 0) return (left, right);
        var outL = new short[n];
        var outR = new short[n];
        // Silent input that was cut is only copied, never scaled.
        if (peak == 0)
        {
            Array.Copy(left, outL, n);
            Array.Copy(right, outR, n);
            return (outL, outR);
        }
        // target is 32767 × 65 / 100 = 21298, matching LegacyNormalizePeak. Example: a peak of
        // 10649 gives a scale of 0.5, doubling each sample. One scale for both channels keeps the
        // balance, and outputs stay within ±target.
        const int target = short.MaxValue * 65 / 100;
        float scale = peak / (float)target;
        for (int i = 0; i < n; i++)
        {
            outL[i] = (short)(left[i] / scale);
            outR[i] = (short)(right[i] / scale);
        }
        return (outL, outR);
    }

    /// <summary>
    /// A guessed length, snapped to quarter bars and kept within the fit range, so 0.97 and
    /// 1.02 read as 1. A length that is not a positive number reads as 1.
    /// </summary>
    public static double FitBars(double rawBars)
    {
        // NaN needs its own test because NaN <= 0 is false.
        if (rawBars <= 0 || double.IsNaN(rawBars) || double.IsInfinity(rawBars))
            return 1;
        // Example: 0.97 × 4 = 3.88 rounds to 4, giving 1 bar, and 0.1 clamps to 0.25. Midpoints
        // round to even, so 1.125 bars gives 1.0.
        return Math.Clamp(Math.Round(rawBars * 4) / 4, MinFitBars, MaxFitBars);
    }

    /// <summary>
    /// Playback speed for a bank entry. A note length wins; fitting to tempo spans the declared
    /// bars, kept within the fit range, or a length guessed by <see cref="FitBars"/>; otherwise the
    /// rate is the source ÷ output sample-rate ratio. The result is scaled by the speed. Returns 0
    /// when there is nothing valid to play.
    /// </summary>
    public static double EffectiveRate(int sampleFrames, int entrySampleRate, int outSampleRate,
        int barFrames, bool fitToTempo, double speed, double noteFrames = 0.0,
        double timeScale = 1, double declaredBars = 0)
    {
        if (sampleFrames <= 0 || entrySampleRate <= 0 || outSampleRate <= 0 || barFrames <= 0) return 0;
        double rate;
        // A note length overrides both fitting and sample-rate conversion. Example: 44100 frames
        // over a note of 88200 frames gives 0.5.
        if (noteFrames > 0)
            rate = sampleFrames / noteFrames;
        else if (fitToTempo)
        {
            // The guess is made in output frames. Example: 88200 frames at 44100 Hz played at
            // 48000 Hz make 96000 frames. With barFrames at 96000 that is 1 bar, so the rate is
            // 0.91875.
            double bars = declaredBars > 0
                ? Math.Clamp(declaredBars, MinFitBars, MaxFitBars)
                : FitBars(sampleFrames * ((double)outSampleRate / entrySampleRate) / barFrames);
            // The 0.0001 floor keeps a zero or negative timeScale from dividing by zero.
            rate = sampleFrames / (bars * barFrames * Math.Max(0.0001, timeScale));
        }
        else
            rate = (double)entrySampleRate / outSampleRate;
        // A negative speed becomes 0, not reverse playback.
        return rate * Math.Max(0.0, speed);
    }
}
