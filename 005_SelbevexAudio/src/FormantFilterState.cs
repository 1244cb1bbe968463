namespace Selbevex.Audio;

/// <summary>
/// The formant filter's voicing: the formant table its vowel control sweeps and the weight of each
/// of the three parallel band passes. <see cref="FormantResponse"/> reads the same tables, so the
/// chart draws what the filter plays.
/// </summary>
public sealed class FormantFilterState
{
    /// <summary>
    /// F1, F2 and F3 in Hz of the vowels A, E, I, O and U, in the order of the vowel control's
    /// choices (a male voice).
    /// </summary>
    public static readonly float[][] Vowels =
    [
        [600f, 1040f, 2250f],
        [400f, 1620f, 2400f],
        [250f, 1750f, 2600f],
        [400f, 750f, 2400f],
        [350f, 600f, 2400f],
    ];

    /// <summary>Weight of each formant's band pass: each sits 6 dB under the one below it, the tilt of a voice's spectrum.</summary>
    public static readonly float[] FormantGain = [1f, 0.5f, 0.25f];

    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
