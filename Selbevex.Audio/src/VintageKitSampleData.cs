/*
 * Holds a fixed table of drum sample entries for one kit, pairing each short note path with a
 * longer display label and a sample rate in hertz.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Sample entries for the 22050 Hz "Soulful Vintage" kit.
/// </summary>
internal static partial class VintageKitSampleData
{
    /// <summary>
    /// Each tuple reads as note path, display label, rate; all ten entries carry 22050, so any code
    /// reading KnownHz gets the same rate for every sample in this kit.
    /// </summary>
    public static readonly (string NotePath, string DisplayName, int KnownHz)[] Entries =
    {
        ("Kick", "Kick (Soulful Vintage)", 22050),
        ("Snare", "Snare (Soulful Vintage)", 22050),
        ("Clap", "Clap (Soulful Vintage)", 22050),
        ("ClosedHat", "Closed Hat (Soulful Vintage, lofi)", 22050),
        ("OpenHat", "Open Hat (Soulful Vintage, lofi)", 22050),
        ("Sub808", "808 (Soulful Vintage, lofi)", 22050),
        ("HighTom", "High Tom (Soulful Vintage, lofi)", 22050),
        ("LowTom", "Low Tom (Soulful Vintage, lofi)", 22050),
        ("Maraca", "Maraca (Soulful Vintage)", 22050),
        ("Cymbal", "Cymbal FX (Soulful Vintage, lofi)", 22050)
    };
}
