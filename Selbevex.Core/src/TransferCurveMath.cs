namespace Selbevex.Core;

/// <summary>Every tunable of a transfer curve in one snapshot, so editor and server read the same lanes.</summary>
public readonly record struct TransferSettings(
    float ThresholdDb = -18, float Ratio = 4, float KneeDb = 0, float RangeDb = TransferCurveMath.NoRange,
    float LowThresholdDb = -40, float LowRatio = 1, float ToleranceDb = 0)
{
    /// <summary>The factory settings.</summary>
    public static TransferSettings Defaults { get; } = new(-18, 4, 0, TransferCurveMath.NoRange, -40, 1, 0);
}

/// <summary>Static math for the transfer curve card: the lane roles each mode asks for, the curve under a
/// settings snapshot, and the plot-pixel mapping shared by the graph and its gauge.</summary>
public static class TransferCurveMath
{
    /// <summary>Level of the silence floor, in dB.</summary>
    public const float FloorDb = -60;

    /// <summary>The most the dynamics mode changes a level by, in dB.</summary>
    public const float MaxUpwardDb = 24;

    /// <summary>The range lane's "no pulldown" value.</summary>
    public const float NoRange = 1000;

    /// <summary>The lane role names a transfer curve syncs.</summary>
    public static class Roles
    {
        public const string Threshold = "threshold";
        public const string Ratio = "ratio";
        public const string Knee = "knee";
        public const string Range = "range";
        public const string LowThreshold = "lowThreshold";
        public const string LowRatio = "lowRatio";
        public const string Drive = "drive";
        public const string Shape = "shape";
        public const string Bias = "bias";
        public const string Overflow = "overflow";
        public const string Tolerance = "tolerance";
    }

    /// <summary>The lane roles each mode syncs, in the order the editor shows their sliders.</summary>
    public static IReadOnlyList<string> RolesFor(TransferCurveMode mode) => mode switch
    {
        TransferCurveMode.Compressor => new[] { Roles.Threshold, Roles.Ratio, Roles.Knee },
        TransferCurveMode.Limiter => new[] { Roles.Threshold, Roles.Knee, Roles.Range },
        TransferCurveMode.Expander => new[] { Roles.Threshold, Roles.Ratio, Roles.Range, Roles.Knee },
        TransferCurveMode.Gate => new[] { Roles.Threshold, Roles.Tolerance, Roles.Range },
        TransferCurveMode.Dynamics => new[] { Roles.Threshold, Roles.Ratio, Roles.LowThreshold, Roles.LowRatio, Roles.Knee },
        TransferCurveMode.Waveshaper => new[] { Roles.Drive, Roles.Shape, Roles.Bias, Roles.Overflow },
        _ => Array.Empty<string>(),
    };

