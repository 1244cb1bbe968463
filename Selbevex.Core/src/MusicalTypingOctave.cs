namespace Selbevex.Core;

/// <summary>
/// The octave shift for playing notes from the computer keyboard. The shift
/// is kept as a whole number of octaves and clamped to a fixed range.
/// </summary>
public static class MusicalTypingOctave
{
    /// <summary>
    /// The note the unshifted keyboard starts at.
    /// </summary>
    public const float LowestKey = 60f;
    /// <summary>
    /// Upper end of the unshifted keyboard range, 28 semitones above LowestKey; not read by the
    /// shown code.
    /// </summary>
    public const float HighestKey = 88f;

    public static int Octave { get; private set; } = 0;

    /// <summary>
    /// How many semitones the current octave sits above the <c>LowestKey</c> base.
    /// 0 at the default.
    /// </summary>
    public static float Transpose => Octave * 12f;

    /// <summary>
    /// Shifts the window by <paramref name="octaves"/>, clamped to
    /// <see cref="MinOctave"/>..<see cref="MaxOctave"/>, and returns whether anything changed.
    /// </summary>
    public static bool Shift(int octaves)
    {
        int before = Octave;
        // Clamping the sum means an oversized shift stops at the edge rather than being refused,
        // so Shift(10) from 0 leaves the octave at 3.
        Octave = System.Math.Clamp(Octave + octaves, MinOctave, MaxOctave);
        return Octave != before;
    }

    /// <summary>
    /// Back to the default shift, where Transpose is 0.
    /// </summary>
    public static void Reset() => Octave = 0;

    /// <summary>
    /// The lowest and highest octave shift allowed.
    /// </summary>
    public const int MinOctave = -4, MaxOctave = 3;

    /// <summary>
    /// The current shift in plain terms, naming the octave of the keyboard's C.
    /// </summary>
    public static string Description()
    {
        // At the default, 60 / 12 - 1 gives C4; one octave up gives 72 / 12 - 1 = 5, so C5.
        int middleC = (int)LowestKey + Octave * 12, top = middleC / 12 - 1;
        return Octave == 0
            ? $"Keyboard octave: default (Z = C{top})"
            : $"Keyboard octave {(Octave > 0 ? "+" : "")}{Octave} (Z = C{top})";
    }
}
