namespace Selbevex.Core;

/// <summary>
/// Builds a fresh project from the chosen settings. The new song seeds a master
/// channel, optionally passed through <paramref name="decorateMaster"/> so callers
/// can add to it before it is attached.
/// </summary>
public static class NewSongFactory
{
    /// <summary>
    /// A new timeline is eight bars long.
    /// </summary>
    public const int LengthBars = 8;

    /// <summary>
    /// The new master's fader level.
    /// </summary>
    public const float MasterVolume = 0.75f;

    public static Song Build(
        NewSongSettings settings, System.Action<Channel>? decorateMaster = null)
    {
        // Build never mutates the caller's settings; a null argument falls back to all defaults
        // before sanitising.
        NewSongSettings s = (settings ?? new NewSongSettings()).Sanitised();
        Song song = new()
        {
            Name = s.Name, Bpm = s.Bpm, BeatsPerBar = s.BeatsPerBar,
            BeatUnit = s.BeatUnit, TimeStretch = s.TimeStretch,
            LengthBars = LengthBars, Origin = SongOrigin.Native,
        };

        Channel master = new() { IsMaster = true, Name = "Master", MixerVolume = MasterVolume };
        // The hook runs before the master joins the song, so it sees the channel alone and the
        // song's channel list is still empty.
        decorateMaster?.Invoke(master);
        // The master is the first and only channel of a new song.
        song.Channels.Add(master);
        return song;
    }
}
