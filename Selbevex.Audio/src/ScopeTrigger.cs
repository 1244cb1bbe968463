namespace Selbevex.Audio;

// Trigger settings for the oscilloscope view: window lengths, hysteresis and the silence threshold.
public static class ScopeTrigger
{
    /// <summary>
    /// Trigger window bounds in seconds; FreeSeconds lies between them.
    /// </summary>
    public const double MinSeconds = 0.015;
    public const double MaxSeconds = 0.08;
    public const double FreeSeconds = 0.04;
    public const float Hysteresis = 0.1f;
    /// <summary>
    /// Peak level below which the input counts as silent.
    /// </summary>
    public const float SilentPeak = 0.0001f;
    const int MaxCrossings = 64;
}
