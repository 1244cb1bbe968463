using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The response shapes a control's 0..1 position is mapped through before it is spread over its
/// min..max range, and their inverse. Linear is straight; Exponential spreads evenly in ratio
/// (a range that crosses or touches zero falls back to Linear); Squared and Cubed raise the
/// position to that power; Sixth at centre is the power that puts the centre position a sixth of
/// the way up the range.
/// </summary>
public static class ControlCurves
{
    /// <summary>log2(6): 0.5 raised to it is 1/6.</summary>
    private static readonly float SixthPower = MathF.Log2(6f);

    /// <summary>The value of a 0..1 position (clamped) on a curve over min..max.</summary>
    public static float Map(float position, float min, float max, ControlCurve curve)
    {
        float p = Math.Clamp(position, 0f, 1f);
        if (curve == ControlCurve.Exponential && Exponential(min, max))
            return min * MathF.Pow(max / min, p);
        return min + (max - min) * Shape(p, curve);
    }

    /// <summary>The 0..1 position that maps to <paramref name="value"/>; the inverse of <see cref="Map"/>.</summary>
    public static float Unmap(float value, float min, float max, ControlCurve curve)
    {
        if (max == min) return 0f;
        if (curve == ControlCurve.Exponential && Exponential(min, max))
        {
            float ratio = value / min;
            return ratio > 0f ? Math.Clamp(MathF.Log(ratio) / MathF.Log(max / min), 0f, 1f) : 0f;
        }
        float shaped = Math.Clamp((value - min) / (max - min), 0f, 1f);
        return curve switch
        {
            ControlCurve.Squared => MathF.Sqrt(shaped),
            ControlCurve.Cubed => MathF.Cbrt(shaped),
            ControlCurve.SixthAtCentre => MathF.Pow(shaped, 1f / SixthPower),
            _ => shaped,
        };
    }

    /// <summary>A curve stored as a number (a choice index), rounded and clamped to the defined curves.</summary>
    public static ControlCurve FromValue(float value)
        => float.IsFinite(value)
            ? (ControlCurve)Math.Clamp((int)MathF.Round(value), (int)ControlCurve.Linear, (int)ControlCurve.SixthAtCentre)
            : ControlCurve.Linear;

    private static float Shape(float p, ControlCurve curve) => curve switch
    {
        ControlCurve.Squared => p * p,
        ControlCurve.Cubed => p * p * p,
        ControlCurve.SixthAtCentre => MathF.Pow(p, SixthPower),
        _ => p,
    };

    private static bool Exponential(float min, float max)
        => min != 0f && max != 0f && (min > 0f) == (max > 0f);
}
