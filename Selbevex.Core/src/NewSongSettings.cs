namespace Selbevex.Core;

/// <summary>
/// What the user picked for a new song: name, tempo, and the meter the new
/// timeline uses.
///
/// Only supported numerator/denominator pairs are accepted; anything else
/// falls back to 4/4.
/// </summary>
public sealed class NewSongSettings
{
    /// <summary>
    /// Range applied by Sanitised; out-of-range tempos are clamped, not rejected.
    /// </summary>
    public const int MinBpm = 10, MaxBpm = 300;
    public const int DefaultBpm = 120;
    public const string DefaultName = "Untitled";

    public string Name { get; set; } = DefaultName;
    public int Bpm { get; set; } = DefaultBpm;
    public int BeatsPerBar { get; set; } = 4;
    public int BeatUnit { get; set; } = 4;

    /// <summary>
    /// The new song's time-stretch setting, copied onto the song as it is built.
    /// </summary>
    public bool TimeStretch { get; set; } = true;

    public NewSongSettings Copy() => new()
    {
        Name = Name, Bpm = Bpm, BeatsPerBar = BeatsPerBar,
        BeatUnit = BeatUnit, TimeStretch = TimeStretch,
    };

    /// <summary>
    /// The values made safe to use - trimmed name with a fallback, BPM clamped,
    /// meter coerced to a supported pair - and nothing else.
    /// </summary>
    public NewSongSettings Sanitised()
    {
        // Works on a copy so the user's entries stay as typed.
        NewSongSettings s = Copy();
        // A blank or whitespace-only name becomes "Untitled"; otherwise only outer whitespace is
        // removed.
        s.Name = string.IsNullOrWhiteSpace(s.Name) ? DefaultName : s.Name.Trim();
        s.Bpm = System.Math.Clamp(s.Bpm, MinBpm, MaxBpm);
        // The pair is checked together; an unsupported pair resets both parts, so 7/3 becomes 4/4
        // and not 7/4.
        if (!SongTiming.IsSupported(s.BeatsPerBar, s.BeatUnit))
        {
            s.BeatsPerBar = 4;
            s.BeatUnit = 4;
        }
        return s;
    }
}
