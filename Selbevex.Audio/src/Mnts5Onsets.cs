namespace Selbevex.Audio;

/// <summary>
/// The onsets an edit holds on to, in source frames.
/// The detector's window and lag live with it.
/// </summary>
internal interface IMnts5Onsets
{
    // the first onset after position, or infinity if there is none
    double NextAfter(double position);
}

/// <summary>
/// Onsets that are already known, searched by bisection.
/// </summary>
internal sealed class Mnts5FixedOnsets : IMnts5Onsets
{
    private readonly long[] _onsets;

    public Mnts5FixedOnsets(long[] onsets) => _onsets = onsets;

    public double NextAfter(double position)
    {
        var lo = 0;
        var hi = _onsets.Length;

        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;

            if (_onsets[mid] <= position)
                lo = mid + 1;
            else
                hi = mid;
        }

        // Infinity when every onset is at or before the position.
        return lo < _onsets.Length ? _onsets[lo] : double.PositiveInfinity;
    }
}

/// <summary>
/// The onsets in one lap of a looped region, tiled forever.
/// </summary>
internal sealed class Mnts5LoopedOnsets : IMnts5Onsets
{
    private readonly long[] _onsets;

    private readonly long _length;

    public Mnts5LoopedOnsets(long[] onsetsInLap, long length)
    {
        _onsets = onsetsInLap;
        // At least one, so the lap arithmetic never divides by zero.
        _length = Math.Max(1, length);
    }

    public double NextAfter(double position)
    {
        if (_onsets.Length == 0) return double.PositiveInfinity;

        // Floor, not truncation, so a negative position still lands in the lap that holds it.
        var lap = Math.Floor(position / _length);
        var r = position - lap * _length;

        foreach (var o in _onsets)
            if (o > r)
                return lap * _length + o;

        // Past the last onset of this lap, the answer is the first onset of the next one.
        return (lap + 1) * _length + _onsets[0];
    }
}

/// <summary>
/// Onsets the detector has called so far, in the frames the edit asks about.
/// </summary>
internal sealed class Mnts5LiveOnsets : IMnts5Onsets
{
    private readonly Mnts5OnsetDetector _detector;

    // what's known far enough back isn't wanted again; the drop is amortized
    private int
        _skip;

    public Mnts5LiveOnsets(Mnts5OnsetDetector detector) => _detector = detector;

    /// <summary>Nothing past here can be called yet, so the edit holds what it decided.</summary>
    public double Horizon { get; set; }

    public double NextAfter(double position)
    {
        var list = _detector.Onsets;

        // Skip what lies far behind the position asked about.
        while (_skip < list.Count && list[_skip] < position - 262144) _skip++;

        // Drop the skipped ones once enough of them have piled up.
        if (_skip > 4096)
        {
            // Removing from the front of a List shifts the rest, so it's done in batches rather
            // than per skipped onset.
            list.RemoveRange(0, _skip);
            _skip = 0;
        }

        for (var i = _skip; i < list.Count; i++)
        {
            var o = list[i];
            // An onset at or past the horizon may still move or be joined by an earlier one, so
            // it's reported as none yet.
            if (o > position) return o < Horizon ? o : double.PositiveInfinity;
        }

        return double.PositiveInfinity;
    }
}
