namespace Selbevex.Core;

/// <summary>
/// The song's time signature. Playback and the bar grid scale by the signature instead of
/// assuming four-four, so a 3/4 or 7/8 song keeps its bars.
/// </summary>
public static class SongTiming
{
    public const int DefaultBeatsPerBar = 4;
    public const int DefaultBeatUnit = 4;

    /// <summary>
    /// Signatures the editor offers.
    /// </summary>
    public static readonly (int Beats, int Unit)[] Supported =
    {
        (2, 4), (3, 4), (4, 4), (5, 4), (6, 4), (7, 4),
        (3, 8), (5, 8), (6, 8), (7, 8), (9, 8), (12, 8),
    };

    public static bool IsSupported(int beats, int unit)
    {
        // A linear scan is enough for the twelve offered pairs.
        foreach (var c in Supported)
        {
            if (c.Beats == beats && c.Unit == unit) return true;
        }
        return false;
    }

    /// <summary>Beats per bar, with unset and out-of-range values falling back to 4.</summary>
    public static int BeatsPerBar(Song? song)
    {
        var beats = song?.BeatsPerBar ?? DefaultBeatsPerBar;
        // Anything outside 1 to 32 beats falls back to four, so a corrupt value never yields a
        // zero or huge bar.
        return beats is >= 1 and <= 32 ? beats : DefaultBeatsPerBar;
    }

    /// <summary>
    /// The note value one beat gets, falling back to 4 for a value outside 1/2/4/8/16/32.
    /// Without that, every bar length that divides by the unit would divide by zero.
    /// </summary>
    public static int BeatUnit(Song? song)
    {
        var unit = song?.BeatUnit ?? DefaultBeatUnit;
        return unit is 1 or 2 or 4 or 8 or 16 or 32 ? unit : DefaultBeatUnit;
    }

    /// <summary>
    /// Quarter notes per unit. A beat unit of 2 makes each beat span two quarter notes and
    /// a beat unit of 8 half of one.
    /// </summary>
    public static double BeatUnitScale(Song? song) => DefaultBeatUnit / (double)BeatUnit(song);

    /// <summary>
    /// One bar counted in quarter notes: 6/8 is three, not the six the numerator reads as.
    /// </summary>
    public static double QuarterNotesPerBar(Song? song) => BeatsPerBar(song) * BeatUnitScale(song);

    /// <summary>
    /// Frames in one bar at the song tempo, never less than one.
    /// </summary>
    public static int BarFrames(Song? song, int sampleRate)
    {
        // A null song and a zero or negative tempo both fall back to 120 BPM, so the division
        // below never sees zero.
        var bpm = song?.Bpm > 0d ? song.Bpm : 120d;
        var framesPerQuarter = sampleRate * 60d / bpm;
        // At 48000 Hz and 120 BPM a quarter is 24000 frames, so a 6/8 bar is 72000; truncation can
        // round a tiny bar to zero, hence the floor of one.
        return Math.Max(1, (int)(framesPerQuarter * QuarterNotesPerBar(song)));
    }

    /// <summary>How many bars the transport covers each second at the song tempo.</summary>
    public static double BarsPerSecond(Song? song)
    {
        var bpm = song?.Bpm > 0d ? song.Bpm : 120d;
        // At 120 BPM in 4/4 this is 120 / 240 = 0.5 bars a second; in 6/8 it is 120 / 180.
        return bpm / (60d * QuarterNotesPerBar(song));
    }

    /// <summary>"7/8", for the label on the ruler head.</summary>
    public static string Describe(Song? song) => $"{BeatsPerBar(song)}/{BeatUnit(song)}";
}
