namespace Selbevex.Audio;

/// <summary>The sample-trick effects a <c>nrt.ramp</c> slot plays, by the curve in its <c>param</c>.</summary>
public static class TfxSampleEffects
{
    /// <summary>The speed curve of a ramp; saved as its number.</summary>
    public enum RampCurve { Slow, On, Wiki, Forward }
}
