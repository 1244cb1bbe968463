/*
 * Lists the units a value can carry; Auto is zero and so the default.
 */
namespace Selbevex.Core;

public enum ValueUnit
{
    Auto = 0,
    None = 1,
    Hertz = 2,
    Decibels = 3,
    Percent = 4,
    Seconds = 5,
    Milliseconds = 6,
    Ratio = 7,
    Semitones = 8,
    Cents = 9,
    Note = 10,
    Division = 11,
    Degrees = 12,
    /// <summary>
    /// Fraction and Proportion alias Percent and compare equal to it.
    /// </summary>
    Fraction = Percent,
    Proportion = Percent,
}
