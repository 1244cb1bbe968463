namespace Selbevex.Audio;

/// <summary>
/// What a swept effect's chart draws, computed from its ports with no audio: the response in dB
/// at a frequency and sweep phase, the two ends of the sweep, the markers at a phase, a caption,
/// and how far the right channel's sweep runs ahead of the left's.
/// </summary>
public sealed class SweepDisplay
{
    public SweepDisplay(
        Func<double, double, float> response,
        double centreHz,
        double centreInterpolated,
        Func<double, IReadOnlyList<SweepMarker>> markers,
        string note,
        float curveMix)
    {
        Response = response;
        CentreHz = centreHz;
        CentreInterpolated = centreInterpolated;
        Markers = markers;
        Note = note;
        CurveMix = curveMix;
    }

    /// <summary>Response in dB at (frequency in Hz, sweep phase in turns).</summary>
    public Func<double, double, float> Response { get; }

    /// <summary>One end of the sweep, in Hz.</summary>
    public double CentreHz { get; }

    /// <summary>The other end of the sweep, in Hz; the chart interpolates between the two.</summary>
    public double CentreInterpolated { get; }

    /// <summary>The markers at a sweep phase in turns.</summary>
    public Func<double, IReadOnlyList<SweepMarker>> Markers { get; }

    /// <summary>The caption under the chart.</summary>
    public string Note { get; }

    /// <summary>The right channel's phase lead as a fraction of a cycle; 0 draws one curve.</summary>
    public float CurveMix { get; }

    /// <summary>True when nothing sweeps, so the chart draws the curve once and does not animate.</summary>
    public bool Static { get; init; }
}
