namespace Selbevex.Audio;

/// <summary>
/// What a lane renderer renders and captures: the channels it runs, the key, group and replay rings it writes
/// by stream position (sigma), and the runs that map captured sigma back to song frames.
/// </summary>
internal sealed class LaneMode
{
    public HashSet<Guid> Channels = new();
    public int Capacity;
    public readonly HashSet<Guid> KeyCaptures = new();
    public readonly Dictionary<Guid, LaneRing> KeyRings = new();
    public readonly HashSet<Guid> GroupCaptures = new();
    public readonly Dictionary<Guid, LaneRing> GroupRings = new();
    public readonly Dictionary<Guid, (LaneRing, LaneRing?)> ReplayRings = new();

    /// <summary>Captured spans: their first sigma, the song frame it held and the span's length.</summary>
    public readonly Queue<(long Sigma, long Song, int Frames)> Runs = new();

    /// <summary>The sigma up to which the rings hold captured audio.</summary>
    public long CapturedThrough;

    /// <summary>The song frame captured at <paramref name="sigma"/>, or -1 when no run covers it.</summary>
    public long SongAt(long sigma)
    {
        foreach (var (start, song, frames) in Runs)
            if (sigma >= start && sigma < start + frames)
                return song + (sigma - start);
        return -1;
    }

    /// <summary>Starts capturing afresh at <paramref name="seed"/>: nothing captured before it counts.</summary>
    public void Reset(long seed)
    {
        Runs.Clear();
        CapturedThrough = seed;
    }
}