    /// <summary>The response line under a settings snapshot.</summary>
    public static float OutputDb(TransferCurveMode mode, in TransferSettings s, float inputDb)
    {
        float x = inputDb;
        // A negative knee counts as 0, so Above and Below take their hard-knee path.
        float knee = Math.Max(0, s.KneeDb);

        switch (mode)
        {
            case TransferCurveMode.Compressor:
                // Ratio is held at 1 or more so the slope stays in 0…1. Ratio 4 at −18 dB turns −6
                // dB in into −15 dB out.
                return Above(x, s.ThresholdDb, 1 / Math.Max(1, s.Ratio), knee);

            case TransferCurveMode.Limiter:               // a flat ceiling, never pulling more than the range
                // Slope 0 flattens the line at the threshold. The Max keeps the pull within
                // |RangeDb|, which is capped at NoRange. Threshold −18, range 6, input −6 gives
                // −12.
                return Math.Max(
                    Above(x, s.ThresholdDb, 0, knee),
                    x - Math.Min(MathF.Abs(s.RangeDb), NoRange));

            // An input exactly at the threshold passes. The knee plays no part here.
            case TransferCurveMode.Gate:
                // Above the threshold the level passes; below it the range pulls the level down.
                return x >= s.ThresholdDb
                    ? x
                    : x - Math.Min(MathF.Abs(s.RangeDb), NoRange);

            case TransferCurveMode.Expander:              // downward expansion, never deeper than the range
                {
                    // Holding the ratio at 1 or more makes this downward. Threshold −40, ratio 2,
                    // input −50 gives −60.
                    float expanded = Below(x, s.ThresholdDb, Math.Max(1, s.Ratio), knee);
                    float range = MathF.Abs(s.RangeDb);
                    return Math.Max(expanded, x - range);
                }

            case TransferCurveMode.Dynamics:              // an upper and a lower band, summed and capped
                {
                    // Each band's change from the input. The low threshold is held at or under the
                    // upper one, so the bands never swap.
                    float high = Above(x, s.ThresholdDb, 1 / SafeRatio(s.Ratio), knee) - x;
                    float low = Below(x, Math.Min(s.LowThresholdDb, s.ThresholdDb), 1 / SafeRatio(s.LowRatio), knee) - x;
                    // Only a net rise is capped at MaxUpwardDb; a net cut is not.
                    return x + Math.Min(high + low, MaxUpwardDb);
                }
        }
        // Waveshaper and any other mode pass the level unchanged.
        return x;
    }

    /// <summary>How far the curve pulls the level down at <paramref name="inputDb"/>.</summary>
    public static float ReductionDb(TransferCurveMode mode, in TransferSettings s, float inputDb)
        => inputDb - OutputDb(mode, in s, inputDb);

    /// <summary>An over-threshold response as a function of its own input: <paramref name="slope"/> past
    /// <paramref name="threshold"/>, blended just below it by the soft knee (a quadratic ramp from 1 to
    /// slope over ±knee/2) — the standard soft-knee form, so knee 0 is the hard crossing.</summary>
    public static float Above(float x, float threshold, float slope, float knee)
    {
        float over = x - threshold;
        if (knee <= 0) return over > 0 ? x + (slope - 1) * over : x;
        // More than half a knee under the threshold is untouched.
        if (2 * over < -knee) return x;
        if (2 * MathF.Abs(over) <= knee)
        {
            // t runs 0…knee across the knee, so the ramp meets the straight parts at both ends.
            // Knee 6, threshold −18, slope 0.25: −15 dB in gives −17.25 either way.
            float t = over + knee / 2;
            return x + (slope - 1) * t * t / (2 * knee);
        }
        return x + (slope - 1) * over;
    }

    /// <summary>An under-threshold response, the mirror: <paramref name="slope"/> above 1 turns it into
    /// downward expansion, below 1 into upward expansion.</summary>
    public static float Below(float x, float threshold, float slope, float knee)
    {
        float under = threshold - x;
        if (knee <= 0) return under > 0 ? x - (slope - 1) * under : x;
        // More than half a knee over the threshold is untouched.
        if (2 * under < -knee) return x;
        if (2 * MathF.Abs(under) <= knee)
        {
            float t = under + knee / 2;
            return x - (slope - 1) * t * t / (2 * knee);
        }
        return x - (slope - 1) * under;
    }

    /// <summary>Plot position of a level in dB on the default −60…0 window: 0 at the floor, 1 at 0 dB.</summary>
    public static float Position(float db, float floorDb = FloorDb) => Math.Clamp((db - floorDb) / -floorDb, 0f, 1f);

    /// <summary>Inverse of <see cref="Position"/>: clicking the graph at an x moves the threshold there.</summary>
    public static float LevelAt(float position, float floorDb = FloorDb) => floorDb + Math.Clamp(position, 0f, 1f) * -floorDb;

    /// <summary>
    /// Flooring the ratio keeps 1/ratio finite and at most 20. Zero and negative ratios land on the
    /// floor.
    /// </summary>
    private static float SafeRatio(float ratio) => Math.Max(0.05f, ratio);
}
