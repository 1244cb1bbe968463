/*
 * Converts stored raw lane values to parameter values and back with cubic curves; ToRaw inverts
 * ToParam and clamps its result to 0..1, and any other transform passes through unchanged.
 */
using System;

namespace Selbevex.Core;

/// <summary>
/// Named lane transforms for modules migrated from raw-bit IEEE754 binary automation.
/// </summary>
public static class LaneTransformMath
{
    private const float StaticVolumeBoost = 1.3f;

    /// <summary>
    /// Raw 0.75 gives a gain of exactly 1: 0.75 × 1.3 = 0.975, whose cube equals Unity, and ToRaw
    /// maps 1 back to 0.975 / 1.3 = 0.75.
    /// </summary>
    public static float ToParam(LaneTransform transform, float raw) => transform switch
    {
        LaneTransform.LegacyGain => Cube(raw * StaticVolumeBoost) / Unity,
        LaneTransform.LegacyFilterAmount => 1f - Cube(raw),
        _ => raw
    };

    public static float ToRaw(LaneTransform transform, float value) => transform switch
    {
        LaneTransform.LegacyGain => Math.Clamp(MathF.Cbrt(Math.Max(0f, value) * Unity) / StaticVolumeBoost, 0f, 1f),
        LaneTransform.LegacyFilterAmount => Math.Clamp(MathF.Cbrt(Math.Clamp(1f - value, 0f, 1f)), 0f, 1f),
        _ => value
    };

    private static float Cube(float v) => v * v * v;

    private static readonly float Unity = Cube(0.97499996f);
}
